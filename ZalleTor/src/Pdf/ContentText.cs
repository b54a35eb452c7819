/*
 * Rewrites and generates PDF content-stream operators. RenameNames scans the stream with the lexer
 * and records the byte span of each name operand found in the mapping. It then builds a fresh
 * buffer, copying the untouched bytes and splicing in the new names. ContentBuilder appends one
 * operator per line and hands the result back through ToBytes. Every numeric operand goes through
 * F, so coordinates and colours share one rounding rule.
 */
using System.Text;

namespace ZalleTor.Pdf;

/// <summary>
/// Surgical edits to PDF content streams: operands/operators are located with the real lexer
/// so renames can't hit strings/comments/inline images, and the builders emit spec-valid
/// operators for the redaction/annotation writers.
/// </summary>
public static class ContentText
{
    /// <summary>Replace /Old → /New for every resource-name operand.</summary>
    public static byte[] RenameNames(byte[] content, IReadOnlyDictionary<string, string> names)
    {
        // When the mapping is empty, the input array itself is returned rather than a copy; the
        // same holds below when nothing matched.
        if (names.Count == 0) return content;
        var lx = new Lexer(content);
        // Spans are recorded in lexer order, so they are ascending and non-overlapping, which the
        // splice loop relies on.
        var edits = new List<(int start, int end, string repl)>();
        while (lx.NextOperandOrOperator() is { } t)
        {
            if (t.Kind == TokKind.Name && names.TryGetValue(t.Text!, out var newName))
                edits.Add((t.Start, t.End, newName));
            // Inline image data after BI is binary, so it is skipped instead of being tokenised;
            // this stops bytes inside it that look like "/Name" from being rewritten.
            if (t.Kind == TokKind.Op && t.Text == "BI") lx.SkipInlineImage();
        }
        if (edits.Count == 0) return content;
        var buf = new List<byte>(content.Length + edits.Count * 8);
        int pos = 0;
        // For each span, the bytes since the previous span are copied unchanged, then "/" plus the
        // escaped new name replaces the old operand; with F1 mapped to ZaF1, only the "/F1" span
        // changes in "/F1 12 Tf".
        foreach (var (start, end, r) in edits)
        {
            buf.AddRange(content.AsSpan(pos, start - pos).ToArray());
            buf.AddRange(PdfEncoding.Latin1("/" + PdfName.Escape(r)));
            pos = end;
        }
        buf.AddRange(content.AsSpan(pos).ToArray());
        return buf.ToArray();
    }

    /// <summary>
    /// Rounds to four decimal places before formatting, so 1/3 is written from 0.3333.
    /// </summary>
    public static string F(double v) => PdfNum.Fmt(Math.Round(v, 4));
}

/// <summary>Appends operators to a content stream.</summary>
public sealed class ContentBuilder
{
    private readonly StringBuilder sb = new();
    /// <summary>
    /// Every builder method goes through here, ending each operator with a newline and returning
    /// the builder so calls chain.
    /// </summary>
    public ContentBuilder Raw(string s) { sb.Append(s).Append('\n'); return this; }

    static string F(double v) => ContentText.F(v);

    public ContentBuilder Save() => Raw("q");
    public ContentBuilder Restore() => Raw("Q");
    public ContentBuilder Cm(double a, double b, double c, double d, double e, double f)
        => Raw($"{F(a)} {F(b)} {F(c)} {F(d)} {F(e)} {F(f)} cm");
    public ContentBuilder Translate(double x, double y) => Cm(1, 0, 0, 1, x, y);
    /// <summary>
    /// Only the red, green and blue bytes are used and alpha is ignored: 0xFF336699 gives 51/255,
    /// 102/255 and 153/255, written as "0.2 0.4 0.6 rg".
    /// </summary>
    public ContentBuilder FillColor(uint argb) => Raw($"{F(((argb >> 16) & 255) / 255.0)} {F(((argb >> 8) & 255) / 255.0)} {F((argb & 255) / 255.0)} rg");
    public ContentBuilder StrokeColor(uint argb) => Raw($"{F(((argb >> 16) & 255) / 255.0)} {F(((argb >> 8) & 255) / 255.0)} {F((argb & 255) / 255.0)} RG");
    public ContentBuilder FillGray(double g) => Raw(F(g) + " g");
    public ContentBuilder StrokeGray(double g) => Raw(F(g) + " G");
    public ContentBuilder LineWidth(double w) => Raw(F(w) + " w");
    public ContentBuilder LineCap(int c) => Raw($"{c} J");
    public ContentBuilder LineJoin(int j) => Raw($"{j} j");
    public ContentBuilder Dash(double on, double off) => Raw($"[{F(on)} {F(off)}] 0 d");
    public ContentBuilder GState(string name) => Raw("/" + PdfName.Escape(name) + " gs");
    public ContentBuilder Rect(double x, double y, double w, double h) => Raw($"{F(x)} {F(y)} {F(w)} {F(h)} re");
    public ContentBuilder MoveTo(double x, double y) => Raw(F(x) + " " + F(y) + " m");
    public ContentBuilder LineTo(double x, double y) => Raw(F(x) + " " + F(y) + " l");
    public ContentBuilder CurveTo(double x1, double y1, double x2, double y2, double x3, double y3)
        => Raw($"{F(x1)} {F(y1)} {F(x2)} {F(y2)} {F(x3)} {F(y3)} c");
    public ContentBuilder Close() => Raw("h");
    public ContentBuilder Fill() => Raw("f");
    public ContentBuilder Stroke() => Raw("S");
    public ContentBuilder FillStroke() => Raw("B");
    /// <summary>
    /// W n intersects the clip with the current path and ends the path without painting it.
    /// </summary>
    public ContentBuilder Clip() => Raw("W n");
    public ContentBuilder Do(string name) => Raw("/" + PdfName.Escape(name) + " Do");

