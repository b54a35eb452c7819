/*
 * Builds a set of sample PDFs in an output folder. It generates simple base documents with
 * PdfSharp and opens each one as a DocTab. Edits are applied through Step, where each edit returns
 * new bytes that are committed to the tab, and the result is written with AppModel.SaveBytes. The
 * runs cover annotations, form creation and filling, encryption and permissions, stamping and
 * outlines, redaction, in-place text editing, page insertion and rotation, an optional external
 * fixture edit, and flattening. Each written file name is logged, and the log goes to pack.txt and
 * the console. The first exception stops the run, so later files are not written.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using ZalleTor;
using ZalleTor.Annotations;
using ZalleTor.Editing;
using ZalleTor.Pdf;

namespace Branetec;

/// <summary>
/// Headless pack: drives each feature through the DocTab path and writes
/// PDFs for manual Acrobat inspection.
/// </summary>
public static class AcrobatPack
{
    /// <summary>
    /// Returns true only when every file was written; a null or nonexistent chromeFixture skips the
    /// 09 file without failing.
    /// </summary>
    public static bool Run(string outDir, string chromeFixture)
    {
        Directory.CreateDirectory(outDir);
        var log = new List<string>();

        // Assigns the given security, null included, to NewSecurity right before serializing so
        // that each write uses its own setting; File.WriteAllBytes replaces any existing file of
        // the same name.
        void Save(DocTab tab, string name, SaveSecurity? security = null)
        {
            tab.NewSecurity = security;
            File.WriteAllBytes(Path.Combine(outDir, name), AppModel.SaveBytes(tab));
            log.Add("wrote " + name);
        }

        try
        {
            // 01 annotations
            var doc = Open(Base("Annotations"));
            // All specs go through one AddMany call as (page index, spec) pairs, and only Item1 of
            // its result becomes the new bytes. Each Markup call searches for a phrase drawn by
            // Base and throws if it is absent. The ink stroke runs i from 0 to 19, giving x from
            // 72 to 262 and y = 220 + sin(i/2)*20, which stays between 200 and 240 inside its
            // 195..245 rect. The page-1 link relies on Base's default of three pages.
            Step(doc, d => Annots.AddMany(d.Bytes,
            [
                (0, Markup(d, "quick brown fox", AnnotKind.Highlight, 0xFFFFD60A)),
                (0, Markup(d, "lazy dog", AnnotKind.Underline, 0xFF0A84FF)),
                (0, Markup(d, "Invoice", AnnotKind.StrikeOut, 0xFFFF453A)),
                (0, Markup(d, "Contact", AnnotKind.Squiggly, 0xFF30D158)),
                (0, new AnnotSpec { Kind = AnnotKind.Note, Rect = new PRect(500, 680, 520, 700), Contents = "Sticky note from Branetec for Windows" }),
                (0, new AnnotSpec { Kind = AnnotKind.FreeText, Rect = Annots.FittedTextRect("Free text box", 14, 72, 470, 40, 420), Contents = "Free text box", FontSize = 14, Color = 0xFF000000, Width = 0 }),
                (0, new AnnotSpec { Kind = AnnotKind.FreeText, Rect = Annots.FittedTextRect("Texte libre, Japanese: 日本語", 14, 300, 470, 40, 420), Contents = "Texte libre, Japanese: 日本語", FontSize = 14, Color = 0xFF0A84FF, Width = 0 }),
                (0, new AnnotSpec { Kind = AnnotKind.Square, Rect = new PRect(72, 300, 200, 380), Color = 0xFF30D158, Width = 2 }),
                (0, new AnnotSpec { Kind = AnnotKind.Circle, Rect = new PRect(250, 300, 380, 380), Color = 0xFFBF5AF2, Interior = 0xFFFFF4CC, Width = 2 }),
                (0, new AnnotSpec { Kind = AnnotKind.Line, Rect = new PRect(400, 300, 520, 330), LineStart = new PPoint(400, 300), LineEnd = new PPoint(520, 330), Color = 0xFF000000, Width = 2 }),
                (0, new AnnotSpec { Kind = AnnotKind.Arrow, Rect = new PRect(400, 340, 520, 380), LineStart = new PPoint(400, 340), LineEnd = new PPoint(520, 380), Color = 0xFFFF9F0A, Width = 2 }),
                (0, new AnnotSpec { Kind = AnnotKind.Ink, Rect = new PRect(70, 195, 270, 245), Color = 0xFFFF453A, Width = 2,
                    Ink = [Enumerable.Range(0, 20).Select(i => new PPoint(72 + i * 10, (200 + 20) + Math.Sin(i / 2.0) * 20)).ToList()] }),
                (0, Stamp("APPROVED", 0xFF30D158, 400, 150)),
                (0, new AnnotSpec
                {
                    Kind = AnnotKind.Stamp, Image = Dialogs.RenderTyped("Ada Lovelace", "Segoe Script"), Contents = "Signature",
                    Rect = new PRect(70, 95, 70 + 180, 95 + 50),
                }),
                (0, new AnnotSpec { Kind = AnnotKind.Link, Rect = new PRect(72, 60, 192, 80), Uri = "https://example.com" }),
                (1, new AnnotSpec { Kind = AnnotKind.Link, Rect = new PRect(72, 60, 192, 80), DestPage = 2 }),
            ]).Item1);
            Save(doc, "01-annotations.pdf");

            // 02/03 forms
            DocTab FormDoc()
            {
                // Builds a fresh one-page tab on every call, so each saved form variant starts
                // from unedited bytes.
                var tab = Open(Base("Form", 1));
                Step(tab, d =>
                {
                    // Each Create call takes the bytes returned by the previous one. Rect turns
                    // width and height into corners, so (72, 560, 220, 22) becomes (72, 560, 292,
                    // 582).
                    var bytes = Forms.Create(d.Bytes, 0, FieldKind.Text, Rect(72, 560, 220, 22), "Name");
                    bytes = Forms.Create(bytes, 0, FieldKind.MultilineText, Rect(72, 480, 300, 60), "Notes");
                    bytes = Forms.Create(bytes, 0, FieldKind.CheckBox, Rect(72, 440, 16, 16), "Agree");
                    // Both radio widgets share the name "Plan" and differ only in export value,
                    // which is the value the later "Pro" fill selects.
                    bytes = Forms.Create(bytes, 0, FieldKind.Radio, Rect(72, 410, 16, 16), "Plan", new FieldOptions { ExportValue = "Basic" });
                    bytes = Forms.Create(bytes, 0, FieldKind.Radio, Rect(120, 410, 16, 16), "Plan", new FieldOptions { ExportValue = "Pro" });
                    bytes = Forms.Create(bytes, 0, FieldKind.Dropdown, Rect(72, 370, 160, 22), "Country", new FieldOptions { Choices = ["USA", "Haiti", "France"] });
                    bytes = Forms.Create(bytes, 0, FieldKind.ListBox, Rect(260, 330, 120, 60), "Color", new FieldOptions { Choices = ["Red", "Green", "Blue"] });
                    bytes = Forms.Create(bytes, 0, FieldKind.Signature, Rect(72, 280, 200, 40), "Sign");
                    return bytes;
                });
                // Dictionary keys must match the field names created above.
                Step(tab, d => Forms.Fill(d.Bytes, new Dictionary<string, string>
                {
                    ["Name"] = "Ada Lovelace", ["Notes"] = "Line one\nLine two", ["Agree"] = "Yes",
                    ["Plan"] = "Pro", ["Country"] = "Haiti", ["Color"] = "Green",
                }));
                return tab;
            }
            Save(FormDoc(), "02-form-filled.pdf");
            Save(FormDoc(), "03-form-password-branetec.pdf",
                new SaveSecurity("branetec", "owner", Permissions.All));

            // encrypted, empty user password
            Save(FormDoc(), "03b-form-encrypted-no-open-password.pdf",
                new SaveSecurity("", "owner", Permissions.All with { Assembly = false }));

            // restricted perms
            var restricted = Open(Base("Restricted"));
            // No edits are made here; only the save security differs from the base document.
            Save(restricted, "04-restricted-no-copy-no-edit.pdf",
                new SaveSecurity("", "owner", Permissions.All with { Editing = false, Copying = false }));

            // stamping + bookmarks
            var stamped = Open(Base("Stamped", 4));
            // The watermark targets pages 0..3, matching the four pages of Base("Stamped", 4).
            // Each later Step runs on the bytes committed by the previous one.
            Step(stamped, d => Stamping.AddWatermark(d, Enumerable.Range(0, 4), new Stamping.Watermark { Text = "CONFIDENTIAL" }));
            Step(stamped, d => Stamping.AddPageNumbers(d, "Page <<page>> of <<total>>", Stamping.Slot.BottomRight));
            // Bates numbering is given prefix "BRANETEC", start 1 and 6 digits.
            Step(stamped, d => Stamping.AddBates(d, "BRANETEC", 1, 6));
            // One outline entry per page: "Chapter 1" on page 0 through "Chapter 4" on page 3.
            Step(stamped, d => Outline.Write(d.Bytes, Enumerable.Range(0, 4).Select(i => new OutlineItem { Title = $"Chapter {i + 1}", Page = i }).ToList()));
            Save(stamped, "05-watermark-pagenumbers-bates-bookmarks.pdf");

            // redaction
            var red = Open(Base("Redaction", 2));
            // Takes the first pattern whose name contains "mail" and throws if there is none. The
            // pattern is marked on the tab first, and Redaction.Apply then commits it as a
            // separate step.
            Actions.RedactPattern(red, Redaction.Patterns.First(p => p.Item1.Contains("mail")).Item2, "emails");
            Step(red, d => Redaction.Apply(d));
            Save(red, "06-redacted-emails.pdf");

            // text edit
            var edit = Open(Base("Edit", 2));
            // Replaces the page-0 line holding "1,250.00", which is the "Invoice total" line drawn
            // by Base.
            EditAt(edit, "1,250.00", "Invoice total: 9,999.00 USD");
            Save(edit, "07-text-edited.pdf");

            // page ops
            var pages = Open(Base("Combine A", 2));
            // Inserts both pages of the second base at index 2, after the two existing pages,
            // giving four pages; index 1 is then rotated by 90.
            Step(pages, d => PageOps.InsertFrom(d.Bytes, 2, Base("Combine B", 2)));
            Step(pages, d => PageOps.Rotate(d.Bytes, [1], 90));
            Save(pages, "08-combined-rotated.pdf");

            // chrome edit against the fixture, if provided
            if (chromeFixture is not null && File.Exists(chromeFixture))
            {
                var fix = Open(File.ReadAllBytes(chromeFixture));
                // Supplies a bold Arial 12.5 fallback instead of EditAt's Arial 14 default.
                EditAt(fix, "$2,400.00", "$2,150.00", new FontChoice("Arial", 12.5, Bold: true));
                Step(fix, d => Annots.Add(d.Bytes, 0, Markup(d, "Monthly rent", AnnotKind.Highlight, 0xFFFFD60A)).Item1);
                Save(fix, "09-chrome-cell-edited.pdf");
            }

            // flatten
            var flat = FormDoc();
            Step(flat, d => Annots.Add(d.Bytes, 0, Stamp("FINAL", 0xFF0A84FF, 450, 600)).Item1);
            // Set after the last Step so that the flag applies to the save.
            flat.FlattenOnSave = true;
            Save(flat, "10-form-flattened.pdf");
        }
        catch (Exception ex)
        {
            // The exception's full text goes into the log, which is written just like a successful
            // run's log.
            log.Add("FAIL " + ex);
            File.WriteAllLines(Path.Combine(outDir, "pack.txt"), log);
            Console.WriteLine(string.Join(Environment.NewLine, log));
            return false;
        }
        File.WriteAllLines(Path.Combine(outDir, "pack.txt"), log);
        Console.WriteLine(string.Join(Environment.NewLine, log));
        return true;
    }

    static DocTab Open(byte[] bytes)
    {
        var (doc, security) = ZDocument.Open(bytes);
        // The security read at open time is kept on the tab separately from the NewSecurity that
        // Save assigns.
        return new DocTab(doc) { Security = security };
    }

    /// <summary>
    /// The edit receives the tab's current document, and its returned bytes are committed with the
    /// label "step".
    /// </summary>
    static void Step(DocTab tab, Func<ZDocument, byte[]> edit) => tab.Commit(edit(tab.Doc), "step");

    // find the first hit of text and mark it up via the public API
    static AnnotSpec Markup(ZDocument d, string text, AnnotKind kind, uint color)
    {
        // Only the first hit is used; First throws when the text is not found. Each hit rect is
        // copied into a quad in left, bottom, right, top order.
        var hit = Redaction.FindText(d, text, false).First();
        return new AnnotSpec
        {
            Kind = kind,
            Color = color,
            Quads = hit.Rects.Select(r => new PRect(r.L, r.B, r.R, r.T)).ToList(),
        };
    }

    static AnnotSpec Stamp(string text, uint color, double cx, double cy)
    {
        // The stamp is sized for size 44 and centred on (cx, cy). For example, w 200 and h 60 at
        // (400, 150) give (300, 120, 500, 180).
        var (w, h) = Annots.RubberStampSize(text, 44);
        return new AnnotSpec { Kind = AnnotKind.Stamp, StampText = text, Color = color,
            Rect = new PRect(cx - w / 2, cy - h / 2, cx + w / 2, cy + h / 2) };
    }

    // Edit the line whose text contains needle on page 0
    static void EditAt(DocTab tab, string needle, string newText, FontChoice? fallback = null)
    {
        // Uses the centre of the first rect of the first hit to pick the line.
        var hit = Redaction.FindText(tab.Doc, needle, false).First();
        var rect = hit.Rects[0];
        var line = ContentEditor.EditableLine(tab.Doc, 0, rect.MidX, rect.MidY)
                   ?? throw new InvalidOperationException("no editable line at " + needle);
        // The line's rect and text are captured before the Step, and the edit always targets page
        // 0 with a fixed colour.
        Step(tab, d => ContentEditor.EditLine(d, 0, line.Rect, line.Text, newText,
            fallback ?? new FontChoice("Arial", 14), 0xFF000000));
    }

    // --- fixture builders (pdfsharp-authored bases for Branetec's own editor) ----

    static byte[] Base(string title, int pages = 3)
    {
        // Every page is 612 by 792 points. Five lines are drawn at y = 90 + j*20, so at 90, 110,
        // 130, 150 and 170; the empty second line still uses a slot.
        PdfSharpBridge.EnsureFonts();
        using var p = new PdfDocument();
        var font = new XFont("Arial", 14);
        for (int i = 0; i < pages; i++)
        {
            var pg = p.AddPage();
            pg.Width = XUnit.FromPoint(612); pg.Height = XUnit.FromPoint(792);
            // The graphics object is disposed at the end of each loop pass, before the next page
            // is added.
            using var gfx = XGraphics.FromPdfPage(pg);
            string[] lines =
            [
                $"{title}, page {i + 1}", "",
                "Branetec test document. The quick brown fox jumps over the lazy dog.",
                "Invoice total: 1,250.00 USD",
                "Contact: ada@example.com",
            ];
            for (int j = 0; j < lines.Length; j++)
                gfx.DrawString(lines[j], font, XBrushes.Black, 72, 90 + j * 20);
        }
        return PdfSharpBridge.Save(p);
    }

    /// <summary>
    /// Converts left, bottom, width and height into left, bottom, right, top.
    /// </summary>
    static (double, double, double, double) Rect(double l, double b, double w, double h) => (l, b, l + w, b + h);
}
