using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace ZalleTor.Convert;

/// <summary>The typesetting path: RichParagraph → PDF.
/// Builds the pages and draws text and pictures with PdfSharp alone.</summary>
public static class Typesetter
{
    /// <summary>
    /// Renders the paragraphs into one PDF and returns its bytes. A null options argument falls
    /// back to the TypesetOptions defaults, and an empty list still yields one blank page.
    /// </summary>
    public static byte[] Render(IReadOnlyList<RichParagraph> paras, TypesetOptions? options = null)
    {
        PdfSharpBridge.EnsureFonts();
        var o = options ?? new TypesetOptions();
        using var doc = new PdfDocument();
        doc.Options.CompressContentStreams = true;
        doc.Info.Creator = "Branetec";

        var c = new Ctx { Doc = doc, O = o };
        c.NewPage();
        bool first = true;
        foreach (var p in paras)
        {
            // The first paragraph lands on the fresh page opened just before the loop, so its page
            // break is ignored rather than leaving a blank first page.
            if (p.PageBreakBefore && !first) c.NewPage();
            first = false;
            if (p.Image is not null) { DrawImage(c, p); continue; }
            DrawParagraph(c, p);
        }
        // NewPage disposes the previous page's graphics, so only the last one is still open here.
        c.G?.Dispose();
        return PdfSharpBridge.Save(doc);
    }

    sealed class Ctx
    {
        public required PdfDocument Doc;
        public required TypesetOptions O;
        public PdfPage? Page;
        public XGraphics? G;
        /// <summary>
        /// Y only grows on a page and is reset to the top margin by NewPage.
        /// </summary>
        public double Y;                 // not the baseline but "the top of the next line"
        public double Bottom => O.PageHeight - O.Margin;
        public double Width => O.PageWidth - O.Margin * 2;

        public void NewPage()
        {
            G?.Dispose();
            Page = Doc.AddPage();
            Page.Width = XUnit.FromPoint(O.PageWidth);
            Page.Height = XUnit.FromPoint(O.PageHeight);
            G = XGraphics.FromPdfPage(Page);
            Y = O.Margin;
        }

        // XFont(family,size,style) is costly to create, so it is cached.
        public readonly Dictionary<(string, double, XFontStyleEx), XFont> Fonts = new();
    }

    static readonly string[] CjkFonts =
        { "Yu Gothic", "Microsoft YaHei", "Malgun Gothic", "MS Gothic", "SimSun", "Microsoft JhengHei" };

    static double HeadingScale(int level) => level switch
    {
        1 => 2.0, 2 => 1.6, 3 => 1.3, 4 => 1.15, _ => 1.0,
    };

    static bool IsCjk(char ch) => ch is >= '\u3000' and <= '\u9fff' or >= '가' and <= '\ud7af'
        or >= '豈' and <= '\ufaff' or >= '\uff00' and <= '\uffef';

    // A piece with CJK characters falls back to a CJK font, so that no □ boxes show.
    static XFont Font(Ctx c, string? family, double size, bool bold, bool italic, bool mono, string sample)
    {
        var reg = WindowsFonts.Instance;
        var name = mono ? c.O.MonoFont : family ?? c.O.Font;
        // If the requested font is missing, monospace text falls back to Consolas and then Courier
        // New, and other text falls back to the default font. Arial is the last resort.
        if (!reg.Has(name)) name = mono ? reg.Has("Consolas") ? "Consolas" : "Courier New" : c.O.Font;
        if (!reg.Has(name)) name = "Arial";
        // Any CJK character in the sample switches to the first installed CJK font. The choice
        // depends on the text itself, so the same run can use different fonts from one piece to
        // the next.
        if (sample.Any(IsCjk)) name = CjkFonts.FirstOrDefault(reg.Has) ?? name;
        var st = (bold ? XFontStyleEx.Bold : 0) | (italic ? XFontStyleEx.Italic : 0);
        // The size is clamped to 2–400 pt and rounded to two decimals, which keeps the cache keys
        // few. For example, 11.004 becomes 11.0.
        size = Math.Round(Math.Clamp(size, 2, 400), 2);
        if (!c.Fonts.TryGetValue((name, size, st), out var f))
            c.Fonts[(name, size, st)] = f = new XFont(name, size, st);
        return f;
    }

    // Line breaking by character + mixed fonts.
#pragma warning disable CA1864
    record struct Piece(string Text, XFont Font, double Width, bool Space, bool Underline, bool Break);

    static double Measure(Ctx c, string s, XFont f)
    {
        if (s.Length == 0) return 0;
        var w = c.G!.MeasureString(s, f).Width;
        // Only when a string of spaces measures 0 is a width proportional to the font size used instead.
        if (w <= 0 && s.Trim().Length == 0) w = s.Length * f.Size * 0.28;
        return w;
    }
    static IEnumerable<Piece> SplitWide(Ctx c, Piece pc, double firstAvail, double lineWidth)
    {
        // If the space left on the current line is no wider than one em, the first chunk starts on
        // a full line instead.
        double avail = firstAvail > pc.Font.Size ? firstAvail : lineWidth;
        for (int i = 0; i < pc.Text.Length;)
        {
            // Every chunk holds at least one character, so the loop always advances even when a
            // single glyph is wider than the line.
            int j = i + 1;
            while (j < pc.Text.Length && Measure(c, pc.Text[i..(j + 1)], pc.Font) <= avail) j++;
            var t = pc.Text[i..j];
            yield return pc with { Text = t, Width = Measure(c, t, pc.Font) };
            i = j; avail = lineWidth;
        }
    }
#pragma warning restore CA1864

