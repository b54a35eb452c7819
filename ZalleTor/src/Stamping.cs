using ZalleTor.Annotations;
using ZalleTor.Pdf;
using ZalleTor.Pdfium;

namespace ZalleTor;

/// <summary>Watermarks, page numbers, and Bates stamps via overlay injection.</summary>
public static class Stamping
{
    /// <summary>Expands the tokens: <c>&lt;&lt;page&gt;&gt;</c>, <c>&lt;&lt;total&gt;&gt;</c>, <c>&lt;&lt;file&gt;&gt;</c>, <c>&lt;&lt;date&gt;&gt;</c>, <c>&lt;&lt;bates&gt;&gt;</c>.</summary>
    public static string Expand(string template, int page, int total, HeaderFooter cfg)
    {
        // The Bates number runs from BatesStart with the 1-based page; with start 100, page 3 and
        // 6 digits it gives prefix plus 000102. Digits below 1 are treated as 1, and a longer
        // number is never truncated.
        var bates = cfg.BatesPrefix + (cfg.BatesStart + page - 1).ToString().PadLeft(Math.Max(1, cfg.BatesDigits), '0');
        return template
            .Replace("<<page>>", (cfg.StartPageNumber + page - 1).ToString())
            .Replace("<<total>>", total.ToString())
            .Replace("<<date>>", DateTime.Now.ToString("MMM d, yyyy"))
            .Replace("<<bates>>", bates)
            .Replace("<<file>>", cfg.FileName);
    }


    /// <summary>Header/footer configuration with the page-number format in one slot; text is tokenized by <see cref="Expand"/>.</summary>
    public static HeaderFooter PageNumberConfig(string format = "Page <<page>> of <<total>>", Slot slot = Slot.BottomCenter) =>
        new() { Texts = { [slot] = format } };

    public static HeaderFooter BatesConfig(string prefix, int start, int digits) =>
        new() { BatesPrefix = prefix, BatesStart = start, BatesDigits = digits, Texts = { [Slot.BottomRight] = "<<bates>>" } };

    /// <summary>Center overlay; text watermarks are drawn in a bold face, image watermarks scale to a fraction of the page width.</summary>
    public static byte[] AddWatermark(ZDocument doc, IEnumerable<int> pages, Watermark wm)
    {
        return Overlay(doc, pages, (i, g, w, h) =>
        {
            var saved = g.Save();
            // The origin moves to the page center so rotation and centering happen about the
            // middle of the page.
            g.TranslateTransform(w / 2, h / 2);
            // Rotation is negated, so a positive angle turns the watermark counterclockwise on the
            // page.
            g.RotateTransform(-wm.Rotation);
            if (wm.Image is { } img)
            {
                using var ms = new MemoryStream(img);
                var ximg = PdfSharp.Drawing.XImage.FromStream(ms);
                var iw = w * wm.ImageScale;
                // Height follows the image's pixel aspect ratio; the width divisor is at least 1
                // so a zero-width image cannot divide by zero.
                var ih = iw * ximg.PixelHeight / Math.Max(1, ximg.PixelWidth);
                g.DrawImage(ximg, -iw / 2, -ih / 2, iw, ih);
            }
            else
            {
                var family = PickFamily(wm.Text, "Arial");
                var font = new PdfSharp.Drawing.XFont(family, wm.FontSize, PdfSharp.Drawing.XFontStyleEx.Bold);
                var size = g.MeasureString(wm.Text, font);
                var brush = new PdfSharp.Drawing.XSolidBrush(PdfSharpBridge.Color(wm.Color));
                // A baseline a third of the text height below the center puts the text roughly
                // centered vertically.
                g.DrawString(wm.Text, font, brush, -size.Width / 2, size.Height / 3);
            }
            g.Restore(saved);
        }, wm.Opacity, wm.Behind);
    }

