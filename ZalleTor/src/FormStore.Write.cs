/*
 * Builds appearance streams for form widgets. Regenerate reads a widget's kind, size, rotation,
 * style and default appearance, draws with a ContentBuilder, and wraps the bytes as a Form XObject
 * set as the normal appearance. Text is placed by Layout and Wrap through a measuring function.
 * Text that fits WinAnsi is written with a standard Type1 font; any other text is drawn through
 * PdfSharp into a nested form. Button appearances carry an on state and an Off state.
 */
using System.Text;
using ZalleTor.Pdf;

namespace ZalleTor;

internal sealed partial class FormStore
{
    /// <summary>
    /// The color operator text is kept for content streams. The R, G and B fields hold the same
    /// color as 0–1 values for PdfSharp drawing.
    /// </summary>
    public readonly record struct DAInfo(string Font, double Size, string Color, double R, double G, double B);

    /// <summary>
    /// Collects operands until each operator. Tf sets font and size; g, rg and k set the color, and
    /// the last one wins. For example, "/Helv 10 Tf 1 0 0 rg" yields font Helv, size 10 and RGB
    /// (1,0,0).
    /// </summary>
    public static DAInfo ParseDA(string da)
    {
        var font = "Helv";
        var color = "0 g";
        double size = 0;
        double r = 0, g = 0, b = 0;
        var lexer = new Lexer(PdfEncoding.Latin1(da));
        var ops = new List<Token>();
        // N(1) is the last operand's number and N(2) the one before it. A missing or non-numeric
        // operand counts as 0.
        double N(int back) => ops.Count >= back ? ops[^back].Number ?? 0 : 0;
        while (lexer.NextOperandOrOperator() is { } t)
        {
            if (t.Kind != TokKind.Op)
            {
                ops.Add(t);
                continue;
            }

            switch (t.Text)
            {
                case "Tf":
                    if (ops.Count >= 2 && ops[^2].Kind == TokKind.Name) font = ops[^2].Text;
                    // A negative size becomes 0, which layout treats as auto size.
                    size = Math.Max(0, N(1));
                    break;
                case "g":
                    r = g = b = N(1);
                    color = Fm(r) + " g";
                    break;
                case "rg":
                    r = N(3);
                    g = N(2);
                    b = N(1);
                    color = $"{Fm(r)} {Fm(g)} {Fm(b)} rg";
                    break;
                case "k":
                    var kc = N(4);
                    var km = N(3);
                    var ky = N(2);
                    var kk = N(1);
                    // CMYK is turned into RGB with (1−c)(1−k) per channel. Cyan 0, magenta 1,
                    // yellow 1 and black 0 gives pure red.
                    r = (1 - kc) * (1 - kk);
                    g = (1 - km) * (1 - kk);
                    b = (1 - ky) * (1 - kk);
                    color = $"{Fm(kc)} {Fm(km)} {Fm(ky)} {Fm(kk)} k";
                    break;
            }

            // Operands are cleared after every operator, including ones ignored here, so stale
            // numbers never reach a later Tf.
            ops.Clear();
        }

        return new DAInfo(font.Length == 0 ? "Helv" : font, size, color, r, g, b);
    }

    public static string MakeDA(double size, string color = "0 g") => "/Helv " + Fm(size) + " Tf " + color;

    private static string Fm(double v) => ContentText.F(v);

    /// <summary>
    /// Looks up the DA font's BaseFont in the form's resources. Only the twelve standard Latin
    /// faces are accepted, because the result is measured with StandardFonts. Anything else becomes
    /// Helvetica.
    /// </summary>
    private string BaseFontFor(string daFont)
    {
        var dr = U.Dict(AcroForm?["DR"]);
        var fonts = U.Dict(dr?["Font"]);
        var name = U.Dict(fonts?[daFont])?.NameOf("BaseFont");
        if (name == null || !standardLatin.Contains(name)) return "Helvetica";
        return name;
    }

