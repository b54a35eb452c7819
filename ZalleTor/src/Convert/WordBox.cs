namespace ZalleTor.Convert;

/// <summary>One word's box (L, B, R, T and X, Y, W, H), its font information and the position of its first character.</summary>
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
