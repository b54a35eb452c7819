using ZalleTor.Pdf;
namespace ZalleTor.Annotations;

/// <summary>An axis-aligned rectangle in PDF user space (points, origin at the page's lower-left).</summary>
public readonly record struct PRect(double L, double B, double R, double T)
{
    public double W => R - L;
    public double H => T - B;
    public double MidX => (L + R) / 2;
    public double MidY => (B + T) / 2;

    public static PRect FromPoints(double x1, double y1, double x2, double y2)
        => new(Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2));
    public PRect Inflate(double d) => new(L - d, B - d, R + d, T + d);
    public PRect Offset(double dx, double dy) => new(L + dx, B + dy, R + dx, T + dy);
    public bool Contains(double x, double y) => x >= L && x <= R && y >= B && y <= T;
    /// <summary>
    /// Strict comparisons mean rectangles that only share an edge do not intersect.
    /// </summary>
    public bool Intersects(PRect o) => o.L < R && o.R > L && o.B < T && o.T > B;
    /// <summary>
    /// A tolerance of 0.01 keeps rounding in stored coordinates from failing containment.
    /// </summary>
    public bool ContainsRect(PRect o) => o.L >= L - 0.01 && o.R <= R + 0.01 && o.B >= B - 0.01 && o.T <= T + 0.01;
    public PRect Union(PRect o) => new(Math.Min(L, o.L), Math.Min(B, o.B), Math.Max(R, o.R), Math.Max(T, o.T));
    public PdfArray ToArray() => new(L, B, R, T);
    public static PRect? From(PdfObj? o, PdfFile? f = null)
    {
        // The array and each entry may be indirect references, so both are resolved when a file is
        // given.
        if ((f?.Resolve(o) ?? o) is not PdfArray a || a.Count < 4) return null;
        // Non-numeric entries read as 0 instead of failing.
        double[] v = a.Items.Select(i => (f?.Resolve(i) ?? i).Number ?? 0).ToArray();
        // Corners are normalised, so a rectangle stored with swapped corners still has L not above
        // R and B not above T.
        return FromPoints(v[0], v[1], v[2], v[3]);
    }
}
public readonly record struct PPoint(double X, double Y);

/// <summary>What an annotation is, as the page view, the comments list and the editors tell them apart.</summary>
public enum AnnotKind { Highlight, Underline, StrikeOut, Squiggly, Note, FreeText, Ink, Square, Circle, Line, Arrow, Stamp, Link, Redact, Whiteout, Widget, Popup, Other }

/// <summary>
/// One annotation as it appears on a page. Everything an object tree can hold is represented, so the page view
/// and the annotation editor can draw and hit-test annotations of any kind without knowing PDF syntax.
/// </summary>
public sealed class AnnotInfo
{
    public int Page { get; init; }
    public int Obj { get; init; }          // the annotation's object number in the file
    public string Subtype { get; init; } = "";
    public AnnotKind Kind { get; init; }
    public PRect Rect { get; init; }
    /// <summary>
    /// Colours are 0xAARRGGBB; the default is opaque black.
    /// </summary>
    public uint Color { get; init; } = 0xFF000000;
    public uint? Interior { get; init; }   // interior (fill) colour
    public double Width { get; init; } = 1;
    public double Opacity { get; init; } = 1;
    public string Contents { get; init; } = "";
    public string Author { get; init; } = "";
    public DateTime? Modified { get; init; }
    public List<PRect> Quads { get; init; } = [];            // highlight, underline, strikeout, squiggly
    public List<List<PPoint>> Ink { get; init; } = [];       // ink strokes
    public PPoint? LineStart { get; init; }                  // line endpoints
    public PPoint? LineEnd { get; init; }
    public string? Uri { get; init; }                        // link target
    /// <summary>
    /// Page numbers here are 1-based, unlike the link's object target.
    /// </summary>
    public int? DestPage { get; init; }                      // internal link destination page, 1-based
    public double FontSize { get; init; } = 12;
    public bool Hidden { get; init; }
    public string? FieldName { get; init; }                  // form widget
    public int? PopupObj { get; init; }                      // a note that toggles a pop-up window, by object

    /// <summary>True when this is a plain white square by the current author.</summary>
    public bool IsWhiteout => Author == Annots.Author && string.IsNullOrEmpty(Contents) && Kind == AnnotKind.Square
        && Interior == 0xFFFFFFFF && Color == 0xFFFFFFFF;

    /// <summary>Comment-style annotations, as opposed to links, form widgets and whiteout.</summary>
    public bool IsComment => Kind is not (AnnotKind.Link or AnnotKind.Widget or AnnotKind.Popup or AnnotKind.Whiteout) && !IsWhiteout;
    /// <summary>
    /// Lang.Word supplies the whiteout label; every other kind has its display name.
    /// </summary>
    public string Label => IsWhiteout ? Lang.Word("whiteout") : Kind switch
    {
        AnnotKind.Highlight => "Highlight", AnnotKind.Underline => "Underline", AnnotKind.StrikeOut => "Strikethrough",
        AnnotKind.Squiggly => "Squiggly", AnnotKind.Note => "Sticky note", AnnotKind.FreeText => "Text box",
        AnnotKind.Ink => "Drawing", AnnotKind.Square => "Rectangle", AnnotKind.Circle => "Oval",
        AnnotKind.Line => "Line", AnnotKind.Arrow => "Arrow", AnnotKind.Stamp => string.IsNullOrEmpty(Contents) ? "Stamp" : Contents,
        AnnotKind.Link => "Link", AnnotKind.Redact => "Redaction", AnnotKind.Whiteout => "Whiteout",
        AnnotKind.Widget => "Form field", _ => Subtype
    };
    /// <summary>Annotations that can be dragged as a unit.</summary>
    public bool IsMovable => Kind is AnnotKind.Highlight or AnnotKind.Underline or AnnotKind.StrikeOut or AnnotKind.Squiggly
        or AnnotKind.Square or AnnotKind.Circle or AnnotKind.Line or AnnotKind.Arrow or AnnotKind.FreeText
        or AnnotKind.Stamp or AnnotKind.Redact;
}

/// <summary>Authoring inputs for creating an annotation. Geometry is in PDF user space; colours are 0xAARRGGBB.</summary>
public sealed class AnnotSpec
{
    public AnnotKind Kind { get; set; }
    public PRect Rect { get; set; }
    public uint Color { get; set; } = 0xFFFFD60A;    // default yellow
    public uint? Interior { get; set; }
    public double Width { get; set; } = 2;
    public double Opacity { get; set; } = 1;
    public List<PRect> Quads { get; set; } = [];
    public List<List<PPoint>> Ink { get; set; } = [];
    public PPoint? LineStart { get; set; }
    public PPoint? LineEnd { get; set; }
    public byte[]? Image { get; set; }
    public string? StampText { get; set; }
    public string Contents { get; set; } = "";
    public double FontSize { get; set; } = 14;
    public string FontFamily { get; set; } = "Arial";
    public string? Uri { get; set; }
    public int? DestPage { get; set; }
    public string? Name { get; set; }
}