    /// <summary>Header/footer text per page (tokens expanded per page), one overlay form per page.</summary>
    public static byte[] AddHeaderFooter(ZDocument doc, IEnumerable<int> pages, HeaderFooter cfg)
    {
        // The total is the whole document's page count, not the number of selected pages.
        var total = doc.PageCount;
        return Overlay(doc, pages, (i, g, w, h) =>
        {
            foreach (var (slot, template) in cfg.Texts)
            {
                if (string.IsNullOrEmpty(template)) continue;
                var text = Expand(template, i + 1, total, cfg);
                var font = new PdfSharp.Drawing.XFont(PickFamily(text, "Arial"), cfg.FontSize, PdfSharp.Drawing.XFontStyleEx.Regular);
                var size = g.MeasureString(text, font);
                // Slot values encode position: value mod 3 is the column and value div 3 is the
                // row, so the Slot enum order must stay as declared.
                int col = (int)slot % 3, row = (int)slot / 3;
                double x = col == 0 ? cfg.Margin : col == 1 ? (w - size.Width) / 2 : w - cfg.Margin - size.Width;
                // Header baselines sit below the top margin by about one line height; footer
                // baselines sit on the bottom margin.
                double y = row == 0 ? cfg.Margin + cfg.FontSize * 0.8 : h - cfg.Margin;
                g.DrawString(text, font, new PdfSharp.Drawing.XSolidBrush(PdfSharpBridge.Color(cfg.Color)), x, y);
            }
        });
    }

    public static byte[] AddPageNumbers(ZDocument doc, string format = "Page <<page>> of <<total>>", Slot slot = Slot.BottomCenter) =>
        AddHeaderFooter(doc, Enumerable.Range(0, doc.PageCount), PageNumberConfig(format, slot));
    public static byte[] AddBates(ZDocument doc, string prefix, int start, int digits) =>
        AddHeaderFooter(doc, Enumerable.Range(0, doc.PageCount), BatesConfig(prefix, start, digits));

    /// <summary>Header/footer slot names for UIs, index-aligned to Slot.</summary>
    public static readonly string[] SlotLabels = { "Top left", "Top center", "Top right", "Bottom left", "Bottom center", "Bottom right" };

    /// <summary>Picks a font family able to draw the text, preferring the given one.</summary>
    static string PickFamily(string text, string preferred) => Annots.UnicodeFamily(text, preferred);

    /// <summary>Injects a generated page-sized form XObject (drawn into a one-page PdfSharp document and grafted) into each page's content stream. A fractional opacity
    /// wraps it with an ExtGState setting /CA and /ca.</summary>
    public static byte[] Overlay(ZDocument doc, IEnumerable<int> pages, Action<int, PdfSharp.Drawing.XGraphics, double, double> draw, double opacity = 1, bool behind = false)
    {
        var u = new PdfUpdate(doc.File);
        // An unclosed q on its own stream makes every appended content stream start from a neutral state; it is shared by all stamped pages.
        var open = u.Add(PdfStream.Plain("q\n"u8.ToArray()));
        // Distinct pages in ascending order, even when a caller passes an unsorted range.
        foreach (var i in pages.Distinct().OrderBy(x => x))
        {
            // Out-of-range page indexes are skipped silently.
            if (i < 0 || i >= doc.File.Pages.Count) continue;
            var geo = doc.Geometry(i);
            // Drawn bottom-up at the page's display size, then grafted as a form and mapped onto the page by the display form matrix.
            var inner = PdfSharpBridge.Draw(geo.Width, geo.Height, g => draw(i, g, geo.Width, geo.Height));
            var form = Graft.AsForm(u, inner);
            AppendForm(u, doc.File.Pages[i], form, geo, opacity, behind, open);
        }
        return u.ToBytes();
    }

    public static double[] DisplayFormMatrix(PageGeometry g)
    {
        // The three points map the drawing's top-left, one unit right and one unit down into page
        // space, which gives the affine cm matrix for the display orientation.
        var origin = g.ToPage(0, g.Height);
        var right = g.ToPage(1, g.Height);
        var down = g.ToPage(0, g.Height - 1);
        return new[] { right.Item1 - origin.Item1, right.Item2 - origin.Item2, down.Item1 - origin.Item1, down.Item2 - origin.Item2, origin.Item1, origin.Item2 };
    }

