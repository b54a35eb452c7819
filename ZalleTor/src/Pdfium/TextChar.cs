namespace ZalleTor.Pdfium;

/// <summary>
/// One character on a page, in normalised (left, bottom, right, top) page
/// points, with the font details the reader needs to draw it back faithfully.
/// Because this rectangle is in page space it survives any zoom, so a match can
/// be highlighted at the same place it was found.
/// </summary>
public readonly record struct TextChar(
    char Ch,
    double L, double B, double R, double T,
    double OriginX, double OriginY,
    double FontSize, string FontName, int FontWeight,
    bool Generated, uint Color, double Angle)
{
    /// <summary>
    /// True when the character has a usable box.
    /// </summary>
    public bool HasBox => R > L && T > B;

    /// <summary>
    /// Centre of the box in page points, used where a single point per character is needed.
    /// </summary>
    public double MidX => (L + R) / 2;
    public double MidY => (B + T) / 2;
}
