using PdfSharp.Drawing;
using ZalleTor.Annotations;
using ZalleTor.Convert;
using ZalleTor.Editing;
using ZalleTor.Pdf;
using PageRect = ZalleTor.Editing.PageRect;

namespace ZalleTor.Tests;

/// <summary>Comments, editing text in place, redaction and sanitising.</summary>
public class MarkupTests
{
    /// <summary>
    /// Same edges in the same order, only a different type.
    /// </summary>
    static PRect P(PageRect r) => new(r.L, r.B, r.R, r.T);
    /// <summary>
    /// true makes the search case-sensitive. This takes the first rectangle of the first match.
    /// </summary>
    static PRect Quad(ZDocument d, string text) => P(Redaction.FindText(d, text, true)[0].Rects[0]);

    /// <summary>Pixels (BGRA) of page 0 inside a PDF rectangle, at 72 dpi.</summary>
    static byte[] Pixels(byte[] pdf, PRect r)
    {
        using var d = Make.Doc(pdf);
        var img = Raster.Rasterize(d, 0, 72);
        var px = new List<byte>();
        // PDF y grows upward but image rows grow downward, so rows run from Height − T to Height −
        // B. At 72 dpi one pixel is one point: T = 698 on a 792-high page starts at row 94.
        for (var y = (int)(img.Height - r.T); y < (int)(img.Height - r.B); y++)
            for (var x = (int)r.L; x < (int)r.R; x++) px.AddRange(img.Bgra.AsSpan((y * img.Width + x) * 4, 4).ToArray());
        return px.ToArray();
    }

    [Fact]
    public void AddsListsFindsMovesAndDeletesEveryKindOfComment()
    {
        var pdf = Make.Pdf(["Highlight me", "Underline me", "Strike me", "Squiggle me"], ["Second page"]);
        using var plain = Make.Doc(pdf);
        // A 4 × 4 image needs 4 × 4 × 4 = 64 bytes, all set to 0x80.
        var png = Raster.Encode(new RasterImage(4, 4, Enumerable.Repeat((byte)0x80, 64).ToArray()), ImageFormat.Png);
        var (sw, sh) = Annots.RubberStampSize("Approved");
        var box = Annots.FittedTextRect("A text box", 14, 72, 600);
        var cyr = Annots.FittedTextRect("Привет, мир", 14, 300, 600);
        // The Cyrillic box must be measured from real glyph widths, not come out empty.
        Assert.True(cyr.W > 60 && box.W > 60 && box.H > 14);
        var specs = new AnnotSpec[]
        {
            new() { Kind = AnnotKind.Highlight, Quads = [Quad(plain, "Highlight")] },
            new() { Kind = AnnotKind.Underline, Quads = [Quad(plain, "Underline")], Color = 0xFF0000FF },
            new() { Kind = AnnotKind.StrikeOut, Quads = [Quad(plain, "Strike")], Color = 0xFFFF0000 },
            new() { Kind = AnnotKind.Squiggly, Quads = [Quad(plain, "Squiggle")], Color = 0xFF00FF00 },
            new() { Kind = AnnotKind.Note, Rect = new PRect(500, 680, 520, 700), Contents = "Check this" },
            new() { Kind = AnnotKind.FreeText, Rect = box, Contents = "A text box", Color = 0xFF0000FF, Interior = 0xFFFFFF00 },
            new() { Kind = AnnotKind.FreeText, Rect = cyr, Contents = "Привет, мир", Color = 0xFF0000FF, Width = 0 },
            new() { Kind = AnnotKind.Square, Rect = new PRect(72, 400, 172, 500), Color = 0xFFFF0000 },
            new() { Kind = AnnotKind.Circle, Rect = new PRect(200, 400, 300, 500), Color = 0xFF00FF00 },
            new() { Kind = AnnotKind.Line, LineStart = new PPoint(320, 410), LineEnd = new PPoint(420, 490) },
            new() { Kind = AnnotKind.Arrow, LineStart = new PPoint(440, 410), LineEnd = new PPoint(540, 490) },
            new() { Kind = AnnotKind.Ink, Ink = [[new(72, 300), new(120, 350), new(172, 300)]] },
            new() { Kind = AnnotKind.Stamp, StampText = "Approved", Color = 0xFF2E9E44, Rect = new PRect(200, 300, 200 + sw, 300 + sh) },
            new() { Kind = AnnotKind.Stamp, Image = png, Contents = "Signature", Rect = new PRect(400, 300, 460, 360) },
            new() { Kind = AnnotKind.Link, Rect = new PRect(72, 200, 192, 220), Uri = "https://example.com" },
            new() { Kind = AnnotKind.Link, Rect = new PRect(200, 200, 320, 220), DestPage = 1 },
        };
        var (pdf2, objs) = Annots.AddMany(pdf, specs.Select(s => (0, s)));
        using var doc = Make.Doc(pdf2);
        var list = Annots.List(doc, 0);
        // Annotations are listed in the order they were added.
        Assert.Equal(specs.Select(s => s.Kind), list.Select(a => a.Kind));
        Assert.Equal(["Highlight", "Underline", "Strikethrough", "Squiggly", "Sticky note", "Text box", "Text box", "Rectangle",
            "Oval", "Line", "Arrow", "Drawing", "Approved", "Signature", "Link", "Link"], list.Select(a => a.Label));
        // The highlight, given no colour, gets the default yellow 0xFFFFD60A.
        Assert.Equal([0xFFFFD60A, 0xFF0000FF, 0xFFFF0000, 0xFF00FF00], list.Take(4).Select(a => a.Color));
        Assert.Equal((0xFF0000FF, (uint?)0xFFFFFF00), (list[5].Color, list[5].Interior));
        // A link added with DestPage 1 is listed with DestPage 2.
        Assert.Equal(("https://example.com", (int?)2), (list[14].Uri, list[15].DestPage));
        // every appearance but the links' paints where its annotation is
        foreach (var a in list.Take(14)) Assert.NotEqual(Pixels(pdf, a.Rect), Pixels(pdf2, a.Rect));

        // objs[7] is the rectangle (72, 400, 172, 500), which contains the point (120, 450).
        Assert.Equal(objs[7], Annots.HitTest(doc, 0, 120, 450)!.Obj);
        Assert.Equal(AnnotKind.Note, Annots.Find(doc, objs[4])!.Kind);
        var to = new PRect(72, 100, 122, 150);
        var movedPdf = Annots.SetRect(pdf2, objs[7], to);
        using var moved = Make.Doc(movedPdf);
        Assert.Equal(to, Annots.Find(moved, objs[7])!.Rect);
        Assert.NotEqual(Pixels(pdf, to), Pixels(movedPdf, to));
        // (160, 480) lies in the rectangle's old place, outside both its new place and the oval.
        Assert.Null(Annots.HitTest(moved, 0, 160, 480));
        // a text box keeps its fill when it is moved and redrawn
        using (var movedBox = Make.Doc(Annots.SetRect(pdf2, objs[5], box with { B = box.B - 100, T = box.T - 100 })))
            Assert.Equal(0xFFFFFF00, Annots.Find(movedBox, objs[5])!.Interior);
        // 16 annotations, minus the highlight and the two links, leave 13.
        using var fewer = Make.Doc(Annots.DeleteWhere(Make.Doc(Annots.Delete(pdf2, [objs[0]])), a => a.Kind == AnnotKind.Link));
        Assert.Equal(13, Annots.List(fewer, 0).Count);
        var summary = Annots.Summary(doc);
        Assert.StartsWith("Page 1", summary);
        Assert.Contains($"Sticky note by {Annots.Author} ", summary);
        Assert.Contains(": Check this", summary);
        // Links are left out of the summary.
        Assert.DoesNotContain("Link", summary);
    }

