using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ZalleTor.Pdf;
using ZalleTor.Pdfium;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace ZalleTor.Editing;

/// <summary>edits a located line's text without regenerating the page: removes what
/// paints it and draws the replacement in a matching font. PDFium is the oracle:
/// the old text has to vanish from what it reads and the rest of the page must be intact.</summary>
public static class ContentEditor
{
    /// <summary>the cell at a point, or null when no visual line with text covers it.</summary>
    public static TextLine EditableLine(ZDocument doc, int page, double x, double y)
    {
        var layout = new TextLines(doc.Text(page));
        var vis = layout.VisualLine(x, y);
        if (vis == null || string.IsNullOrWhiteSpace(vis.Text) || !vis.Rect.Inflate(4, 4).Contains(x, y))
            return null;
        return layout.Cell(x, y);
    }

    /// <summary>whether extracted text says which letters were painted: false when
    /// private use, replacement or control characters make up 30% or more of the
    /// non-space characters.</summary>
    public static bool IsReadable(string text)
    {
        int n = 0, bad = 0;
        foreach (var c in text)
        {
            if (char.IsWhiteSpace(c)) continue;
            n++;
            if ((c >= '\uE000' && c <= '\uF8FF') || c == '\uFFFD' || char.IsControl(c)) bad++;
        }
        // The integer form of bad/n < 0.3. With n=10 and bad=3, 30 < 30 is false, so the text is
        // unreadable. Text with no non-space characters counts as readable.
        return n == 0 || bad * 10 < n * 3;
    }

    /// <summary>the visual line at a point.</summary>
    public static TextLine VisualLine(ZDocument doc, int page, double x, double y)
        => new TextLines(doc.Text(page)).VisualLine(x, y);