    public static PdfDict Type1(string baseFont) => new()
    {
        ["Type"] = new PdfName("Font"),
        ["Subtype"] = new PdfName("Type1"),
        ["BaseFont"] = new PdfName(baseFont),
        ["Encoding"] = new PdfName("WinAnsiEncoding")
    };

    /// <summary>
    /// One, three or four numbers become a gray, RGB or CMYK operator, uppercase for stroking.
    /// Empty arrays and other lengths give null, meaning no paint.
    /// </summary>
    private static string? ColorOp(PdfArray? a, bool stroke) => a is { Count: > 0 } ?
        a.Numbers() switch
        {
            [var g] => Fm(g) + " " + (stroke ? "G" : "g"),
            [var r, var g, var b] => $"{Fm(r)} {Fm(g)} {Fm(b)} {(stroke ? "RG" : "rg")}",
            [var c, var m, var y, var k] => $"{Fm(c)} {Fm(m)} {Fm(y)} {Fm(k)} {(stroke ? "K" : "k")}",
            _ => null
        } : null;

    private readonly record struct Look(string? Bg, string? Border, double Width, string Style, double[] Dash);

    /// <summary>
    /// Border width comes from BS W, else the third entry of Border, else 1. It is forced to 0 when
    /// there is no border color, so Frame draws nothing. The dash defaults to [3] and the style to
    /// solid.
    /// </summary>
    private Look LookOf(int widget)
    {
        var d = D(widget);
        var mk = U.Dict(d["MK"]);
        var bs = U.Dict(d["BS"]);
        double width;
        if (bs?.NumOf("W") is { } w) width = w;
        else if (U.Resolve(d["Border"]) is PdfArray ba && ba.Count >= 3) width = ba[2].Number ?? 1;
        else width = 1;
        var border = ColorOp(U.Resolve(mk?["BC"]) as PdfArray, true);
        var dash = (U.Resolve(bs?["D"]) as PdfArray)?.Numbers() ?? [3];
        return new Look(ColorOp(U.Resolve(mk?["BG"]) as PdfArray, false), border,
            border == null ? 0 : width, bs?.NameOf("S") ?? "S", dash);
    }

    private static void Background(ContentBuilder c, Look look, double w, double h)
    {
        if (look.Bg != null) c.Raw($"{look.Bg} 0 0 {Fm(w)} {Fm(h)} re f");
    }

    /// <summary>
    /// The stroke sits half a line width inside the box. With w=100 and width 2, the rectangle
    /// starts at (1,1) and is 98 wide. Underline draws only the bottom line, and the dash is reset
    /// after a dashed frame.
    /// </summary>
    private static void Frame(ContentBuilder c, Look look, double w, double h)
    {
        if (look.Border == null || look.Width <= 0) return;
        var lw = look.Width;
        c.Raw(look.Border + " " + Fm(lw) + " w");
        switch (look.Style)
        {
            case "U":
                c.Raw($"0 {Fm(lw / 2)} m {Fm(w)} {Fm(lw / 2)} l S");
                return;
            case "D":
                c.Raw("[" + string.Join(" ", look.Dash.Select(Fm)) + "] 0 d");
                break;
        }

        c.Raw($"{Fm(lw / 2)} {Fm(lw / 2)} {Fm(Math.Max(0, w - lw))} {Fm(Math.Max(0, h - lw))} re S");
        if (look.Style == "D") c.Raw("[] 0 d");
    }

    /// <summary>
    /// Normalizes MK R to 0, 90, 180 or 270, rounding down. For example −90 gives 270, and 100
    /// gives 90.
    /// </summary>
    private int RotationOf(int widget) => ((int)(U.Dict(D(widget)["MK"])?.NumOf("R") ?? 0) % 360 + 360) % 360 / 90 * 90;

