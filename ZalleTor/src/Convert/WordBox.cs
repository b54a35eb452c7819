namespace ZalleTor.Convert;

/// <summary>한 단어의 상자(L, B, R, T와 X, Y, W, H)와 글꼴 정보, 첫 글자의 위치.</summary>
public sealed record WordBox(string Text, double L, double B, double R, double T,
                             double X, double Y, double W, double H,
                             double FontSize, bool Bold, bool Italic, string FontName,
                             int FirstChar)
{
    /// <summary>
    /// For WordBox, Bottom and Right come from X, Y, W and H, with Y increasing downward. They are
    /// not tied to B and R.
    /// </summary>
    public double Bottom => Y + H;
    public double Right => X + W;
}