    /// <summary>Replaces the text of the line at <paramref name="lineRect"/>. Several ways
    /// of matching the line's runs are tried in turn; a candidate is kept only when a
    /// read-back of the rewritten page no longer shows the old text there and removed about
    /// as many characters as the old text holds. An empty new text only removes.</summary>
    public static byte[] EditLine(ZDocument doc, int page, PageRect lineRect, string oldText,
                                  string newText, FontChoice fallback, uint color = 0xFF000000)
    {
        // Checked before anything is loaded: when the old text cannot be matched against read-back
        // text, neither check below can confirm the removal.
        if (!IsReadable(oldText))
            throw new EditException(EditErrorKind.Unreadable, "The line's font does not say which letters it shows.");

        PageContent pc;
        try { pc = PageContent.Load(doc.File, page); }
        catch (Exception e) when (e is not EditException) { throw new EditException(EditErrorKind.Unreadable, e.Message); }

        var h = Math.Max(lineRect.Height, 2);
        var text = doc.Text(page);
        var lines = new TextLines(text);
        var target = lines.Cell(lineRect.MidX, lineRect.MidY)?.Rect;
        var cellCache = new Dictionary<(int, int), PageRect?>();
        var cols = (lineRect.L - 0.5, lineRect.R + 0.5);
        // The band reaches 0.15 line heights below the line's bottom and 0.6 above it, and the run
        // must start before the right edge. For a 10-unit line at B=100 that covers y 98.5 to 106.
        bool Mine(double x, double y) => y >= lineRect.B - 0.15 * h && y <= lineRect.B + 0.6 * h && x <= lineRect.R - 0.5;
        bool MineFrom(TextOp op) => Mine(op.X, op.Y) && op.X >= lineRect.L - h;
        bool MineOp(TextOp op) => Mine(op.X, op.Y);
        // a run belongs to the line when the cell under its first glyph is the target
        // cell, or a cell lying on the line's baseline within its extent
        bool SameText(TextOp op)
        {
            if (target is not { } t || op.Y < lineRect.B - h || op.Y > lineRect.T + h) return false;
            var size = Math.Max(op.FontSize, 1);
            // The probe sits about a third of an em right of and above the run's origin, so it
            // lands inside the first glyph rather than on its baseline corner.
            double cx = op.X + 0.3 * size, cy = op.Y + 0.35 * size;
            // The cache key rounds the probe point to a quarter unit, so runs starting within
            // about 0.25 of each other share one Cell lookup.
            var key = ((int)Math.Round(cx * 4), (int)Math.Round(cy * 4));
            if (!cellCache.TryGetValue(key, out var cell))
                cellCache[key] = cell = lines.Cell(cx, cy)?.Rect;
            if (cell is not { } l) return false;
            // Another cell counts as the target when its bottom and height agree within 1.5 and it
            // lies inside the line's horizontal extent, within 1.5.
            return SameRect(l, t) || Math.Abs(l.B - lineRect.B) < 1.5 && Math.Abs(l.Height - lineRect.Height) < 1.5 && l.L >= lineRect.L - 1.5 && l.R <= lineRect.R + 1.5;
        }
        // Tried from strictest to loosest: the cell match, the band match that also needs the run
        // to start near the left edge, the band match alone, and finally the band match with runs
        // trimmed to the line's columns. The first candidate that passes both checks wins.
        var attempts = new (Func<TextOp, bool> Match, bool Trim)[]
        {
            (SameText, false),
            (MineFrom, false),
            (MineOp, false),
            (MineOp, true),
        };
        string expect = new(oldText.Where(c => !char.IsWhiteSpace(c)).ToArray());
        // The ink count before the edit is the baseline for counting how many characters each
        // candidate removed.
        int before = TextLines.InkCount(text);
        var kind = EditErrorKind.NoTextFound;
        Stripped? found = null;
        foreach (var (match, trim) in attempts)
        {
            var candidate = pc.Strip(match, trim ? cols : null);
            // A candidate that matched no run cannot have changed the page, so it is skipped
            // without reading it back.
            if (candidate.Ops.Count == 0) { kind = EditErrorKind.NoTextFound; continue; }
            int removed;
            string across;
            try
            {
                using var d2 = new ZDocument(candidate.Bytes);
                var t2 = d2.Text(page);
                across = TextLines.TextIn(t2, lineRect);
                removed = before - TextLines.InkCount(t2);
            }
            catch
            {
                kind = EditErrorKind.Unreadable;
                continue;
            }
            if (expect.Length > 0)
            {
                // Fails when the old text still reads back inside the rect, when the rect still
                // holds at least as many characters as were expected, or when fewer than the
                // expected count minus two characters left the page; a two-character slack absorbs
                // ligatures and extraction noise.
                if (across.Contains(expect) || across.Length >= expect.Length || removed < expect.Length - 2)
                { kind = EditErrorKind.TextStillPresent; continue; }
            }
            // Runs even for an empty expected text, so a blank old line may remove at most two
            // characters. For example, "Total 12" expects 7 characters, so between 5 and 9 removed
            // characters pass.
            if (removed > expect.Length + 2)
            { kind = EditErrorKind.WouldRemoveOtherText; continue; }
            found = candidate;
            break;
        }
        // When every attempt fails, the error reported is the one from the last attempt that got
        // far enough to set it.
        var stripped = found ?? throw new EditException(kind, null);
        if (string.IsNullOrEmpty(newText)) return stripped.Bytes;

        // The new text starts at the leftmost removed run and on the first removed run's baseline,
        // taken after any trim.
        var x0 = stripped.Ops.MinBy(o => o.X)!.X;
        var baseline = stripped.Ops[0].Y;
        // Symbol fonts are skipped so the replacement is not matched to a dingbat face. When no
        // usable sample exists, the caller's fallback font is used.
        var sample = stripped.Ops.FirstOrDefault(o =>
            o.FontResource != null && pc.Fonts.TryGetValue(o.FontKey, out var bf) && !IsSymbolFont(bf));
        var font = fallback;
        if (sample != null && pc.Fonts.TryGetValue(sample.FontKey, out var baseFont)
            && FontMatcher.Match(baseFont, sample.FontSize) is { } matched)
            font = matched;
        var media = doc.File.PageBox(pc.PageNum, "MediaBox");
        var drawn = Typeset(newText, font, color, x0, baseline, media);
        byte[] result;
        try
        {
            result = pc.Rewrite(stripped.Content, stripped.Forms, (stripped.Insertion, drawn));
            using var check = new ZDocument(result);
            // A rewrite that changes the page count is rejected as unreadable.
            if (check.PageCount != doc.PageCount) throw new EditException(EditErrorKind.Unreadable, null);
        }
        catch (EditException) { throw; }
        catch (Exception e) { throw new EditException(EditErrorKind.Unreadable, e.Message); }
        return result;
    }

    /// <summary>the result of removing a line's paints: the ops removed, the rewritten
    /// file, the rewritten page content and forms, and where replacement text goes.</summary>
    internal sealed record Stripped(List<TextOp> Ops, byte[] Bytes, byte[]? Content,
        Dictionary<string, byte[]> Forms, Insertion? Insertion);