    /// <summary>
    /// The BBox is the upright field box. The Matrix rotates it and translates it back to the
    /// origin so it fills the widget rectangle.
    /// </summary>
    private PdfRef FormXObject(double bw, double bh, int rot, byte[] content, PdfDict resources)
    {
        var d = new PdfDict
        {
            ["Type"] = new PdfName("XObject"),
            ["Subtype"] = new PdfName("Form"),
            ["BBox"] = new PdfArray(0, 0, bw, bh),
            ["Resources"] = resources
        };
        if (rot == 90) d["Matrix"] = new PdfArray(0, 1, -1, 0, bh, 0);
        else if (rot == 180) d["Matrix"] = new PdfArray(-1, 0, 0, -1, bw, bh);
        else if (rot == 270) d["Matrix"] = new PdfArray(0, -1, 1, 0, 0, bw);
        return U.Add(PdfStream.Plain(content, d));
    }

    /// <summary>
    /// For 90 or 270 degrees, form width and height swap so content is drawn upright. A 100×20
    /// rectangle with R=90 gets a 20×100 form.
    /// </summary>
    public void Regenerate(int widget, bool force = false)
    {
        var term = TerminalField(widget);
        if (Kind(term) is not { } kind) return;
        var (l, b, r, t) = Rect(widget);
        var bw = Math.Max(1, r - l);
        var bh = Math.Max(1, t - b);
        var rot = RotationOf(widget);
        var fw = rot % 180 == 0 ? bw : bh;
        var fh = rot % 180 == 0 ? bh : bw;
        var look = LookOf(widget);
        var da = ParseDA(DA(widget));
        switch (kind)
        {
            case FieldKind.Text or FieldKind.MultilineText:
            {
                var ff = Flags(term);
                var text = TextOf(Inherited(term, "V"));
                if ((ff & FfPassword) != 0) text = new string('*', text.Length);
                var q = (int)(Inherited(term, "Q")?.Number ?? 0);
                var max = (int)(Inherited(term, "MaxLen")?.Number ?? 0);
                // Comb cells apply only with a positive MaxLen, and never to multiline or password
                // fields.
                var comb = (ff & FfComb) != 0 && max > 0 &&
                           (ff & (FfMultiline | FfPassword)) == 0;
                SetNormal(widget, TextForm(fw, fh, rot, look, da, text, kind == FieldKind.MultilineText, q,
                    comb ? max : 0));
                break;
            }
            case FieldKind.Dropdown:
            {
                // A dropdown shows the display text of the first selected export value, or the raw
                // value when no option matches.
                var v = ChoiceValues(term).FirstOrDefault() ?? "";
                var shown = Options(term).FirstOrDefault(o => o.export == v).display ?? v;
                var q = (int)(Inherited(term, "Q")?.Number ?? 0);
                SetNormal(widget, TextForm(fw, fh, rot, look, da, shown, false, q, 0));
                break;
            }
            case FieldKind.ListBox:
                SetNormal(widget, ListForm(term, fw, fh, rot, look, da));
                break;
            case FieldKind.CheckBox or FieldKind.Radio:
                EnsureButtonAppearance(widget, OnState(widget) ?? "Yes", force);
                break;
            case FieldKind.Signature:
                // An existing signature appearance is only replaced when forced.
                if (force || !HasNormal(widget))
                    SetNormal(widget, SignatureForm(fw, fh, rot, look));
                break;
        }
    }

    public bool HasNormal(int widget) => U.Dict(D(widget)["AP"]) is { } ap && ap["N"] != null;

    /// <summary>
    /// Replaces the whole AP dictionary, so any down or rollover appearances are dropped.
    /// </summary>
    private void SetNormal(int widget, PdfRef form) => Update(widget, d => d["AP"] = new PdfDict { ["N"] = form });

