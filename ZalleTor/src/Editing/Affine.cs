using System;
using System.Globalization;
using System.Linq;

namespace ZalleTor.Editing;

/// <summary>A 2x3 PDF affine matrix — `[a b c d e f]`, applied as `x' = a*x + c*y + e`,
/// `y' = b*x + d*y + f` (see `Apply`). The same matrix a content stream's `cm` operator
/// uses.
/// </summary>
public readonly record struct Affine(double A, double B, double C, double D, double E, double F)
{
    /// <summary>
    /// Maps every point to itself: a=d=1, b=c=e=f=0.
    /// </summary>
    public static readonly Affine Identity = new(1, 0, 0, 1, 0, 0);

    public static Affine Translate(double x, double y) => new(1, 0, 0, 1, x, y);

    /// <summary>Affine composition: `m` is applied first, then `n`.</summary>
    public static Affine Multiply(Affine m, Affine n) => new(
        m.A * n.A + m.B * n.C,
        m.A * n.B + m.B * n.D,
        m.C * n.A + m.D * n.C,
        m.C * n.B + m.D * n.D,
        m.E * n.A + m.F * n.C + n.E,
        m.E * n.B + m.F * n.D + n.F);

    /// <summary>This matrix followed by `n`.</summary>
    public Affine Then(Affine n) => Multiply(this, n);

    /// <summary>Point mapping.</summary>
    public (double X, double Y) Apply(double x, double y) => (A * x + C * y + E, B * x + D * y + F);

    /// <summary>Inverse. A singular matrix yields the identity.</summary>
    public Affine Inverse()
    {
        // A zero determinant means the matrix flattens the plane onto a line or point, so no
        // inverse exists.
        var det = A * D - B * C;
        // Falling back to identity means a degenerate placement maps marks unchanged instead of
        // throwing.
        if (Math.Abs(det) < 1e-12)
            return Identity;
        // For the scale-and-offset matrix [2 0 0 2 10 20], this gives [0.5 0 0 0.5 -5 -10].
        return new Affine(
            D / det, -B / det,
            -C / det, A / det,
            (C * F - D * E) / det, (B * E - A * F) / det);
    }

    /// <summary>Image of an axis-aligned rect under the matrix — its four corners are not
    /// necessarily axis-aligned, so the result is their bounding rect.</summary>
    public PageRect MapRect(double x0, double y0, double x1, double y1)
    {
        // All four corners are needed, because rotation or skew can put any of them at an extreme.
        var a = Apply(x0, y0); var b = Apply(x1, y0); var c = Apply(x0, y1); var d = Apply(x1, y1);
        return new PageRect(
            new[] { a.X, b.X, c.X, d.X }.Min(),
            new[] { a.Y, b.Y, c.Y, d.Y }.Min(),
            new[] { a.X, b.X, c.X, d.X }.Max(),
            new[] { a.Y, b.Y, c.Y, d.Y }.Max());
    }

    /// <summary>The matrix as an `A B C D E F` string, each value rounded to six decimals.</summary>
    public string ToPdf(string format = "0.######") => string.Join(" ",
        new[] { A, B, C, D, E, F }.Select(v => Math.Round(v, 6).ToString(format, CultureInfo.InvariantCulture)));
}