    /// <summary>whether a base font name belongs to a symbol font.</summary>
    public static bool IsSymbolFont(string baseFont)
    {
        var n = baseFont.ToLowerInvariant();
        return n.Contains("wingdings") || n.Contains("webdings") || n.Contains("dingbat")
            || n.Contains("symbol") || n.Contains("marlett") || n.Contains("mtextra");
    }

    /// <summary>Typesets text as a small PDF with a system font, ready to be grafted into
    /// a page.</summary>
    public static byte[] Typeset(string text, FontChoice font, uint color, double x,
                                 double baseline, double[] media)
    {
        // The scratch page is at least the MediaBox size and large enough to hold the origin
        // point, so the text is not clipped.
        var width = Math.Max(1, Math.Max(media[2], x + 1));
        var height = Math.Max(1, Math.Max(media[3], baseline + 1));
        var style = (font.Bold, font.Italic) switch
        {
            (true, true) => XFontStyleEx.BoldItalic, (true, false) => XFontStyleEx.Bold,
            (false, true) => XFontStyleEx.Italic, _ => XFontStyleEx.Regular
        };
        return PdfSharpBridge.Draw(width, height, g =>
        {
            XFont cf;
            var opt = new XPdfFontOptions(PdfFontEncoding.Automatic);
            try { cf = new XFont(font.Family, font.Size, style, opt); }
            catch { cf = new XFont("Arial", font.Size, style, opt); }
            // Alpha is forced to opaque. The y value is flipped because the drawing surface
            // measures from the top while the baseline is measured in PDF space, from the bottom.
            g.DrawString(text, cf, new XSolidBrush(PdfSharpBridge.Color(color | 0xFF000000)),
                x, height - baseline, XStringFormats.BaseLineLeft);
        });
    }

    internal sealed record Insertion(string? Form, int Offset, Affine Ctm, Affine Tlm);

    /// <summary>A content stream ready to be edited: every text paint it makes,
    /// including those of the Form XObjects it draws, and the fonts and widths its
    /// resources name.</summary>
    internal sealed class PageContent
    {
        public PdfFile File;
        public int PageNum;
        public byte[] PageBytes = [];
        public PdfDict Resources = new();
        public Dictionary<string, FormInfo> Forms = new();
        public List<TextOp> All = [];
        public Dictionary<string, string> Fonts = new();      // name -> /BaseFont
        public Dictionary<string, FontMetrics> Widths = new();

        public static PageContent Load(PdfFile file, int page)
        {
            if (page < 0 || page >= file.Pages.Count) throw new EditException(EditErrorKind.Unreadable, "no such page");
            var pc = new PageContent { File = file, PageNum = file.Pages[page] };
            pc.PageBytes = file.PageContent(pc.PageNum);
            pc.Resources = file.PageResources(pc.PageNum);
            pc.Fonts = TextRuns.BaseFonts(file, pc.Resources);
            pc.Widths = TextRuns.FontWidths(file, pc.Resources);
            var top = ContentWalker.Walk(pc.PageBytes, null, op =>
                pc.Widths.TryGetValue(op.FontResource ?? "", out var w) && op.TfSize != 0
                    ? TextRuns.Advance(op, pc.PageBytes, w) : null);
            pc.All.AddRange(top.Ops);

            foreach (var x in top.XObjects)
            {
                if (!pc.Forms.TryGetValue(x.Name, out var form))
                {
                    form = ContentEditor.Form(file, pc.Resources, x.Name); if (form is null) continue;
                    pc.Forms[x.Name] = form;
                    var res = form.Resources ?? pc.Resources;
                    // A form's font and width keys are prefixed with the form's name, so they
                    // cannot collide with page resources of the same name.
                    foreach (var (n, b) in TextRuns.BaseFonts(file, res)) pc.Fonts[x.Name + "/" + n] = b;
                    foreach (var (n, w) in TextRuns.FontWidths(file, res)) pc.Widths[x.Name + "/" + n] = w;
                }
                // Widths are looked up again for each placement because a form that is drawn more
                // than once is only registered on its first use.
                var w2 = TextRuns.FontWidths(file, form.Resources ?? pc.Resources);
                // The form's own Matrix is applied before the CTM of the placement, so run
                // positions come out in page space.
                foreach (var o in ContentWalker.Walk(form.Content, form.Matrix.Then(x.Ctm),
                    op => w2.TryGetValue(op.FontResource ?? "", out var w) && op.TfSize != 0
                        ? TextRuns.Advance(op, form.Content, w) : null).Ops)
                {
                    o.Form = x.Name;
                    pc.All.Add(o);
                }
            }
            return pc;
        }