    /// <summary>
    /// Rebuilds on and Off forms when AP is missing, N is not a dictionary, N holds only Off, or
    /// force is set. Afterwards AS is set to Off when it is missing or names neither state.
    /// </summary>
    public void EnsureButtonAppearance(int widget, string on, bool force)
    {
        var d = D(widget);
        if (U.Dict(d["AP"]) is not { } apDict || U.Resolve(apDict["N"]) is not PdfDict states ||
            !states.Keys.Any(k => k != "Off") || force)
        {
            var radio = Kind(TerminalField(widget)) == FieldKind.Radio;
            var (l, b, r, t) = Rect(widget);
            var bw = Math.Max(1, r - l);
            var bh = Math.Max(1, t - b);
            var rot = RotationOf(widget);
            var fw = rot % 180 == 0 ? bw : bh;
            var fh = rot % 180 == 0 ? bh : bw;
            var look = LookOf(widget);
            var onRef = FormXObject(fw, fh, rot, ButtonContent(fw, fh, look, radio, true), new PdfDict());
            var offRef = FormXObject(fw, fh, rot, ButtonContent(fw, fh, look, radio, false), new PdfDict());
            Update(widget, x => x["AP"] = new PdfDict { ["N"] = new PdfDict { [on] = onRef, ["Off"] = offRef } });
        }

        var as_ = D(widget).NameOf("AS");
        if (as_ == null || (as_ != "Off" && as_ != on))
            Update(widget, x => x["AS"] = new PdfName("Off"));
    }

    /// <summary>
    /// Radio: a circle inset by half the border, with a filled dot when on. The dot's diameter is
    /// 0.45 of the smaller side. Check box: background, frame, and a check stroke 12% of the
    /// smaller side wide, at least 1.
    /// </summary>
    private static byte[] ButtonContent(double w, double h, Look look, bool radio, bool on)
    {
        var c = new ContentBuilder();
        if (radio)
        {
            var cx = w / 2;
            var cy = h / 2;
            var rad = Math.Min(w, h) / 2;
            var inset = look.Border != null ? look.Width / 2 : 0;
            if (look.Bg != null)
            {
                c.Raw(look.Bg);
                c.Ellipse(cx - rad + inset, cy - rad + inset, 2 * (rad - inset), 2 * (rad - inset));
                c.Fill();
            }

            if (look.Border != null && look.Width > 0)
            {
                c.Raw(look.Border + " " + Fm(look.Width) + " w");
                c.Ellipse(cx - rad + inset, cy - rad + inset, 2 * (rad - inset), 2 * (rad - inset));
                c.Stroke();
            }

            if (on)
            {
                c.Raw("0 g");
                c.Ellipse(cx - rad * 0.45, cy - rad * 0.45, rad * 0.9, rad * 0.9);
                c.Fill();
            }

            return c.ToBytes();
        }

        Background(c, look, w, h);
        Frame(c, look, w, h);
        if (on)
        {
            c.Raw("0 G " + Fm(Math.Max(1, Math.Min(w, h) * 0.12)) + " w 1 J 1 j");
            c.MoveTo(w * 0.22, h * 0.52).LineTo(w * 0.42, h * 0.28).LineTo(w * 0.80, h * 0.76).Stroke();
        }

        return c.ToBytes();
    }

    private PdfRef SignatureForm(double w, double h, int rot, Look look)
    {
        var c = new ContentBuilder();
        Background(c, look, w, h);
        Frame(c, look, w, h);
        return FormXObject(w, h, rot, c.ToBytes(), new PdfDict());
    }

    public readonly record struct Run(double X, double Y, string S);

