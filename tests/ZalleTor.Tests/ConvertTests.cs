using System.IO.Compression;
using System.Text;
using ImageMagick;
using ZalleTor.Convert;

namespace ZalleTor.Tests;

/// <summary>Create, combine, raster, compress, OCR and compare.</summary>
public class ConvertTests
{
    /// <summary>A w×h opaque picture of soft gradients with a little noise, so JPEG has something to gain.</summary>
    static RasterImage Picture(int w, int h, double dpi = 72)
    {
        // A fixed seed makes the picture, and so the compressed sizes, the same on every run.
        var rnd = new Random(1);
        var px = new byte[w * h * 4];
        for (int i = 0; i < w * h; i++)
        {
            int x = i % w, y = i / w;
            px[i * 4] = (byte)(x * 255 / w); px[i * 4 + 1] = (byte)(y * 255 / h);
            // % binds tighter than ^, so the noise flips only the low four bits of a value that is
            // already 0 to 255.
            px[i * 4 + 2] = (byte)((x + y) % 256 ^ rnd.Next(16)); px[i * 4 + 3] = 255;
        }
        return new RasterImage(w, h, px, dpi, dpi);
    }

    static (double W, double H)[] Sizes(byte[] pdf)
    {
        using var d = Make.Doc(pdf);
        // Points are rounded, so A4's fractional 595.28 × 841.89 compares as 595 × 842.
        return Enumerable.Range(0, d.PageCount).Select(i => (Math.Round(d.Geometry(i).Width), Math.Round(d.Geometry(i).Height))).ToArray();
    }

    static string Text(byte[] pdf)
    {
        using var d = Make.Doc(pdf);
        return string.Join("\n", Enumerable.Range(0, d.PageCount).Select(d.PageString));
    }

    [Fact]
    public void CreatesBlankAndPicturePages()
    {
        // Letter is 8.5 × 11 inches at 72 points per inch.
        Assert.Equal([(612.0, 792.0), (612, 792)], Sizes(Creator.Blank(PaperSize.Letter, 2)));
        Assert.Equal([(595.0, 842.0)], Sizes(Creator.Blank(PaperSize.A4)));

        // 300 × 150 px at 150 dpi is 2 × 1 inch, or 144 × 72 points.
        var png = Raster.Encode(Picture(300, 150, 150), ImageFormat.Png);
        using var exif = new MagickImage(Raster.Encode(Picture(200, 100), ImageFormat.Jpeg));
        var profile = new ExifProfile();
        profile.SetValue(ExifTag.Orientation, (ushort)6);
        exif.SetProfile(profile);
        exif.Orientation = Orientation.RightTop;   // 6: turned a quarter, so it stands 100×200
        var jpeg = exif.ToByteArray(MagickFormat.Jpeg);
        // The second frame is wider than tall, so on A4 its page comes out landscape (842 × 595).
        var tiff = Raster.EncodeTiff([Picture(100, 100), Picture(100, 50)]);
        var gif = new MagickImage(png).ToByteArray(MagickFormat.Gif);

        Assert.Equal([(144.0, 72.0)], Sizes(Creator.FromImages([png], ImageFit.ImageSize)));   // 300 px at 150 dpi
        Assert.Equal([(612.0, 792.0)], Sizes(Creator.FromImages([jpeg], ImageFit.Fill, PaperSize.Letter)));
        Assert.Equal([(595.0, 842.0)], Sizes(Creator.FromBytes(jpeg, "a.jpg")));   // the default options fill A4
        Assert.Equal([(595.0, 842.0), (842, 595)], Sizes(Creator.FromImages([tiff], ImageFit.A4)));
        // The test expects one point per pixel for this GIF.
        Assert.Equal([(300.0, 150.0)], Sizes(Creator.FromBytes(gif, "a.gif", new CreateOptions { ImageFit = ImageFit.ImageSize })));
        using var upright = Make.Doc(Creator.FromImages([jpeg], ImageFit.ImageSize));
        Assert.Equal((100.0, 200.0), (upright.Geometry(0).Width, upright.Geometry(0).Height));
    }