    /// <summary>
    /// Builds the ellipse inscribed in the w by h box at (x, y) from four cubic curves, starting at
    /// the right-most point and running counter-clockwise; k is the standard control-point ratio
    /// for a quarter-arc approximation.
    /// </summary>
    public ContentBuilder Ellipse(double x, double y, double w, double h)
    {
        const double k = 0.5522847498;
        double cx = x + w / 2, cy = y + h / 2, rx = w / 2, ry = h / 2;
        MoveTo(cx + rx, cy);
        CurveTo(cx + rx, cy + k * ry, cx + k * rx, cy + ry, cx, cy + ry);
        CurveTo(cx - k * rx, cy + ry, cx - rx, cy + k * ry, cx - rx, cy);
        CurveTo(cx - rx, cy - k * ry, cx - k * rx, cy - ry, cx, cy - ry);
        CurveTo(cx + k * rx, cy - ry, cx + rx, cy - k * ry, cx + rx, cy);
        return Close();
    }

    public ContentBuilder RoundRect(double x, double y, double w, double h, double r)
    {
        const double k = 0.5522847498;
        // The radius is clamped to half the shorter side so corners never overlap: w=10, h=4, r=5
        // gives r=2, which turns the short sides into full semicircles.
        r = Math.Min(r, Math.Min(w, h) / 2);
        MoveTo(x + r, y);
        LineTo(x + w - r, y);
        CurveTo(x + w - r + k * r, y, x + w, y + r - k * r, x + w, y + r);
        LineTo(x + w, y + h - r);
        CurveTo(x + w, y + h - r + k * r, x + w - r + k * r, y + h, x + w - r, y + h);
        LineTo(x + r, y + h);
        CurveTo(x + r - k * r, y + h, x, y + h - r + k * r, x, y + h - r);
        LineTo(x, y + r);
        CurveTo(x, y + r - k * r, x + r - k * r, y, x + r, y);
        return Close();
    }

    /// <summary>A single text run with an embedded/base Latin1-safe font. Non-WinAnsi glyphs
    /// degrade to '?'.</summary>
    public ContentBuilder Text(string fontRes, double size, double x, double y, string text)
        => Raw($"BT /{PdfName.Escape(fontRes)} {F(size)} Tf {F(x)} {F(y)} Td {WinAnsiString(text)} Tj ET");

    /// <summary>WinAnsi literal string: delimiters and backslash are escaped, bytes outside
    /// printable ASCII are written as three-digit octal escapes.</summary>
    public static string WinAnsiString(string s)
    {
        // Each character becomes one WinAnsi byte, with '?' where none exists; "a(b" becomes
        // "(a\(b)".
        var sb = new StringBuilder("(");
        foreach (var ch in s)
        {
            byte b = PdfEncoding.WinAnsi(ch) ?? (byte)'?';
            // Delimiters get a backslash so the literal stays balanced, and bytes outside 32–126
            // become padded octal, so byte 10 is written "\012" and byte 233 "\351".
            if (b == (byte)'(' || b == (byte)')' || b == (byte)'\\')
                sb.Append('\\').Append((char)b);
            else if (b < 32 || b > 126)
                sb.Append('\\').Append(System.Convert.ToString(b, 8).PadLeft(3, '0'));
            else sb.Append((char)b);
        }
        return sb.Append(')').ToString();
    }

    public byte[] ToBytes() => PdfEncoding.Latin1(sb.ToString());
    public override string ToString() => sb.ToString();
}