    [Fact]
    public void ANotesPopupFollowsItsNote()
    {
        var (pdf, note) = Annots.Add(Make.Pages("Page"), 0, new AnnotSpec { Kind = AnnotKind.Note, Rect = new PRect(100, 678, 120, 700), Contents = "Hi" });
        var u = new PdfUpdate(pdf);
        // The popup is linked both ways, Parent on the popup and Popup on the note, and is added
        // to the page's Annots.
        var popup = u.Add(new PdfDict { ["Type"] = new PdfName("Annot"), ["Subtype"] = new PdfName("Popup"),
            ["Parent"] = new PdfRef(note, 0), ["Rect"] = new PRect(122, 600, 322, 700).ToArray() });
        var nd = u.Dict(new PdfRef(note, 0))!.Clone(); nd["Popup"] = popup; u.Set(note, nd);
        var arr = u.Annots(u.File.Pages[0]); arr.Add(popup); u.SetAnnots(u.File.Pages[0], arr);
        pdf = u.ToBytes();
        using var doc = Make.Doc(pdf);
        Assert.Equal(popup.Num, Annots.Find(doc, note)!.PopupObj);
        // The popup is not a comment, and its area does not hit-test.
        Assert.False(Annots.Find(doc, popup.Num)!.IsComment);
        Assert.Null(Annots.HitTest(doc, 0, 200, 650));
        using var moved = Make.Doc(Annots.SetRect(pdf, note, new PRect(110, 668, 130, 690)));
        // The note moved by (+10, −10), so the popup moves by the same offset: (122, 600, 322,
        // 700) becomes (132, 590, 332, 690).
        Assert.Equal(new PRect(132, 590, 332, 690), Annots.Find(moved, popup.Num)!.Rect);
        using var gone = Make.Doc(Annots.Delete(pdf, [note]));
        // Deleting the note takes its popup with it.
        Assert.Empty(Annots.List(gone, 0));
    }

