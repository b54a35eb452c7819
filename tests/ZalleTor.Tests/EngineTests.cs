using ZalleTor.Annotations;
using ZalleTor.Convert;
using ZalleTor.Pdf;
using ZalleTor.Pdfium;
using static ZalleTor.Stamping;

namespace ZalleTor.Tests;

/// <summary>Open, text, render, page organisation, stamping, security, metadata and bookmarks.</summary>
public class EngineTests
{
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
        Assert.InRange(first.L, 70, 75);
        var img = Raster.Rasterize(doc, 0, 72);
        Assert.Equal((612, 792), (img.Width, img.Height));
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
    }

    [Fact]
    public void OrganisesPages()
    {
        using (var r = Make.Doc(PageOps.Rotate(Abc, [0], 90))) Assert.Equal(90, r.Geometry(0).Rotation);
        Assert.Equal(["Alpha", "Charlie"], Texts(PageOps.Delete(Abc, [1])));
        Assert.Equal(["Bravo", "Charlie", "Alpha"], Texts(PageOps.Move(Abc, [0], 3, 3)));
        Assert.Equal(["Charlie", "Bravo", "Alpha"], Texts(PageOps.Reverse(Abc, 3)));
        Assert.Equal(["Alpha", "Bravo", "Bravo", "Charlie"], Texts(PageOps.Duplicate(Abc, 1, 3)));
        Assert.Equal(["Alpha", "", "Bravo", "Charlie"], Texts(PageOps.InsertBlank(Abc, 1)));
        Assert.Equal(["Alpha", "Bravo", "Charlie", "Delta"], Texts(PageOps.InsertFrom(Abc, 3, Make.Pages("Delta"))));
        Assert.Equal(["Charlie", "Alpha"], Texts(PageOps.Extract(Abc, [2, 0])));
        var parts = PageOps.Split(Abc, 3, ranges: "1-2, 3");
        Assert.Equal(["pages 1-2", "page 3"], parts.Select(p => p.Name));
        Assert.Equal(["Charlie"], Texts(parts[1].Data));
        using var c = Make.Doc(PageOps.Crop(Abc, [0], new PRect(0, 0, 300, 400)));
        Assert.Equal((300.0, 400.0), (c.Geometry(0).Width, c.Geometry(0).Height));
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
        Assert.Contains("ABC000042", Texts(AddBates(doc, "ABC", 41, 6))[1]);
    }

    [Fact]
    public void SavesWithPermissionsThatRestrictTheReopenedFile()
    {
        var perms = new Permissions { Editing = false, Assembly = false, Printing = false };
        var locked = PdfSharpBridge.Encrypt(Abc, new SaveSecurity("", "owner", perms));
        var (_, sec) = ZDocument.Open(locked);
        Assert.True(sec.Restricted);
        Assert.False(sec.Permissions.Printing);
        Assert.False(DocSecurity.Allows(sec, Change.Pages));
        Assert.False(DocSecurity.Allows(sec, Change.Content));
        Assert.True(DocSecurity.Allows(sec, Change.Comments));
        Assert.True(DocSecurity.Allows(sec, Change.Forms));
        Assert.False(DocSecurity.Allows(sec, Change.Permissions));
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
        var read = Outline.Read(Make.Doc(Outline.Write(withMeta, [top, new OutlineItem { Title = "Middle", Page = 1 }])));
        Assert.Equal(["Start", "Middle"], read.Select(i => i.Title));
        Assert.Equal((0, 1), (read[0].Page, read[1].Page));
        Assert.Equal("Detail", Assert.Single(read[0].Children).Title);
        Assert.Equal(2, read[0].Children[0].Page);
    }
}