    // Splits one paragraph into pieces, lays them out line by line and draws them.
    static void DrawParagraph(Ctx c, RichParagraph p)
    {
        var o = c.O;
        double baseSize = o.FontSize * HeadingScale(p.HeadingLevel);
        bool bold = p.HeadingLevel > 0;
        // Each indent level adds 18 pt, and a list marker adds another 18 pt. For example, Indent
        // 2 with a marker gives 54 pt.
        double indent = p.Indent * 18 + (p.ListMarker is null ? 0 : 18);
        // The line box is never narrower than 36 pt, even with a deep indent.
        double maxW = Math.Max(36, c.Width - indent);

        // Break into text pieces
        var pieces = new List<Piece>();
        foreach (var r in p.Runs)
        {
            double fs = r.Size ?? baseSize;
            // In a heading, an explicit run size may enlarge the text but never shrink it below
            // the heading size.
            if (p.HeadingLevel > 0 && r.Size is not null) fs = Math.Max(fs, baseSize);
            var text = r.Text.Replace("\r\n", "\n").Replace('\r', '\n');
            for (int i = 0; i < text.Length;)
            {
                char ch = text[i];
                if (ch == '\n')
                {
                    pieces.Add(new Piece("", Font(c, r.Font, fs, r.Bold || bold, r.Italic, p.Monospace, ""), 0, false, false, true));
                    i++;
                    continue;
                }
                if (ch == ' ' || ch == '\t' || ch == '\u00A0')   // a run of spaces
                {
                    int st = i;
                    while (i < text.Length && (text[i] == ' ' || text[i] == '\t' || text[i] == '\u00A0')) i++;
                    var t = text[st..i].Replace("\t", "    ").Replace('\u00A0', ' ');
                    var f = Font(c, r.Font, fs, r.Bold || bold, r.Italic, p.Monospace, "");
                    pieces.Add(new Piece(t, f, Measure(c, t, f), true, r.Underline, false));
                    continue;
                }
                // Word = for CJK, each character (a line-break opportunity);
                // Latin text is grouped up to the next space. A word wider than the box is split when lines are broken.
                int ws = i;
                while (i < text.Length && text[i] != ' ' && text[i] != '\t' && text[i] != '\n' && text[i] != '\u00A0')
                {
                    // A CJK character ends a Latin word that came before it, and the check after
                    // i++ ends a token right after one CJK character. As a result, each CJK
                    // character is its own piece and its own break opportunity.
                    if (IsCjk(text[i]) && i > ws) break;       // CJK breaks at every character
                    i++;
                    if (i > ws && IsCjk(text[i - 1])) break;
                }
                var tok = text[ws..i];
                var font = Font(c, r.Font, fs, r.Bold || bold, r.Italic, p.Monospace, tok);
                pieces.Add(new Piece(tok, font, Measure(c, tok, font), false, r.Underline, false));
            }
        }
        double hGap = p.HeadingLevel > 0 ? baseSize * 0.5 : 0;
        // Heading space is added only when not already at the top of a page.
        if (c.Y > o.Margin + 0.5) c.Y += hGap;

        if (pieces.Count == 0)
        {
            // An empty paragraph also takes one line's height and the paragraph spacing.
            double lh0 = baseSize * o.LineSpacing;
            if (c.Y + lh0 > c.Bottom) c.NewPage();
            c.Y += lh0 + baseSize * o.ParagraphSpacing;
            return;
        }

        // Line breaking
        var lines = new List<List<Piece>>();
        var cur = new List<Piece>();
        double curW = 0;
        foreach (var pc in pieces)
        {
            if (pc.Break) { lines.Add(cur); cur = new(); curW = 0; continue; }
            // Spaces at the start of a line are dropped (the indent applies only to a paragraph's first line — no double indent)
            if (pc.Space && (cur.Count == 0 && lines.Count > 0) && !p.Monospace) continue;
            if (!pc.Space && curW + pc.Width > maxW && cur.Count > 0)
            {
                while (cur.Count > 0 && cur[^1].Space) cur.RemoveAt(cur.Count - 1);
                lines.Add(cur); cur = new(); curW = 0;
            }
            if (!pc.Space && pc.Width > maxW)     // a word wider than the box: split the word
                foreach (var sub in SplitWide(c, pc, maxW - curW, maxW))
                {
                    if (curW + sub.Width > maxW && cur.Count > 0) { lines.Add(cur); cur = new(); curW = 0; }
                    cur.Add(sub); curW += sub.Width;
                }
            else { cur.Add(pc); curW += pc.Width; }
        }
        lines.Add(cur);

        // Drawing: each piece is drawn, moving x on by its measured width.
        bool first = true;
        foreach (var line in lines)
        {
            // An empty line from a bare newline still takes the base size as its height.
            double lh = line.Count == 0 ? baseSize : line.Max(x => x.Font.Size);
            double lineH = lh * o.LineSpacing;
            // A line taller than the whole page is drawn anyway when Y is already at the top,
            // which avoids an endless run of new pages.
            if (c.Y + lineH > c.Bottom && c.Y > o.Margin + 0.5) c.NewPage();
            // The baseline sits at 95% of the tallest font size below the line top.
            double baseline = c.Y + lh * 0.95;
            double x = o.Margin + indent;
            double lw = line.Sum(z => z.Width);
            if (p.Align == RichAlign.Center) x += Math.Max(0, (maxW - lw) / 2);
            else if (p.Align == RichAlign.Right) x += Math.Max(0, maxW - lw);
            // The list marker is drawn to the left of the first line's indent.
            if (first && p.ListMarker is not null)
            {
                var f = Font(c, null, baseSize, false, false, false, p.ListMarker);
                double mw = Measure(c, p.ListMarker, f);
                // The marker ends at least 6 pt left of the text. At least 14 pt is reserved for
                // it, so narrow markers line up.
                c.G!.DrawString(p.ListMarker, f, XBrushes.Black, o.Margin + indent - Math.Max(mw + 6, 14), baseline, XStringFormats.Default);
            }
            foreach (var pc in line)
            {
                if (!pc.Space)
                    c.G!.DrawString(pc.Text, pc.Font, XBrushes.Black, x, baseline, XStringFormats.Default);
                if (pc.Underline)
                    c.G!.DrawLine(new XPen(XColors.Black, Math.Max(0.5, pc.Font.Size / 18)),
                        x, baseline + pc.Font.Size * 0.12, x + pc.Width, baseline + pc.Font.Size * 0.12);
                x += pc.Width;
            }
            c.Y += lineH;
            first = false;
        }
        c.Y += baseSize * o.ParagraphSpacing;
    }

