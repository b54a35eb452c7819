/*
 * Maps a character code to a scaled glyph width, using Cid for two-byte codes and Widths offset by
 * First otherwise.
 */
using System.Collections.Generic;

namespace ZalleTor.Editing;

/// <summary>Glyph widths.</summary>
public sealed class FontMetrics
{
    /// <summary>1=simple (1 byte/code), 2=composite (CID).</summary>
    public int BytesPerCode = 1;
    public double[] Widths = [];
    public Dictionary<int, double> Cid = new();
    public double UnitScale = 0.001;
    public HashSet<int> Spaces = [32];
    public int First;
    public double DefaultWidth;

    public double Width(int code)
    {
        if (BytesPerCode == 2)
            return (Cid.TryGetValue(code, out double w) ? w : DefaultWidth) * UnitScale;
        int i = code - First;
        // With First 32, code 65 reads Widths[33]. A width of 500 scales to 0.5. Codes outside the
        // array use DefaultWidth.
        return (i >= 0 && i < Widths.Length ? Widths[i] : DefaultWidth) * UnitScale;
    }
}