    /// <summary>A Letter page with each string drawn in 12 pt Arial at its own x and baseline (from the top).</summary>
    static byte[] Placed(params (string Text, double X, double Y)[] strings)
    {
        PdfSharpBridge.EnsureFonts();
        using var doc = new PdfSharp.Pdf.PdfDocument();
        var page = doc.AddPage();
        page.Width = XUnit.FromPoint(612); page.Height = XUnit.FromPoint(792);
        using (var g = XGraphics.FromPdfPage(page))
            foreach (var (t, x, y) in strings) g.DrawString(t, new XFont("Arial", 12), XBrushes.Black, x, y);
        return PdfSharpBridge.Save(doc);
    }

    [Fact]
    public void EditsTheAmountCellOfARowInPlace()
    {
        var pdf = Placed(("Monthly rent", 72, 100), ("$2,400.00", 450, 100), ("Deposit due", 72, 130));
        using var doc = Make.Doc(pdf);
        // (470, 696) is inside "$2,400.00": x starts at 450, and the baseline is at 792 − 100 =
        // 692.
        var cell = ContentEditor.EditableLine(doc, 0, 470, 696);
        Assert.Equal("$2,400.00", cell!.Text);
        // (300, 400) is an empty part of the page.
        Assert.Null(ContentEditor.EditableLine(doc, 0, 300, 400));
        var font = new FontChoice("Arial", 12, false, false);
        using var edited = Make.Doc(ContentEditor.EditLine(doc, 0, cell.Rect, cell.Text, "$2,650.00", font));
        var text = edited.PageString(0);
        Assert.Contains("$2,650.00", text);
        Assert.DoesNotContain("2,400", text);
        Assert.Contains("Monthly rent", text);
        Assert.Contains("Deposit due", text);
    }

    [Fact]
    public void RefusesTextItCannotEdit()
    {
        Assert.True(ContentEditor.IsReadable("Total 12"));
        // Private-use characters have no known meaning, so the text counts as unreadable.
        Assert.False(ContentEditor.IsReadable("\uE001\uE002\uE003 ab"));
        using var doc = Make.Doc(Placed(("Monthly rent", 72, 100), ("$2,400.00", 450, 100)));
        var font = new FontChoice("Arial", 12, false, false);
        EditErrorKind Kind(PageRect r, string old) => Assert.Throws<EditException>(() => ContentEditor.EditLine(doc, 0, r, old, "x", font)).Kind;
        Assert.Equal(EditErrorKind.Unreadable, Kind(new PageRect(72, 690, 150, 704), "\uE001\uE002\uE003"));
        Assert.Equal(EditErrorKind.NoTextFound, Kind(new PageRect(72, 300, 150, 314), "nothing"));
        var rent = ContentEditor.EditableLine(doc, 0, 100, 696)!;
        // The old text does not match what lies in the line's rectangle, so the edit is refused.
        Assert.Equal(EditErrorKind.TextStillPresent, Kind(rent.Rect, "Monthly rent and deposit"));
        var row = ContentEditor.VisualLine(doc, 0, 100, 696)!;
        // The row's rectangle holds both the label and the amount; replacing only "rent" would
        // drop the rest.
        Assert.Equal(EditErrorKind.WouldRemoveOtherText, Kind(row.Rect, "rent"));
    }