    /// <summary>
    /// Returns baseline runs in form space and the size used; a size of 0 or less means auto. Text
    /// is kept 2 plus the border width away from the edges. Carriage returns become newlines, and
    /// single-line text turns them into spaces.
    /// </summary>
    public static (List<Run> Lines, double Size) Layout(string text, double w, double h, double size, bool multi, int q,
        int comb, double border, Func<string, double, double> measure)
    {
        var inset = 2 + border;
        var avail = Math.Max(1, w - 2 * inset);
        var lines = new List<Run>();
        text = text.Replace("\r\n", "\n").Replace('\r', '\n');
        if (!multi) text = text.Replace('\n', ' ');

        if (comb > 0)
        {
            // Comb auto size is 70% of the inner height, clamped to 4–12. Each character is
            // centered in a cell w/comb wide: w=100 with comb 5 gives 20-wide cells. Characters
            // past comb are dropped.
            if (size <= 0) size = Math.Min(12, Math.Max(4, (h - 2 * border) * 0.7));
            var cellW = w / comb;
            // The text is centered vertically, then raised by 0.22 of the size to allow for
            // descenders.
            var baseY = (h - size) / 2 + 0.22 * size;
            var i = 0;
            foreach (var ch in text.Take(comb))
            {
                var s = ch.ToString();
                lines.Add(new Run(i * cellW + (cellW - measure(s, size)) / 2, baseY, s));
                i++;
            }

            return (lines, size);
        }

        if (!multi)
        {
            if (size <= 0)
            {
                // Single-line auto size fits the height, clamped to 4–12, then shrinks to fit the
                // width, never below 4. With h=20 and border 1 this gives 12; if the text then
                // measures 200 against 96 available, it drops to 5.76.
                size = Math.Min(12, Math.Max(4, (h - 2 * border - 2) / 1.15));
                var m = measure(text, size);
                if (m > avail && m > 0) size = Math.Max(4, size * avail / m);
            }

            var tw = measure(text, size);
            // Q 0 aligns left at the inset, 1 centers, and 2 aligns right at the inset.
            var x = q == 2 ? w - inset - tw : q == 1 ? (w - tw) / 2 : inset;
            if (text.Length > 0)
                lines.Add(new Run(x, (h - size) / 2 + 0.22 * size, text));
            return (lines, size);
        }

        // Auto multiline starts at 12 and steps down by 0.5 until lines × size × 1.15 fits the
        // inner height, or the size reaches 4.
        var auto = size <= 0;
        var trySize = auto ? 12 : size;
        IReadOnlyList<string> wrapped;
        while (true)
        {
            wrapped = Wrap(text, trySize, avail, measure);
            if (!auto || trySize <= 4 || wrapped.Count * trySize * 1.15 <= h - 2 * inset) break;
            trySize -= 0.5;
        }

        size = trySize;
        var lead = size * 1.15;
        // The first baseline sits 0.85 of the size below the top inset. Lines stop once a baseline
        // falls below −size. Empty lines are skipped but still take up their row.
        var y0 = h - inset - 0.85 * size;
        for (var i = 0; i < wrapped.Count; i++)
        {
            var baseY = y0 - i * lead;
            if (baseY < -size) break;
            var s = wrapped[i];
            if (s.Length == 0) continue;
            var tw = measure(s, size);
            var x = q == 2 ? w - inset - tw : q == 1 ? (w - tw) / 2 : inset;
            lines.Add(new Run(x, baseY, s));
        }

        return (lines, size);
    }

    /// <summary>
    /// Greedy word wrap per newline-separated paragraph, and each paragraph yields at least one
    /// line, possibly empty. A word wider than the width is broken character by character. Its last
    /// piece stays open, so following words can join it.
    /// </summary>
    public static List<string> Wrap(string text, double size, double width, Func<string, double, double> measure)
    {
        var lines = new List<string>();
        foreach (var paragraph in text.Split('\n'))
        {
            var cur = new StringBuilder();
            foreach (var word in paragraph.Split(' '))
            {
                var candidate = cur.Length == 0 ? word : cur + " " + word;
                if (measure(candidate, size) <= width || (cur.Length == 0 && measure(word, size) <= width))
                {
                    cur.Clear().Append(candidate);
                    continue;
                }

                if (cur.Length > 0)
                {
                    lines.Add(cur.ToString());
                    cur.Clear();
                }

                var seg = new StringBuilder();
                foreach (var ch in word)
                {
                    if (seg.Length > 0 && measure(seg + ch.ToString(), size) > width)
                    {
                        lines.Add(seg.ToString());
                        seg.Clear();
                    }

                    seg.Append(ch);
                }

                cur.Append(seg);
            }

            lines.Add(cur.ToString());
        }

        return lines;
    }