    /// <summary>Appends one full-crop, bottom-up form on top of a page (behind the existing content when requested), with an opacity ExtGState when fractional.</summary>
    public static void AppendForm(PdfUpdate u, int pageNum, PdfRef form, PageGeometry geo, double opacity, bool behind, PdfRef? openStream = null)
    {
        var mergedR = u.EditableResources(pageNum);
        var xo = u.Dict(mergedR["XObject"])?.Clone() ?? new PdfDict();
        // A random base-36 suffix keeps the resource name from colliding with existing names when
        // a page is stamped more than once.
        var nm = "ZW" + Radix.ToString(Random.Shared.Next(), 36);
        xo[nm] = form;
        mergedR["XObject"] = xo;
        var ops = new ContentBuilder().Save();
        // An ExtGState is added only for fractional opacity; an opacity of 1 or more draws the
        // form as it is.
        if (opacity < 1)
        {
            var gs = u.Dict(mergedR["ExtGState"])?.Clone() ?? new PdfDict();
            var gsn = nm + "a";
            // Both the stroking and the non-stroking alpha are set, so text fills and outlines
            // fade alike.
            gs[gsn] = new PdfDict { ["Type"] = new PdfName("ExtGState"), ["CA"] = new PdfNum(opacity), ["ca"] = new PdfNum(opacity) };
            mergedR["ExtGState"] = gs;
            ops.GState(gsn);
            // The form gets its own transparency group when it has none.
            if (u.Get(form.Num) is PdfStream fs && fs.Dict["Group"] == null)
            {
                fs.Dict["Group"] = new PdfDict { ["Type"] = new PdfName("Group"), ["S"] = new PdfName("Transparency") };
                u.Set(form.Num, fs);
            }
        }
        var m = DisplayFormMatrix(geo);
        ops.Cm(m[0], m[1], m[2], m[3], m[4], m[5]).Do(nm).Restore();
        var pd = (PdfDict)u.Get(pageNum);
        // The page dictionary is cloned before editing so the object held by the update is
        // replaced through Set rather than changed in place.
        pd = pd.Clone();
        pd["Resources"] = mergedR;
        var existing = ExistingContents(u, pd);
        // On top, the wrapper starts with Q to close the leading q, so earlier content cannot
        // leave a transform or state that shifts the overlay.
        var wrapper = u.Add(PdfStream.Compressed(PdfEncoding.Latin1((behind ? "" : "\nQ\n") + ops + (behind ? "\n" : ""))));
        var seq = new List<PdfObj>();
        // Behind, the stamp is drawn first and restores its own state, so later content draws over
        // it unaffected.
        if (behind) { seq.Add(wrapper); seq.AddRange(existing); }
        else { seq.Add(openStream ?? u.Add(PdfStream.Plain("q\n"u8.ToArray()))); seq.AddRange(existing); seq.Add(wrapper); }
        pd["Contents"] = new PdfArray(seq);
        u.Set(pageNum, pd);
    }

    static List<PdfObj> ExistingContents(PdfUpdate u, PdfDict pd)
    {
        var arr = pd["Contents"];
        // A single reference may point to either one stream or an array of streams; anything else
        // counts as no content.
        if (arr is PdfRef r) { var o = u.Resolve(r); return o is PdfStream ? new List<PdfObj> { r } : o is PdfArray ra ? ra.Items.ToList() : new List<PdfObj>(); }
        return arr is PdfArray aa ? aa.Items.ToList() : new List<PdfObj>();
    }

    /// <summary>Watermark appearance. When <see cref="Image"/> is set, it is drawn instead of the text.</summary>
    public sealed class Watermark
    {
        public string Text { get; set; } = "CONFIDENTIAL";
        public double FontSize { get; set; } = 72;
        public uint Color { get; set; } = 0xFFE5252A;
        public double Opacity { get; set; } = 0.25;
        public double Rotation { get; set; } = 45;
        public byte[]? Image { get; set; }
        public double ImageScale { get; set; } = 0.5;
        public bool Behind { get; set; }
    }

    /// <summary>Header/footer text per page in six slots; text is tokenized via <see cref="Expand"/>.</summary>
    public sealed class HeaderFooter
    {
        /// <summary>Text per slot index 0..5; slots with empty text draw nothing.</summary>
        public Dictionary<Slot, string> Texts { get; } = new();
        public double FontSize { get; set; } = 10;
        public uint Color { get; set; } = 0xFF000000;
        public double Margin { get; set; } = 28;

        /// <summary>Bates numbering: prefix + zero-padded running number, <<bates>> expands in any text.</summary>
        public string BatesPrefix { get; set; } = "";
        public int BatesStart { get; set; } = 1;
        public int BatesDigits { get; set; } = 6;

        /// <summary><<page>> is the 1-based page index offset by this value; BatesStart offsets the Bates number the same way.</summary>
        public int StartPageNumber { get; set; } = 1;

        /// <summary><<file>> for stamped output.</summary>
        public string FileName { get; set; } = "";
    }

    /// <summary>Six-slot header/footer position: three columns left-to-right, header row then footer row.</summary>
    public enum Slot { TopLeft, TopCenter, TopRight, BottomLeft, BottomCenter, BottomRight }
}
