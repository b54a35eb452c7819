using System.Text;
using System.Text.RegularExpressions;
using ZalleTor.Annotations;
using ZalleTor.Convert;
using ZalleTor.Pdf;
using ZalleTor.Pdfium;
using static ZalleTor.Stamping;

namespace ZalleTor.Tests;

/// <summary>Open, text, render, page organisation, stamping, security, metadata and bookmarks.</summary>
public class EngineTests
{
    /// <summary>
    /// Shared by every test, so page operations must leave this input array as it was.
    /// </summary>
    static readonly byte[] Abc = Make.Pages("Alpha", "Bravo", "Charlie");

    static string[] Texts(byte[] pdf)
    {
        using var d = Make.Doc(pdf);
        return Enumerable.Range(0, d.PageCount).Select(i => d.PageString(i).Trim()).ToArray();
    }

    [Fact]
    public void OpensAPageWithItsTextGeometryAndPixels()
    {
        using var doc = Make.Doc(Make.Pdf(["Hello engine", "second line"]));
        Assert.Equal(1, doc.PageCount);
        Assert.Contains("Hello engine", doc.PageString(0));
        var g = doc.Geometry(0);
        Assert.Equal((612.0, 792.0), (g.Width, g.Height));
        var first = doc.Pdfium.Text(0).First(c => c.Ch == 'H');
        // The first letter starts near the one-inch (72 pt) margin.
        Assert.InRange(first.L, 70, 75);
        var img = Raster.Rasterize(doc, 0, 72);
        // At 72 dpi one pixel is one point.
        Assert.Equal((612, 792), (img.Width, img.Height));
        // i % 4 == 0 picks the blue byte of each BGRA pixel.
        Assert.Contains(img.Bgra.Where((_, i) => i % 4 == 0), b => b < 100);   // black text on white
    }

    [Fact]
    public void OpensWithTheUserPasswordAndRefusesAWrongOne()
    {
        var locked = PdfSharpBridge.Encrypt(Abc, new SaveSecurity("user", "owner", Permissions.All));
        Assert.True(ZDocument.NeedsPassword(locked));
        var (doc, sec) = ZDocument.Open(locked, "user");
        Assert.True(sec.WasEncrypted);
        Assert.Equal("Bravo", doc.PageString(1).Trim());
        Assert.Throws<PdfPasswordException>(() => ZDocument.Open(locked, "wrong"));
        // AES-128 (V 4) with its optional /Length left out has a 128-bit key all the same
        var aes = Encoding.Latin1.GetString(PdfSharpBridge.Encrypt(Abc, new SaveSecurity("user", "owner", Permissions.All) { Aes256 = false }));
        // Eleven spaces keep the length at 15 characters, so the xref byte offsets stay right.
        var noLength = Encoding.Latin1.GetBytes(aes.Replace("/V 4/Length 128", "/V 4           "));
        // This fails if Replace found nothing to change.
        Assert.NotEqual(aes, Encoding.Latin1.GetString(noLength));
        using var opened = ZDocument.Open(noLength, "user").doc;
        Assert.Equal("Bravo", opened.PageString(1).Trim());
    }