    static byte[] Docx()
    {
        const string ns = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"";
        var ms = new MemoryStream();
        // The archive must be disposed before ms.ToArray, or the zip's central directory is not
        // written yet.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
        {
            void Put(string name, string xml) { using var s = new StreamWriter(zip.CreateEntry(name).Open()); s.Write(xml); }
            Put("word/styles.xml", $"<w:styles {ns}><w:style w:styleId=\"Heading1\"><w:name w:val=\"heading 1\"/><w:rPr><w:b/><w:sz w:val=\"32\"/></w:rPr></w:style></w:styles>");
            // Level 0 of list 1 is decimal, so the items should read "1. apples" and "2. pears".
            Put("word/numbering.xml", $"<w:numbering {ns}><w:abstractNum w:abstractNumId=\"0\"><w:lvl w:ilvl=\"0\"><w:numFmt w:val=\"decimal\"/></w:lvl></w:abstractNum><w:num w:numId=\"1\"><w:abstractNumId w:val=\"0\"/></w:num></w:numbering>");
            string item = "<w:p><w:pPr><w:numPr><w:ilvl w:val=\"0\"/><w:numId w:val=\"1\"/></w:numPr></w:pPr><w:r><w:t>{0}</w:t></w:r></w:p>";
            Put("word/document.xml", $"<w:document {ns}><w:body>"
                + "<w:p><w:pPr><w:pStyle w:val=\"Heading1\"/></w:pPr><w:r><w:t>Quarterly Heading</w:t></w:r></w:p>"
                + "<w:p><w:r><w:t xml:space=\"preserve\">Plain and </w:t></w:r><w:r><w:rPr><w:b/></w:rPr><w:t>boldrun</w:t></w:r></w:p>"
                + string.Format(item, "apples") + string.Format(item, "pears")
                + "<w:tbl><w:tr><w:tc><w:p><w:r><w:t>cellA</w:t></w:r></w:p></w:tc><w:tc><w:p><w:r><w:t>cellB</w:t></w:r></w:p></w:tc></w:tr></w:tbl>"
                + "</w:body></w:document>");
        }
        return ms.ToArray();
    }

    [Fact]
    public void CreatesFromTextRtfDocxAndHtmlByExtension()
    {
        var txt = Text(Creator.FromBytes(Encoding.UTF8.GetBytes("First line\nSecond line"), "a.txt"));
        Assert.Contains("First line", txt); Assert.Contains("Second line", txt);
        Assert.Contains("Title here", Text(Creator.FromBytes(Encoding.UTF8.GetBytes("# Title here\n\n* item"), "a.md")));
        // \ansicpg1251: the bytes CF F0 E8 E2 E5 F2 are Cyrillic "Привет"
        var rtf = @"{\rtf1\ansi\ansicpg1251{\fonttbl{\f0 Arial;}}\f0 \b Bold\b0  \'cf\'f0\'e8\'e2\'e5\'f2\par Next\par}";
        // Latin1 turns each char into one byte, so the \' escapes stay the bytes the RTF names.
        var r = Text(Creator.FromBytes(Encoding.Latin1.GetBytes(rtf), "a.rtf"));
        Assert.Contains("Bold Привет", r); Assert.Contains("Next", r);

        using var docx = Make.Doc(Creator.FromBytes(Docx(), "a.docx"));
        var d = docx.PageString(0);
        foreach (var w in new[] { "Quarterly Heading", "Plain and boldrun", "1. apples", "2. pears", "cellA", "cellB" }) Assert.Contains(w, d);
        var words = TextLayout.Words(docx, 0).ToDictionary(w => w.Text);
        Assert.True(words["Quarterly"].FontSize > words["Plain"].FontSize);
        Assert.Equal((true, true, false), (words["Quarterly"].Bold, words["boldrun"].Bold, words["Plain"].Bold));

        var h = Text(Creator.FromBytes(Encoding.UTF8.GetBytes("<html><head><title>T</title><style>p{}</style></head><body><h1>Web Title</h1><p>Some <b>bold</b> text</p><ul><li>one</li></ul></body></html>"), "a.html"));
        Assert.Contains("Web Title", h); Assert.Contains("Some bold text", h); Assert.Contains("one", h);
        // The contents of style and title elements must not show up as page text.
        Assert.DoesNotContain("p{}", h);
        // a list item's word wider than the line is broken inside the indented box, within the right margin
        using var list = Make.Doc(Creator.FromBytes(Encoding.UTF8.GetBytes($"<ul><li>{new string('W', 90)}</li></ul>"), "a.html"));
        // 595 is the A4 width and 72 the margin; the 0.5 allows for rounding.
        Assert.All(TextLayout.Words(list, 0), w => Assert.True(w.R <= 595 - 72 + 0.5, $"{w.Text} ends at {w.R}"));
        Assert.Throws<CreateException>(() => Creator.FromBytes([1, 2, 3], "a.xyz"));
    }