        /// <summary>The bytes a run's offsets are measured in.</summary>
        public byte[] BytesOf(string? form) => form == null ? PageBytes : Forms[form].Content;

        /// <summary>Removes the paints that match, from the page content and from every
        /// form that holds some, and returns the rewritten file. With a trim range, runs
        /// are cut down to the glyphs inside it. The insertion point is just after the
        /// first removed run.</summary>
        public Stripped Strip(Func<TextOp, bool> match, (double, double)? trim)
        {
            var ops = All.Where(match).ToList();
            if (trim is (double lo, double hi))
            {
                bool In(double x) => x >= lo && x <= hi;
                ops = ops.Select(op =>
                    op.IsQuote || !Widths.TryGetValue(op.FontKey, out var w) || op.TfSize == 0
                        ? (In(op.X) ? op : null)
                        : TextRuns.Split(op, BytesOf(op.Form), w,
                            (tx, ty) => !In(op.Trm.Apply(tx, ty).Item1), false))
                      .Where(o => o != null).Select(o => o!).ToList();
            }
            if (ops.Count == 0) return new(ops, File.B, null, new(), null);
            // The insertion run is the earliest run in the content that holds the first removed
            // run. Its End is later corrected for byte-length changes made before it.
            var first = ops.Where(o => o.Form == ops[0].Form).MinBy(o => o.OperandStart)!;
            var offset = first.End;
            var content = ops.Where(o => o.Form == null).ToList() is { Count: > 0 } cs ? Splice(PageBytes, cs) : null;
            var forms = new Dictionary<string, byte[]>();
            foreach (var (name, f) in Forms)
            {
                var list = ops.Where(o => o.Form == name).ToList();
                if (list.Count > 0) forms[name] = Splice(f.Content, list);
            }

            byte[] Splice(byte[] bytes, IEnumerable<TextOp> list)
            {
                var cuts = new List<(int a, int b, byte[] bytes)>();
                var seen = new HashSet<int>();
                foreach (var op in list.OrderBy(o => o.OperandStart))
                {
                    // Several ops can share one operand, for example the pieces produced by a
                    // split, so each operand is spliced only once.
                    if (!seen.Add(op.OperandStart)) continue;
                    // An op with no replacement becomes an empty string or array, which keeps the
                    // operator's syntax valid.
                    var replacement = op.Replacement ?? PdfEncoding.Latin1(op.IsArray ? "[]" : "()");
                    var cut = op.ReplacesOperator ? op.End : op.OperandEnd;
                    cuts.Add((op.OperandStart, cut, replacement));
                    // Cuts at or before the insertion point shift its byte offset by the change in
                    // length.
                    if (op.Form == first.Form && cut <= first.End)
                        offset += replacement.Length - (cut - op.OperandStart);
                }
                return ContentWalker.Splice(bytes, cuts);
            }

            var insertion = new Insertion(first.Form, offset, first.Ctm, first.Tlm);
            byte[] rewritten;
            try
            {
                // The file is rewritten without an insertion so that the read-back can verify the
                // removal on its own.
                rewritten = Rewrite(content, forms, null);
            }
            catch (Exception e) when (e is not EditException) { throw new EditException(EditErrorKind.Unreadable, e.Message); }
            return new(ops, rewritten, content, forms, insertion);
        }