    [Fact]
    public void RedactsFoundTextAndPatternsAndBurnsImages()
    {
        var pdf = Make.Pdf(["Secret plan for Ada", "Mail ada@example.com or call (555) 123-4567", "Keep this line",
            "SSN 123-45-6789", "Card 4111 1111 1111 1111", "Due 12/31/2024"]);
        using var doc = Make.Doc(pdf);
        Assert.Single(Redaction.FindText(doc, "secret plan", false));
        // Case-sensitive search finds nothing, because the page has "Secret plan".
        Assert.Empty(Redaction.FindText(doc, "secret plan", true));
        Assert.Equal(2, Redaction.FindText(doc, "ada", false).Count);
        // Each built-in pattern matches exactly one of the six lines.
        foreach (var (_, pattern) in Redaction.Patterns) Assert.Single(Redaction.FindPattern(doc, pattern));
        // The checks below expect Patterns[0] to be the pattern that matches the email address.
        var hits = Redaction.FindText(doc, "Secret plan", true).Concat(Redaction.FindPattern(doc, Redaction.Patterns[0].Pattern));
        Assert.False(Redaction.HasMarks(doc));
        var (marked, _) = Annots.AddMany(pdf, hits.Select(m => (m.Page, new AnnotSpec { Kind = AnnotKind.Redact, Quads = m.Rects.Select(P).ToList() })));
        using var md = Make.Doc(marked);
        Assert.True(Redaction.HasMarks(md));
        // One mark per hit, and both hits are on page 0.
        Assert.Equal(2, Redaction.Marks(md, 0).Count);
        using var done = Make.Doc(Redaction.Apply(md));
        var text = done.PageString(0);
        Assert.DoesNotContain("Secret", text);
        Assert.DoesNotContain("example.com", text);
        Assert.Contains("for Ada", text);
        Assert.Contains("(555) 123-4567", text);
        Assert.Contains("Keep this line", text);
        Assert.False(Redaction.HasMarks(done));

        // an image page: the pixels under the mark are burnt out of the image itself
        var red = Enumerable.Range(0, 100 * 100).SelectMany(_ => new byte[] { 0, 0, 255, 255 }).ToArray();
        var photo = Creator.FromRaster([new RasterImage(100, 100, red)]);
        // With y upward, (0, 50, 50, 100) is the top-left quarter of the 100 × 100 page.
        var (pm, _) = Annots.Add(photo, 0, new AnnotSpec { Kind = AnnotKind.Redact, Rect = new PRect(0, 50, 50, 100) });
        using var burnt = Make.Doc(Redaction.Apply(Make.Doc(pm)));
        var f = burnt.File;
        var im = f.Stream(f.Dict(f.PageResources(f.Pages[0])["XObject"])!["Im0"])!;
        var px = ImageBurn.Decode(f, im)!;
        // The decoded data is 3 bytes per pixel starting with red, so (0, 0, 0) means the pixel
        // was burnt to black.
        Assert.Equal((0, 0, 0), (px.Data[0], px.Data[1], px.Data[2]));                       // top-left, under the mark
        var br = px.Data.Length - 3;
        Assert.Equal((255, 0, 0), (px.Data[br], px.Data[br + 1], px.Data[br + 2]));            // bottom-right, kept

        // whiteout covers without being a mark or a comment
        var (wo, _) = Annots.Add(pdf, 0, new AnnotSpec { Kind = AnnotKind.Whiteout, Rect = new PRect(70, 685, 300, 700) });
        using var wd = Make.Doc(wo);
        var w = Annots.List(wd, 0).Single();
        Assert.Equal((AnnotKind.Whiteout, "Whiteout", false), (w.Kind, w.Label, w.IsComment));
        Assert.False(Redaction.HasMarks(wd));
        // Every byte is 255, so the area is opaque white.
        Assert.All(Pixels(wo, new PRect(72, 688, 150, 698)), b => Assert.Equal(255, b));
    }

    [Fact]
    public void SanitizeRemovesMetadataScriptsAuthorsAndHiddenCommentsButKeepsComments()
    {
        var (pdf, objs) = Annots.AddMany(Make.Pages("Body"), [
            (0, new AnnotSpec { Kind = AnnotKind.Note, Rect = new PRect(100, 678, 120, 700), Contents = "Keep me" }),
            (0, new AnnotSpec { Kind = AnnotKind.Square, Rect = new PRect(100, 400, 200, 500) })]);
        var u = new PdfUpdate(pdf);
        // F = 2 sets the Hidden annotation flag.
        var hidden = u.Dict(new PdfRef(objs[1], 0))!.Clone(); hidden["F"] = new PdfNum(2); u.Set(objs[1], hidden);
        var cat = u.EditableCatalog();
        cat["OpenAction"] = new PdfDict { ["S"] = new PdfName("JavaScript"), ["JS"] = PdfString.Text("app.alert(1)") };
        u.Set(u.File.Root, cat);
        using var doc = Make.Doc(new Metadata(Title: "T", Author: "A").Write(u.ToBytes()));
        // The count includes the Title and Author written just above.
        var info = doc.File.Dict(doc.File.Trailer["Info"])!.Count;
        var (clean, n) = DocSecurity.Sanitize(doc, new DocSecurity.SanitizeOptions(Metadata: true, Scripts: true, Comments: false,
            Attachments: false, AnnotationAuthors: true, Hidden: true));
        using var d = Make.Doc(clean);
        var left = Annots.List(d, 0);
        // The kept note loses its author but keeps its contents.
        Assert.Equal(("Keep me", ""), (left.Single().Contents, left.Single().Author));
        Assert.False(d.File.Catalog.Has("OpenAction"));
        Assert.Equal(("", ""), (Metadata.Read(d).Title, Metadata.Read(d).Author));
        Assert.Equal(info + 3, n);                      // the Info entries, the script, one author, one hidden comment
    }
}