    [Fact]
    public void CombinesFilesKeepingBookmarks()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var marked = Outline.Write(Make.Pages("Bravo", "Charlie"), [new OutlineItem { Title = "Top", Page = 0, Children = [new OutlineItem { Title = "Kid", Page = 1 }] }]);
        File.WriteAllText(Path.Combine(dir, "a.txt"), "Alpha");
        File.WriteAllBytes(Path.Combine(dir, "b.pdf"), marked);
        File.WriteAllBytes(Path.Combine(dir, "c.png"), Raster.Encode(Picture(50, 50), ImageFormat.Png));
        Assert.Equal("Alpha", Text(Creator.FromFile(Path.Combine(dir, "a.txt"))).Trim());
        using var doc = Make.Doc(Creator.Combine(new[] { "a.txt", "b.pdf", "c.png" }.Select(n => Path.Combine(dir, n))));
        // The picture page has no text, so it reads as empty.
        Assert.Equal(["Alpha", "Bravo", "Charlie", ""], Enumerable.Range(0, doc.PageCount).Select(i => doc.PageString(i).Trim()));
        var top = Assert.Single(Outline.Read(doc));   // the bookmarks follow their pages to 2 and 3
        // a.txt takes page 0, so bookmarks 0 and 1 from b.pdf shift by one.
        Assert.Equal(("Top", 1, "Kid", 2), (top.Title, top.Page, top.Children[0].Title, top.Children[0].Page));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void RendersEncodesAndDecodesPages()
    {
        using var doc = Make.Doc(Make.Pages("Raster"));
        var img = Raster.Rasterize(doc, 0, 100);
        // 612 / 72 × 100 = 850 and 792 / 72 × 100 = 1100.
        Assert.Equal((850, 1100), Raster.PixelSize(612, 792, 100));
        Assert.Equal((850, 1100), (img.Width, img.Height));
        foreach (var f in new[] { ImageFormat.Png, ImageFormat.Jpeg, ImageFormat.Tiff })
        {
            var back = Assert.Single(Raster.Decode(Raster.Encode(img, f)));
            Assert.Equal((850, 1100), (back.Width, back.Height));
            // The resolution must survive each format to one decimal place.
            Assert.Equal(100, back.DpiX, 1);
        }
        // Width, height and 3 colour components; a file that is not JPEG gives null.
        Assert.Equal((850, 1100, 3), Raster.JpegInfo(Raster.Encode(img, ImageFormat.Jpeg)));
        Assert.Null(Raster.JpegInfo(Raster.Encode(img, ImageFormat.Png)));
        Assert.Equal(2, Raster.Decode(Raster.EncodeTiff([img, img])).Count);
    }