    /// <summary>Objects ("N G obj … endobj", numbered from 1 in order) under a classic xref table and the trailer.</summary>
    static byte[] Classic(string trailer, params string[] objects)
    {
        var sb = new StringBuilder("%PDF-1.4\n");
        // Entry 0 heads the free list with generation 65535.
        var xref = new StringBuilder($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        // Each offset is the builder length before the object is appended. This equals the byte
        // offset only because Latin1 writes one byte per char.
        foreach (var o in objects) { xref.Append($"{sb.Length:D10} {o.Split(' ')[1].PadLeft(5, '0')} n \n"); sb.Append(o).Append('\n'); }
        // startxref points at the "xref" keyword, which comes right after the last object.
        var at = sb.Length;
        return Encoding.Latin1.GetBytes(sb.Append(xref).Append($"trailer\n{trailer}\nstartxref\n{at}\n%%EOF\n").ToString());
    }

    [Fact]
    public void RepairsADamagedFileAndKeepsReferencesToReusedObjects()
    {
        // a file with no xref or Root whose object stream can't be decoded is rebuilt around its catalog
        var damaged = Encoding.Latin1.GetBytes("%PDF-1.5\n1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n"
            + "2 0 obj\n<< /Type /Pages /Kids [3 0 R] /Count 1 >>\nendobj\n3 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] >>\nendobj\n"
            + "4 0 obj\n<< /Type /ObjStm /N 1 /First 4 /Filter /FlateDecode /Length 5 >>\nstream\nAA\u0007\u0007\u0007\nendstream\nendobj\ntrailer\n<< /Size 5 >>\n%%EOF\n");
        // Object 1 is the catalog, found by scanning the objects.
        Assert.Equal(1, new PdfFile(damaged).Root);

        // objects of generation 1: every reference in a rewrite or an update names an object as written
        var reused = Classic("<< /Size 4 /Root 1 1 R >>", "1 1 obj\n<< /Type /Catalog /Pages 2 1 R >>\nendobj",
            "2 1 obj\n<< /Type /Pages /Kids [3 0 R] /Count 1 >>\nendobj", "3 0 obj\n<< /Type /Page /Parent 2 1 R /MediaBox [0 0 200 200] >>\nendobj");
        var u = new PdfUpdate(reused);
        // Setting object 3 gives the incremental update something to write.
        u.Set(3, u.Editable(3));
        foreach (var pdf in new[] { new PdfUpdate(reused).ToBytes(forceRewrite: true), u.ToBytes() })
        {
            var text = Encoding.Latin1.GetString(pdf);
            // Every "N G R" must have a matching "N G obj" at the start of a line.
            Assert.All(Regex.Matches(text, @"(\d+) (\d+) R\b"), r => Assert.Contains($"\n{r.Groups[1]} {r.Groups[2]} obj", text));
        }
    }

    [Fact]
    public void OrganisesPages()
    {
        using (var r = Make.Doc(PageOps.Rotate(Abc, [0], 90))) Assert.Equal(90, r.Geometry(0).Rotation);
        Assert.Equal(["Alpha", "Charlie"], Texts(PageOps.Delete(Abc, [1])));
        // Page 0 moved to index 3, past the last of 3 pages, so it ends up last.
        Assert.Equal(["Bravo", "Charlie", "Alpha"], Texts(PageOps.Move(Abc, [0], 3, 3)));
        Assert.Equal(["Charlie", "Bravo", "Alpha"], Texts(PageOps.Reverse(Abc, 3)));
        // The copy of page 1 goes right after it.
        Assert.Equal(["Alpha", "Bravo", "Bravo", "Charlie"], Texts(PageOps.Duplicate(Abc, 1, 3)));
        Assert.Equal(["Alpha", "", "Bravo", "Charlie"], Texts(PageOps.InsertBlank(Abc, 1)));
        Assert.Equal(["Alpha", "Bravo", "Charlie", "Delta"], Texts(PageOps.InsertFrom(Abc, 3, Make.Pages("Delta"))));
        // Pages come out in the order given, not in page order.
        Assert.Equal(["Charlie", "Alpha"], Texts(PageOps.Extract(Abc, [2, 0])));
        // Ranges count from 1, so "3" is Charlie at index 2.
        var parts = PageOps.Split(Abc, 3, ranges: "1-2, 3");
        Assert.Equal(["pages 1-2", "page 3"], parts.Select(p => p.Name));
        Assert.Equal(["Charlie"], Texts(parts[1].Data));
        using var c = Make.Doc(PageOps.Crop(Abc, [0], new PRect(0, 0, 300, 400)));
        Assert.Equal((300.0, 400.0), (c.Geometry(0).Width, c.Geometry(0).Height));
        // Deleting every page must throw rather than leave a document with no pages.
        Assert.Throws<InvalidOperationException>(() => PageOps.Delete(Abc, [0, 1, 2]));
    }

    [Fact]
    public void StampsWatermarkHeaderFooterPageNumbersAndBates()
    {
        using var doc = Make.Doc(Make.Pages("Alpha", "Bravo"));
        using (var w = Make.Doc(AddWatermark(doc, [1], new Watermark { Text = "DRAFT" })))
        {
            Assert.DoesNotContain("DRAFT", w.PageString(0));
            Assert.Contains("DRAFT", w.PageString(1));
        }
        var hf = new HeaderFooter { FileName = "report.pdf", Texts = { [Slot.TopLeft] = "<<file>>" } };
        Assert.Contains("report", Texts(AddHeaderFooter(doc, [0, 1], hf))[1]);
        Assert.Contains("Page 2 of 2", Texts(AddPageNumbers(doc))[1]);
        // Bates numbering starts at 41, so page 2 gets 42, padded to 6 digits.
        Assert.Contains("ABC000042", Texts(AddBates(doc, "ABC", 41, 6))[1]);
    }

    [Fact]
    public void SavesWithPermissionsThatRestrictTheReopenedFile()
    {
        var perms = new Permissions { Editing = false, Assembly = false, Printing = false };
        // An empty user password opens without one, yet the owner's limits still apply.
        var locked = PdfSharpBridge.Encrypt(Abc, new SaveSecurity("", "owner", perms));
        var (_, sec) = ZDocument.Open(locked);
        Assert.True(sec.Restricted);
        Assert.False(sec.Permissions.Printing);
        // With Editing and Assembly cleared, page and content changes are refused, while comments
        // and forms stay allowed.
        Assert.False(DocSecurity.Allows(sec, Change.Pages));
        Assert.False(DocSecurity.Allows(sec, Change.Content));
        Assert.True(DocSecurity.Allows(sec, Change.Comments));
        Assert.True(DocSecurity.Allows(sec, Change.Forms));
        Assert.False(DocSecurity.Allows(sec, Change.Permissions));
        // The owner password lifts every limit.
        var (_, owner) = ZDocument.Open(locked, "owner");
        Assert.False(owner.Restricted);
        Assert.True(DocSecurity.Allows(owner, Change.Pages));
    }

    [Fact]
    public void WritesAndReadsMetadataAndBookmarks()
    {
        var withMeta = new Metadata(Title: "Quarterly", Author: "Ada", Keywords: "q3").Write(Abc);
        var m = Metadata.Read(Make.Doc(withMeta));
        Assert.Equal(("Quarterly", "Ada", "q3"), (m.Title, m.Author, m.Keywords));

        var child = new OutlineItem { Title = "Detail", Page = 2 };
        var top = new OutlineItem { Title = "Start", Page = 0, Children = [child] };
        // Bookmark pages count from 0; Detail points at the third page.
        var read = Outline.Read(Make.Doc(Outline.Write(withMeta, [top, new OutlineItem { Title = "Middle", Page = 1 }])));
        Assert.Equal(["Start", "Middle"], read.Select(i => i.Title));
        Assert.Equal((0, 1), (read[0].Page, read[1].Page));
        Assert.Equal("Detail", Assert.Single(read[0].Children).Title);
        Assert.Equal(2, read[0].Children[0].Page);
    }
}
