namespace ZalleTor;

/// <summary>Display words for the keys the engine shows to people.</summary>
public static class Lang
{
    static readonly Dictionary<string, string> words = new()
    {
        ["whiteout"] = "Whiteout",
    };

    /// <summary>The display word for a key; an unknown key is shown as it is.</summary>
    public static string Word(string key) => words.TryGetValue(key, out var w) ? w : key;
}
