// Stand-in, off Windows, for the Windows.Globalization.Language members that ZalleTor's Ocr.cs calls.
namespace Windows.Globalization;

/// <summary>A language named by its BCP-47 tag.</summary>
public sealed class Language(string languageTag)
{
    public string LanguageTag => languageTag;
}