    /// <summary>
    /// Draws the background, frame and comb dividers. The text goes inside a /Tx marked-content
    /// block, clipped to the area within the border. Text that fits WinAnsi is set directly with
    /// the font under the resource name ZoF. Other text goes through UnicodeText as the nested form
    /// ZoU.
    /// </summary>
    private PdfRef TextForm(double w, double h, int rot, Look look, DAInfo da, string text, bool multi, int q, int comb)
    {
        var c = new ContentBuilder();
        Background(c, look, w, h);
        Frame(c, look, w, h);
        if (comb > 0 && look.Border != null)
        {
            c.Raw(look.Border + " " + Fm(look.Width) + " w");
            for (var i = 1; i < comb; i++)
                c.MoveTo(i * w / comb, 0).LineTo(i * w / comb, h);
            c.Stroke();
        }

        var resources = new PdfDict();
        var border = look.Border != null ? look.Width : 0;
        if (PdfEncoding.FitsWinAnsi(text))
        {
            var baseFont = BaseFontFor(da.Font);
            var (runs, size) = Layout(text, w, h, da.Size, multi, q, comb, border,
                (s, z) => StandardFonts.Measure(baseFont, z, s));
            resources["Font"] = new PdfDict { ["ZoF"] = Type1(baseFont) };
            c.Raw("/Tx BMC").Save();
            c.Raw($"{Fm(border)} {Fm(border)} {Fm(Math.Max(0, w - 2 * border))} {Fm(Math.Max(0, h - 2 * border))} re W n");
            if (runs.Count > 0)
            {
                c.Raw("BT /ZoF " + Fm(size) + " Tf " + da.Color);
                foreach (var run in runs)
                    c.Raw($"1 0 0 1 {Fm(run.X)} {Fm(run.Y)} Tm {ContentBuilder.WinAnsiString(run.S)} Tj");
                c.Raw("ET");
            }

            c.Restore().Raw("EMC");
        }
        else
        {
            // Layout is passed as a function so that UnicodeText can supply its own PdfSharp-based
            // measuring.
            var form = UnicodeText(w, h, da, m => Layout(text, w, h, da.Size, multi, q, comb, border, m));
            resources["XObject"] = new PdfDict { ["ZoU"] = form };
            c.Raw("/Tx BMC").Save();
            c.Raw($"{Fm(border)} {Fm(border)} {Fm(Math.Max(0, w - 2 * border))} {Fm(Math.Max(0, h - 2 * border))} re W n");
            c.Do("ZoU").Restore().Raw("EMC");
        }

        return FormXObject(w, h, rot, c.ToBytes(), resources);
    }

    /// <summary>
    /// Layout runs first with a zero-width measure only to collect the text. Any character at
    /// U+2E80 or above switches to a CJK family. Widths are measured at 10 pt and scaled linearly,
    /// and y is flipped because PdfSharp counts from the top.
    /// </summary>
    private PdfRef UnicodeText(double w, double h, DAInfo da,
        Func<Func<string, double, double>, (List<Run> Lines, double Size)> layout,
        IReadOnlyList<string>? sample = null)
    {
        PdfSharpBridge.EnsureFonts();
        var content = PdfSharpBridge.Draw(w, h, g =>
        {
            var family = "Arial";
            var cjk = string.Concat(layout((_, _) => 0).Lines.Select(r => r.S)) + string.Concat(sample ?? []);
            if (cjk.Any(ch => ch >= 0x2E80))
                family = PickCjkFamily();
            var unit = new PdfSharp.Drawing.XFont(family, 10);
            var (runs, size) = layout((s, z) => s.Length == 0 ? 0 : g.MeasureString(s, unit).Width * z / 10);
            var font = new PdfSharp.Drawing.XFont(family, Math.Max(1, size));
            var brush = new PdfSharp.Drawing.XSolidBrush(PdfSharp.Drawing.XColor.FromArgb(255,
                (int)(da.R * 255), (int)(da.G * 255), (int)(da.B * 255)));
            foreach (var run in runs)
                g.DrawString(run.S, font, brush, run.X, h - run.Y);
        });
        return Graft.AsForm(U, content);
    }

