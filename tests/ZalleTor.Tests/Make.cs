using PdfSharp.Drawing;
using PdfSharp.Pdf;
using ZalleTor;

namespace ZalleTor.Tests;

/// <summary>Test documents, made with the engine's own PDFsharp bridge.</summary>
static class Make
{
    /// <summary>A Letter document with one page per entry; each page's lines are drawn in 12 pt Arial from the top.</summary>
    public static byte[] Pdf(params string[][] pages)
    {
        PdfSharpBridge.EnsureFonts();
        using var doc = new PdfDocument();
        var font = new XFont("Arial", 12);
        foreach (var lines in pages)
        {
            var page = doc.AddPage();
            page.Width = XUnit.FromPoint(612); page.Height = XUnit.FromPoint(792);
            using var g = XGraphics.FromPdfPage(page);
            for (int i = 0; i < lines.Length; i++) g.DrawString(lines[i], font, XBrushes.Black, 72, 100 + i * 20);
        }
        return PdfSharpBridge.Save(doc);
    }

    /// <summary>
    /// A Letter page with a 20 pt bold Arial heading over 12 pt paragraphs; a paragraph's lines
    /// are split at '\n' and set 16 pt apart, paragraphs 36 pt apart.
    /// </summary>
    public static byte[] Headed(string heading, params string[] paragraphs)
    {
        PdfSharpBridge.EnsureFonts();
        using var doc = new PdfDocument();
        var page = doc.AddPage();
        page.Width = XUnit.FromPoint(612); page.Height = XUnit.FromPoint(792);
        using (var g = XGraphics.FromPdfPage(page))
        {
            g.DrawString(heading, new XFont("Arial", 20, XFontStyleEx.Bold), XBrushes.Black, 72, 100);
            double y = 140;
            foreach (var para in paragraphs)
            {
                foreach (var line in para.Split('\n')) { g.DrawString(line, new XFont("Arial", 12), XBrushes.Black, 72, y); y += 16; }
                y += 20;
            }
        }
        return PdfSharpBridge.Save(doc);
    }

    /// <summary>A document whose pages each hold one line of text.</summary>
    public static byte[] Pages(params string[] texts) => Pdf(texts.Select(t => new[] { t }).ToArray());

    public static ZDocument Doc(byte[] pdf) => ZDocument.Open(pdf).doc;
}
