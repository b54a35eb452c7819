using System.Text;
using ZalleTor.Convert;

namespace ZalleTor.Tests;

public class ExportTests
{
    // The second paragraph wraps with a hyphen, which the export rejoins.
    static ZDocument Report() => Make.Doc(Make.Headed("Annual Report",
        "The first paragraph tells of Łódź café.", "The second paragraph wraps onto a sec-\nond line here."));
    /// <summary>
    /// The second paragraph is expected rejoined, with the hyphen and the line break gone.
    /// </summary>
    static readonly string[] Paras = ["Annual Report", "The first paragraph tells of Łódź café.", "The second paragraph wraps onto a second line here."];

    [Fact]
    public void WordKeepsParagraphsAndHeading()
    {
        var read = DocxReader.Read(Exporter.Document(Report(), ExportFormat.Word, null, "Report"));
        Assert.Equal(Paras, read.Select(p => p.Text));
        // Only the heading is expected at level 1; body paragraphs report level 0.
        Assert.Equal([1, 0, 0], read.Select(p => p.HeadingLevel));
    }

    [Fact]
    public void RtfReadsBackToTheSameParagraphs()
    {
        // RTF is read back as ASCII, so Łódź and café must be escaped in the RTF for the text to
        // match.
        var rtf = Encoding.ASCII.GetString(Exporter.Document(Report(), ExportFormat.Rtf, null, "Report"));
        Assert.Equal(Paras, RtfReader.Read(rtf).Select(p => p.Text));
    }

    [Theory]
    [InlineData(ExportFormat.Text)]
    [InlineData(ExportFormat.Html)]
    public void TextAndHtmlHoldTheParagraphsInOrder(ExportFormat f)
    {
        var s = Encoding.UTF8.GetString(Exporter.Document(Report(), f, null, "Report"));
        var at = Paras.Select(p => s.IndexOf(p, StringComparison.Ordinal)).ToList();
        Assert.DoesNotContain(-1, at);
        // The positions must already be ascending, which means the paragraphs appear in their
        // original order.
        Assert.Equal(at.Order(), at);
        if (f == ExportFormat.Html) Assert.Contains("<title>Report</title>", s);
        if (f == ExportFormat.Html) Assert.Contains("<h1>Annual Report</h1>", s);
    }

    [Theory]
    [InlineData(ExportFormat.Png)]
    [InlineData(ExportFormat.Jpeg)]
    [InlineData(ExportFormat.Tiff)]
    public void ImagesDecodeToThePagePixelSize(ExportFormat f)
    {
        var doc = Make.Doc(Make.Pages("Alpha", "Bravo"));
        var dir = Directory.CreateTempSubdirectory().FullName;
        var files = Exporter.ExportImages(doc, null, f, dir, "doc", null);
        var frames = files.SelectMany(p => Raster.Decode(File.ReadAllBytes(p))).ToList();
        // TIFF puts both pages as frames in one file; PNG and JPEG write one file per page.
        Assert.Equal(f == ExportFormat.Tiff ? 1 : 2, files.Count);
        var g = doc.Geometry(0);
        // Both pages are Letter size, so every frame gets the same pixel size at 150 dpi.
        Assert.Equal([Raster.PixelSize(g.Width, g.Height, 150), Raster.PixelSize(g.Width, g.Height, 150)], frames.Select(i => (i.Width, i.Height)));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void APageListLimitsTheExport()
    {
        var doc = Make.Doc(Make.Pages("Alpha", "Bravo", "Charlie"));
        // Page list indexes are 0-based, so [1] exports only the second page, with nothing around
        // its text.
        Assert.Equal("Bravo", Encoding.UTF8.GetString(Exporter.Document(doc, ExportFormat.Text, [1], "t")));
        var dir = Directory.CreateTempSubdirectory().FullName;
        var files = Exporter.ExportImages(doc, [0, 2], ExportFormat.Png, dir, "doc", null);
        // File names are numbered from 1, so pages 0 and 2 become doc-1 and doc-3.
        Assert.Equal(["doc-1.png", "doc-3.png"], files.Select(Path.GetFileName));
        Directory.Delete(dir, true);
    }
}