    /// <summary>
    /// Returns the first of these families that is installed, else Arial.
    /// </summary>
    private static string PickCjkFamily()
    {
        foreach (var name in new[] { "Yu Gothic", "Microsoft YaHei", "Malgun Gothic", "MS Gothic", "SimSun" })
            if (WindowsFonts.Instance.Has(name)) return name;
        return "Arial";
    }

    private PdfRef ListForm(int field, double w, double h, int rot, Look look, DAInfo da)
    {
        var opts = Options(field);
        var chosen = ChoiceValues(field);
        var fs = da.Size > 0 ? da.Size : 11;
        var row = fs * 1.15;
        var visible = Math.Max(1, (int)Math.Floor((h - 2) / row));
        var selected = opts.Select((o, i) => (o, i)).Where(x => chosen.Contains(x.o.export)).Select(x => x.i).ToList();
        var ti = (int)(Inherited(field, "TI")?.Number ?? 0);
        if (selected.Count > 0 && (selected[0] < ti || selected[0] >= ti + visible))
            ti = Math.Max(0, selected[0] - visible + 1);
        // A top index past the last option resets to 0.
        if (ti >= opts.Count) ti = 0;
        Update(field, d =>
        {
            if (selected.Count > 0) d["I"] = new PdfArray(selected.Select(i => new PdfNum(i)));
            else d.Remove("I");
            if (ti > 0) d["TI"] = new PdfNum(ti);
            else d.Remove("TI");
        });
        var c = new ContentBuilder();
        Background(c, look, w, h);
        var resources = new PdfDict();
        var shown = opts.Skip(ti).Select(o => o.display).ToList();
        if (shown.All(PdfEncoding.FitsWinAnsi))
        {
            var baseFont = BaseFontFor(da.Font);
            resources["Font"] = new PdfDict { ["ZoF"] = Type1(baseFont) };
            c.Raw("/Tx BMC").Save();
            c.Raw($"1 1 {Fm(Math.Max(0, w - 2))} {Fm(Math.Max(0, h - 2))} re W n");
            for (var i = 0; i < shown.Count; i++)
            {
                var baseY = h - 1 - row * i;
                if (baseY <= 0) break;
                if (selected.Contains(i + ti))
                    c.Raw($"0.6 0.75 0.95 rg 1 {Fm(baseY - row)} {Fm(w - 2)} {Fm(row)} re f");
                c.Raw($"BT /ZoF {Fm(fs)} Tf {da.Color} 1 0 0 1 3 {Fm(baseY - fs)} Tm {ContentBuilder.WinAnsiString(shown[i])} Tj ET");
            }

            c.Restore().Raw("EMC");
        }
        else
        {
            c.Raw("/Tx BMC").Save();
            c.Raw($"1 1 {Fm(Math.Max(0, w - 2))} {Fm(Math.Max(0, h - 2))} re W n");
            for (var i = 0; i < shown.Count; i++)
            {
                var baseY = h - 1 - row * i;
                if (baseY <= 0) break;
                if (selected.Contains(i + ti))
                    c.Raw($"0.6 0.75 0.95 rg 1 {Fm(baseY - row)} {Fm(w - 2)} {Fm(row)} re f");
            }

            // In the Unicode path, highlights stay in the outer stream and only the text goes into
            // the nested form, whose layout ignores measuring.
            var form = UnicodeText(w, h, da, _ =>
            {
                var runs = new List<Run>();
                for (var i = 0; i < shown.Count; i++)
                {
                    var baseY = h - 1 - row * i;
                    if (baseY <= 0) break;
                    runs.Add(new Run(3, baseY - fs, shown[i]));
                }

                return (runs, fs);
            });
            resources["XObject"] = new PdfDict { ["ZoU"] = form };
            c.Do("ZoU").Restore().Raw("EMC");
        }

        // The frame is drawn last so it sits on top of the highlights and the clipped text.
        Frame(c, look, w, h);
        return FormXObject(w, h, rot, c.ToBytes(), resources);
    }
}