    [Theory]
    [InlineData(CompressLevel.Low)]
    [InlineData(CompressLevel.Medium)]
    [InlineData(CompressLevel.High)]
    public void CompressesAPictureAtEachLevel(CompressLevel level)
    {
        // 1600 × 1200 px at 300 dpi is about 5.3 × 4 inches, enough pixels for every level to
        // shrink the picture.
        var pdf = Creator.Combine([("a.png", Raster.Encode(Picture(1600, 1200, 300), ImageFormat.Png)), ("b.txt", Encoding.UTF8.GetBytes("Keep this text"))]);
        using var doc = Make.Doc(pdf);
        var r = Compressor.Compress(doc, level);
        Assert.True(r.Changed);
        Assert.True(r.After < r.Before && r.Bytes.Length == r.After);
        using var small = Make.Doc(r.Bytes);
        Assert.Equal(2, small.PageCount);
        Assert.Contains("Keep this text", small.PageString(1));
    }

    [Fact]
    public void CompressLeavesAFileWithNothingToGain()
    {
        using var doc = Make.Doc(Make.Pages("Only text"));
        var r = Compressor.Compress(doc, CompressLevel.Low);
        Assert.False(r.Changed);
        // With nothing to gain, the input array itself comes back, not a copy.
        Assert.Same(doc.Bytes, r.Bytes);
    }

    [Fact]
    public void OcrGivesAScanATextLayer()
    {
        using var text = Make.Doc(Make.Headed("Invoice Number", "Payment received with thanks"));
        // The page is rendered at 200 dpi and rebuilt from pixels only, so it has no text layer.
        using var scan = Make.Doc(Creator.FromRaster([Raster.Rasterize(text, 0, 200)]));
        Assert.True(Ocr.NeedsOcr(scan, 0));
        Assert.False(Ocr.NeedsOcr(text, 0));
        var words = Ocr.RecognizeWords(scan, 0);
        Assert.Contains(words, w => w.Text == "Invoice");
        var g = scan.Geometry(0);
        // Word boxes are in page points and must lie inside the page.
        Assert.All(words, w => Assert.True(w.X >= 0 && w.Y >= 0 && w.X + w.W <= g.Width && w.Y + w.H <= g.Height));
        Assert.Contains("Payment", Ocr.FullText(scan));
        using var done = Make.Doc(Ocr.Recognize(scan, [0]));
        Assert.Contains("Invoice Number", done.PageString(0));
        Assert.False(Ocr.NeedsOcr(done, 0));
        // If no listed page needs OCR, the input bytes come back unchanged.
        Assert.Same(done.Bytes, Ocr.Recognize(done, [0]));   // pages with text are skipped
    }

    [Fact]
    public void ComparesTwoVersions()
    {
        using var older = Make.Doc(Make.Pages("the quick brown fox", "unchanged page"));
        using var newer = Make.Doc(Make.Pages("the slow brown fox jumps", "unchanged page", "added page"));
        var r = Compare.Documents(older, newer);
        Assert.Equal((4, 1), (r.TotalInserted, r.TotalDeleted));   // slow, jumps, added, page / quick
        Assert.Equal([0, 2], r.ChangedPages);
        Assert.Equal(["quick"], r.Pages[0].Tokens.Where(t => t.Kind == DiffKind.Deleted).Select(t => t.Text));
        Assert.Equal(["slow", "jumps"], r.Pages[0].Tokens.Where(t => t.Kind == DiffKind.Inserted).Select(t => t.Text));
        var added = r.Pages[0].AddedRects.ToList();
        Assert.Equal(2, added.Count);
        // B is below T, so y grows upward. Both inserted words sit on the first text line, which
        // crosses y = 692.
        Assert.All(added, a => Assert.True(a.L >= 72 && a.R > a.L && a.B < 692 && a.T > 692));
        Assert.Single(r.Pages[0].RemovedRects);
        using var copy = Make.Doc(older.Bytes);
        // Identical bytes must give no changed pages and the fixed summary text.
        var same = Compare.Documents(older, copy);
        Assert.Empty(same.ChangedPages);
        Assert.Equal("No text differences found.", same.Summary);
    }
}
