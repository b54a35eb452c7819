using System;
using System.Globalization;

namespace ZalleTor.Editing;

/// <summary>A page-space rectangle, PDF box convention: L/R are x, B/T are y, and `T` is
/// the larger value (up is positive, the y axis measured from the page's bottom edge).</summary>
public readonly record struct PageRect(double L, double B, double R, double T)
{
    public double Width => R - L;
    public double Height => T - B;
    public double MidX => (L + R) / 2;
    public double MidY => (B + T) / 2;

    /// <summary>True for a zero-sized or reversed extent.</summary>
    public bool IsEmpty => R <= L || T <= B;

    /// <summary>
    /// Corners may come in any order; taking min and max always yields L &lt;= R and B &lt;= T.
    /// </summary>
    public static PageRect FromPoints(double x1, double y1, double x2, double y2) =>
        new(Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2));

    /// <summary>
    /// Edges count as inside, so a point on a shared border belongs to both rects.
    /// </summary>
    public bool Contains(double x, double y) => x >= L && x <= R && y >= B && y <= T;

    public PageRect Inflate(double dx, double dy) => new(L - dx, B - dy, R + dx, T + dy);

    /// <summary>Bounding box of the union. An empty rect on either side is ignored and the
    /// other one is returned.</summary>
    public PageRect Union(PageRect o)
    {
        if (IsEmpty) return o;
        if (o.IsEmpty) return this;
        return new PageRect(Math.Min(L, o.L), Math.Min(B, o.B), Math.Max(R, o.R), Math.Max(T, o.T));
    }

    /// <summary>Common region of two rects, or empty if they don't overlap.</summary>
    public PageRect Intersect(PageRect o)
    {
        var r = new PageRect(Math.Max(L, o.L), Math.Max(B, o.B), Math.Min(R, o.R), Math.Min(T, o.T));
        // Any non-overlap, including touching edges, collapses to the all-zero rect so callers get
        // a single empty value.
        return r.IsEmpty ? default : r;
    }

    public bool Intersects(PageRect o) => !Intersect(o).IsEmpty;

    /// <summary>
    /// Guarded so a reversed rect reports zero instead of a positive product of two negative
    /// extents.
    /// </summary>
    public double Area => IsEmpty ? 0 : Width * Height;

    /// <summary>True when at least 20% of this rect's area lies inside `mark`.</summary>
    public bool IsCoveredBy(PageRect mark) =>
        Width > 0 && Height > 0 && Intersect(mark).Area >= 0.2 * Width * Height;

    /// <summary>
    /// Invariant culture keeps the decimal point a dot, for example 12.5 and never 12,5.
    /// </summary>
    public override string ToString() =>
        $"[{L.ToString("0.##",CultureInfo.InvariantCulture)} {B.ToString("0.##",CultureInfo.InvariantCulture)} {R.ToString("0.##",CultureInfo.InvariantCulture)} {T.ToString("0.##",CultureInfo.InvariantCulture)}]";
}