        /// <summary>Writes the rewritten page content and forms as an update of the file.
        /// Replacement text is inserted at its insertion point, closing the text object,
        /// drawing inside q/Q with the run's CTM undone, and reopening it with the run's
        /// text matrix.</summary>
        public byte[] Rewrite(byte[]? content, Dictionary<string, byte[]> forms, (Insertion, byte[] drawn)? insert)
        {
            var u = new PdfUpdate(File);
            PdfDict? pageRes = null;
            var formRes = new Dictionary<string, PdfDict>();
            // The forms are copied so that splicing in the snippet leaves the caller's Stripped
            // record untouched.
            forms = new Dictionary<string, byte[]>(forms);
            if (insert is (Insertion at, byte[] drawn))
            {
                PdfDict res;
                byte[] want;
                if (at.Form != null && Forms.TryGetValue(at.Form, out var f) && f.Resources != null)
                {
                    // A form with its own resources gets a copy, so the grafted resources do not
                    // leak into other users of the original dictionary.
                    res = u.DeepCopyDirect(f.Resources);
                    want = Graft.Inline(u, drawn, res);
                    formRes[at.Form] = res;
                }
                else
                {
                    res = PageResources();
                    want = Graft.Inline(u, drawn, res!);
                }
                var snippet = new List<byte>();
                // undo the run's CTM so the snippet draws in page space, and reset the
                // text state the host content set
                snippet.AddRange(PdfEncoding.Latin1("\nET q " + at.Ctm.Inverse().ToPdf("0.######") + " cm 0 Tc 0 Tw 100 Tz 0 Ts 0 Tr\n"));
                snippet.AddRange(want);
                // Restoring the run's text matrix lets any operators that follow keep positioning
                // as they did before.
                snippet.AddRange(PdfEncoding.Latin1("\nQ BT " + at.Tlm.ToPdf("0.######") + " Tm\n"));
                if (at.Form != null)
                {
                    if (!forms.TryGetValue(at.Form, out var b)) throw new EditException(EditErrorKind.Unreadable, "form not rewritten");
                    forms[at.Form] = Splice(b);
                }
                else { if (content == null) throw new EditException(EditErrorKind.Unreadable, "page content not rewritten"); content = Splice(content); }

                byte[] Splice(byte[] into)
                {
                    // The offset is measured in the bytes produced by Strip, so a content stream
                    // that does not match those bytes is rejected here.
                    if (at.Offset < 0 || at.Offset > into.Length) throw new EditException(EditErrorKind.Unreadable, "bad insertion point");
                    var o = new byte[into.Length + snippet.Count];
                    Buffer.BlockCopy(into, 0, o, 0, at.Offset);
                    snippet.CopyTo(o, at.Offset);
                    Buffer.BlockCopy(into, at.Offset, o, at.Offset + snippet.Count, into.Length - at.Offset);
                    return o;
                }
            }

            if (content != null) u.SetPageContent(PageNum, content, true);
            if (forms.Count > 0)
            {
                var res = PageResources();
                var xobjs = u.Dict(res["XObject"]);
                if (xobjs == null) throw new EditException(EditErrorKind.Unreadable, "no XObject resources");
                // An XObject dictionary reached by indirect reference is cloned and set inline, so
                // the update does not alter a shared object.
                if (res["XObject"] is not PdfDict) { xobjs = xobjs.Clone(); res["XObject"] = xobjs; }
                foreach (var (name, bytes) in forms)
                {
                    var x = File.Stream(xobjs[name]) ?? throw new EditException(EditErrorKind.Unreadable, "form missing");
                    var dict = x.Dict.Clone();
                    if (formRes.TryGetValue(name, out var fr)) dict["Resources"] = fr;
                    xobjs[name] = u.Add(PdfStream.Compressed(bytes, dict));
                }
            }
            return u.ToBytes();

            // Page resources are fetched at most once, so the insertion and the form writes edit
            // the same dictionary.
            PdfDict PageResources() => pageRes ?? (pageRes = u.EditableResources(PageNum));
        }
    }

    /// <summary>A form XObject's stream, decoded content, matrix and resources.</summary>
    internal sealed record FormInfo(PdfStream Stream, byte[] Content, Affine Matrix, PdfDict? Resources);

    internal static FormInfo? Form(PdfFile file, PdfDict res, string name)
    {
        if (file.Dict(res["XObject"]) is not { } xobjs || file.Stream(xobjs[name]) is not { } s) return null;
        if (file.Resolve(s.Dict["Subtype"])?.Name != "Form") return null;
        byte[] data;
        try { data = file.Decode(s); } catch { return null; }
        var matrix = Affine.Identity;
        if (file.Array(s.Dict["Matrix"]) is { Count: 6 } m)
        {
            // Non-numeric entries in the Matrix read as 0.
            var v = m.Items.Select(i => file.Num(i) ?? 0).ToArray();
            matrix = new Affine(v[0], v[1], v[2], v[3], v[4], v[5]);
        }
        return new(s, data, matrix, file.Dict(s.Dict["Resources"]));
    }

    /// <summary>
    /// All four measures must agree within 1.5 units.
    /// </summary>
    internal static bool SameRect(PageRect a, PageRect b) =>
        Math.Abs(a.L - b.L) < 1.5 && Math.Abs(a.B - b.B) < 1.5 &&
        Math.Abs(a.Width - b.Width) < 1.5 && Math.Abs(a.Height - b.Height) < 1.5;
}