    static void DrawImage(Ctx c, RichParagraph p)
    {
        XImage img;
        try { img = LoadImage(p.Image!); }
        catch { return; }              // a picture that can't be read is skipped
        using (img)
        {
            double w = p.ImageWidth > 0 ? p.ImageWidth : img.PixelWidth * 72.0 / 96;  // px → pt (assuming 96 dpi)
            double h = p.ImageHeight > 0 ? p.ImageHeight : img.PixelHeight * 72.0 / 96;
            // Images are never enlarged. They shrink to fit the text width and the page's content
            // height.
            double scale = Math.Min(1, c.Width / Math.Max(1, w));
            // Bottom − Margin equals the page height minus two margins, which is the full content
            // height.
            scale = Math.Min(scale, (c.Bottom - c.O.Margin) / Math.Max(1, h));
            w *= scale; h *= scale;
            if (c.Y + h > c.Bottom) c.NewPage();
            double x = c.O.Margin + (p.Align == RichAlign.Center ? (c.Width - w) / 2
                : p.Align == RichAlign.Right ? c.Width - w : 0);
            c.G!.DrawImage(img, x, c.Y, w, h);
            c.Y += h + c.O.FontSize * c.O.ParagraphSpacing;
        }
    }

    /// <summary>A JPEG with 1 or 3 components and no EXIF rotation is embedded as it is.
    /// Anything else has its first frame decoded and re-encoded as PNG,
    /// and where that fails, it goes as a JPEG with its alpha composited on white.</summary>
    static XImage LoadImage(byte[] data)
    {
        var ji = Raster.JpegInfo(data);
        // Only 1- or 3-component JPEGs with orientation 1 pass through undecoded. Other JPEGs are
        // decoded so that rotation and color conversion are applied.
        if (ji is { Components: 1 or 3 } && Raster.JpegOrientation(data) == 1)
            return XImage.FromStream(new MemoryStream(data));
        // The decoded first frame goes as PNG, which keeps alpha too.
        var first = Raster.Decode(data, 1)[0];
        try { return XImage.FromStream(new MemoryStream(Raster.Encode(first, ImageFormat.Png, 0.9))); }
        catch
        {
            // Alpha is composited on white and the picture goes as an opaque JPEG.
            var flat = (byte[])first.Bgra.Clone();
            for (int i = 0; i < flat.Length; i += 4)
            {
                int a = flat[i + 3];
                // Each color byte is blended over white in integer math. For example, the value 0
                // at alpha 128 becomes (0 + 255·127)/255 = 127.
                for (int k = 0; k < 3; k++) flat[i + k] = (byte)((flat[i + k] * a + 255 * (255 - a)) / 255);
                flat[i + 3] = 255;
            }
            return XImage.FromStream(new MemoryStream(Raster.Encode(first with { Bgra = flat }, ImageFormat.Jpeg, 0.92)));
        }
    }
}
