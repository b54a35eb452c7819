/*
 * Defines the data that describes rich text for typesetting. A RichParagraph holds an ordered list
 * of styled RichRun pieces plus paragraph-level settings such as heading level, list marker,
 * indent, page break, monospace, alignment and an optional image. TypesetOptions carries page
 * size, margin, fonts and spacing, with sizes in points.
 */
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace ZalleTor.Convert;

/// <summary>Rich text: a paragraph of styled runs (text · .docx · .md · .html · .rtf).</summary>
public sealed class RichParagraph
{
    public List<RichRun> Runs { get; } = new();
    public int HeadingLevel { get; set; }
    public string? ListMarker { get; set; }
    public int Indent { get; set; }
    public bool PageBreakBefore { get; set; }
    public bool Monospace { get; set; }
    public RichAlign Align { get; set; }
    public byte[]? Image { get; set; }
    public double ImageWidth { get; set; }
    public double ImageHeight { get; set; }

    public RichParagraph() { }
    /// <summary>
    /// Empty text adds no run, so the paragraph reports IsEmpty.
    /// </summary>
    public RichParagraph(string text, bool bold = false)
    { if (text.Length > 0) Runs.Add(new RichRun(text, bold)); }

    public string Text => string.Concat(Runs.Select(r => r.Text));
    /// <summary>
    /// An image alone makes the paragraph non-empty; runs that all have empty text count as empty.
    /// </summary>
    public bool IsEmpty => Image is null && Runs.All(r => r.Text.Length == 0);
}

public sealed record RichRun(string Text, bool Bold = false, bool Italic = false,
    bool Underline = false, double? Size = null, string? Font = null);

public sealed record TypesetOptions
{
    /// <summary>
    /// Sizes are in points at 72 per inch: 612×792 is 8.5×11 inches, and a 72 margin is one inch.
    /// </summary>
    public double PageWidth { get; init; } = 612;   // Letter
    public double PageHeight { get; init; } = 792;
    public double Margin { get; init; } = 72;
    public string Font { get; init; } = "Arial";
    public string MonoFont { get; init; } = "Courier New";
    public double FontSize { get; init; } = 11;
    public double ParagraphSpacing { get; init; } = 0.6;
    public double LineSpacing { get; init; } = 1.2;

    /// <summary>
    /// Only A4 changes the page size, and every other PaperSize gets the Letter defaults; Size
    /// returns the same pair without building options.
    /// </summary>
    public static TypesetOptions For(PaperSize paper) => paper == PaperSize.A4
        ? new() { PageWidth = 595.28, PageHeight = 841.89 } : new();
    public static (double W, double H) Size(PaperSize paper) => paper == PaperSize.A4 ? (595.28, 841.89) : (612, 792);
}
