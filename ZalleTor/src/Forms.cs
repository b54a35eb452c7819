using System.Text.Json;
using ZalleTor.Pdf;
using ZalleTor.Pdfium;

namespace ZalleTor;

/// <summary>
/// Interactive forms: read, fill, create, detect, edit, delete, export/import and flatten fields.
/// Every edit takes PDF bytes and returns new bytes, or the very same array when nothing changed.
/// </summary>
public static class Forms
{
    static FormStore Store(byte[] pdf) => new(new PdfUpdate(pdf));

    public static List<FormField> Fields(ZDocument doc) => new FormStore(new PdfUpdate(doc.File)).ReadAll();

    public static FormField? Field(ZDocument doc, string fullName) => Fields(doc).FirstOrDefault(f => f.FullName == fullName);

    // ---------------------------------------------------------------- values

    /// <summary>Sets fields by full name; an unknown name, or a value a field cannot take, throws.</summary>
    public static byte[] Fill(byte[] pdf, Dictionary<string, string> values)
    {
        var s = Store(pdf);
        var groups = s.FieldGroups();
        foreach (var (name, v) in values)
        {
            var g = Group(s, groups, name);
            if (!Accepts(s, g.Term, g.Widgets, v))
                throw new ArgumentException($"\"{v}\" is not one of the choices of \"{name}\".");
            s.SetValue(g.Term, g.Widgets, v);
        }

        return s.U.ToBytes();
    }

    /// <summary>Empties every fillable field that holds a value.</summary>
    public static byte[] ClearAll(byte[] pdf)
    {
        var s = Store(pdf);
        foreach (var (term, widgets) in s.FieldGroups())
            if (s.Read(term, widgets) is { Value: not ("" or "Off") })
                s.SetValue(term, widgets, "");
        return s.U.ToBytes();
    }

    /// <summary>The values of the fillable fields as one JSON object keyed by full name.</summary>
    public static string ExportJson(ZDocument doc)
    {
        var values = new Dictionary<string, string>();
        foreach (var f in Fields(doc))
            if (f.Kind is not (FieldKind.Signature or FieldKind.Button)) values[f.FullName] = f.Value;
        return JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Fills from a JSON object keyed by full name; names the form lacks and values a
    /// field cannot take are skipped, and <paramref name="filled"/> counts the fields set.</summary>
    public static byte[] ImportJson(byte[] pdf, string json, ref int filled)
    {
        var s = Store(pdf);
        var groups = s.FieldGroups();
        using var j = JsonDocument.Parse(json);
        foreach (var p in j.RootElement.EnumerateObject())
        {
            var v = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()! : p.Value.ToString();
            var g = groups.FirstOrDefault(x => s.FullName(x.Term) == p.Name);
            if (g.Widgets == null || !Accepts(s, g.Term, g.Widgets, v) || !s.SetValue(g.Term, g.Widgets, v)) continue;
            filled++;
        }

        return s.U.ToBytes();
    }

    /// <summary>
    /// Radios take one of their states (or an off word), list boxes and fixed dropdowns one of
    /// their options (or nothing); editable dropdowns, text and check boxes take anything.
    /// </summary>
    static bool Accepts(FormStore s, int field, List<FormStore.W> widgets, string v) => s.Kind(field) switch
    {
        FieldKind.Radio => FormStore.IsOffWord(v) ||
                           widgets.Any(w => (s.OnState(w.Num) ?? "Yes") is var on && (on == v || s.ExportOf(field, on) == v)),
        FieldKind.Dropdown when (s.Flags(field) & FormStore.FfEdit) != 0 => true,
        FieldKind.Dropdown or FieldKind.ListBox => v.Length == 0 || s.Options(field).Any(o => o.export == v || o.display == v),
        _ => true
    };

    static (int Term, List<FormStore.W> Widgets) Group(FormStore s, List<(int Term, List<FormStore.W> Widgets)> groups, string name)
    {
        var g = groups.FirstOrDefault(x => s.FullName(x.Term) == name);
        return g.Widgets != null ? g : throw new ArgumentException($"There is no field named \"{name}\".");
    }

    static FormStore.W Widget(FormStore s, int num) =>
        s.Widgets().FirstOrDefault(w => w.Num == num) is { Num: > 0 } w
            ? w : throw new ArgumentException($"Object {num} is not a form field widget.");

    // ---------------------------------------------------------------- create

    public static byte[] Create(byte[] pdf, int page, FieldKind kind, (double L, double B, double R, double T) rect,
        string name, FieldOptions? options = null) => Create(pdf, page, kind, rect, name, options, out _);

    public static byte[] Create(byte[] pdf, int page, FieldKind kind, (double L, double B, double R, double T) rect,
        string name, FieldOptions? options, out int widgetObj)
    {
        var s = Store(pdf);
        widgetObj = Add(s, page, kind, rect, name, options);
        return s.U.ToBytes();
    }

    public static byte[] CreateMany(byte[] pdf, IEnumerable<DetectedField> fields)
    {
        var s = Store(pdf);
        foreach (var f in fields) Add(s, f.Page, f.Kind, (f.L, f.B, f.R, f.T), f.Name, null);
        return s.U.ToBytes();
    }

    /// <summary>
    /// Adds one widget and returns its object number. A radio whose name is already a radio group
    /// joins that group as another button; any other name in use throws.
    /// </summary>
    static int Add(FormStore s, int page, FieldKind kind, (double L, double B, double R, double T) r, string name, FieldOptions? o)
    {
        var u = s.U;
        var pageObj = u.File.Pages[page];
        var same = s.FieldGroups().FirstOrDefault(g => s.FullName(g.Term) == name);
        if (same.Widgets != null && (kind != FieldKind.Radio || s.Kind(same.Term) != FieldKind.Radio))
            throw new ArgumentException($"A field named \"{name}\" already exists.");

        var ff = (o?.ReadOnly == true ? FormStore.FfReadOnly : 0) | (o?.Required == true ? FormStore.FfRequired : 0) | kind switch
        {
            FieldKind.MultilineText => FormStore.FfMultiline,
            FieldKind.Radio => FormStore.FfRadio | FormStore.FfNoToggleOff,
            // Created dropdowns also take typed values.
            FieldKind.Dropdown => FormStore.FfCombo | FormStore.FfEdit,
            FieldKind.Button => FormStore.FfPush,
            _ => 0
        };
        var w = new PdfDict
        {
            ["Type"] = new PdfName("Annot"), ["Subtype"] = new PdfName("Widget"),
            ["Rect"] = FormStore.RectArray(r.L, r.B, r.R, r.T), ["P"] = new PdfRef(pageObj, 0), ["F"] = new PdfNum(4),
            ["DA"] = new PdfString(PdfEncoding.Latin1(FormStore.MakeDA(o?.FontSize ?? kind.DefaultFontSize()))),
            ["MK"] = new PdfDict { ["BG"] = new PdfArray(FormStore.Tint), ["BC"] = new PdfArray(FormStore.Edge) },
            ["BS"] = new PdfDict { ["W"] = new PdfNum(1), ["S"] = new PdfName("S") },
        };
        // A radio button's field entries live on a parent group; every other kind is one dictionary.
        var field = kind == FieldKind.Radio ? new PdfDict() : w;
        field["FT"] = new PdfName(kind switch
        {
            FieldKind.Text or FieldKind.MultilineText => "Tx",
            FieldKind.Dropdown or FieldKind.ListBox => "Ch",
            FieldKind.Signature => "Sig",
            _ => "Btn"
        });
        if (ff != 0) field["Ff"] = new PdfNum(ff);
        field["T"] = PdfString.Text(name);
        if (o?.MaxLength is > 0 and var max) field["MaxLen"] = new PdfNum(max);
        if (o?.Tooltip is { Length: > 0 } tu) field["TU"] = PdfString.Text(tu);
        if (kind.NeedsOptions()) field["Opt"] = new PdfArray((o?.Choices ?? []).Select(c => PdfString.Text(c)));
        if (kind is FieldKind.CheckBox or FieldKind.Radio) field["V"] = new PdfName("Off");

        string? on = null;
        if (kind == FieldKind.Radio)
        {
            // A group whose only button is also its field is split first, so it has a parent to join.
            var parent = same.Widgets == null ? u.Add(field).Num
                : same.Term == same.Widgets[0].Num ? s.SplitRadio(same.Term) : same.Term;
            var states = (same.Widgets ?? []).Select(x => s.OnState(x.Num)).ToHashSet();
            var i = 1;
            while (o?.ExportValue == null && states.Contains($"Choice{i}")) i++;
            on = o?.ExportValue ?? $"Choice{i}";
            w["Parent"] = new PdfRef(parent, 0);
        }
        else if (kind == FieldKind.CheckBox) on = o?.ExportValue ?? "Yes";

        var wref = u.Add(w);
        if (w["Parent"] is PdfRef pr)
            s.Update(pr.Num, d => d["Kids"] = new PdfArray([.. s.ArrayItems(d["Kids"]), wref]));
        u.SetAnnots(pageObj, [.. u.Annots(pageObj), wref]);
        // Lists the new field in AcroForm Fields and supplies the fonts its appearance uses.
        s.EnsureAcroForm(false);
        if (on != null) s.EnsureButtonAppearance(wref.Num, on, true);
        else s.Regenerate(wref.Num, true);

        if (o?.Value is { } v)
        {
            var term = s.TerminalField(wref.Num);
            s.SetValue(term, s.FieldGroups().First(g => g.Term == term).Widgets, v);
        }

        return wref.Num;
    }

    public static string UniqueName(ZDocument doc, FieldKind kind) =>
        Next(kind.NamePrefix(), new FormStore(new PdfUpdate(doc.File)).UsedNames(), 1);

    /// <summary>The stem followed by the first number from <paramref name="from"/> that gives an unused
    /// name; 0 stands for the bare stem.</summary>
    static string Next(string stem, ICollection<string> used, int from)
    {
        var i = from;
        while (used.Contains(i == 0 ? stem : stem + i)) i++;
        return i == 0 ? stem : stem + i;
    }

    // ---------------------------------------------------------------- detect

    /// <summary>
    /// Blanks that want a field: runs of underscores in the text and long drawn lines with nothing
    /// written on them become text fields, small empty squares check boxes, and larger empty boxes
    /// text fields. Each is named after the words beside it; spots an existing widget covers are
    /// left out.
    /// </summary>
    public static IReadOnlyList<DetectedField> Detect(ZDocument doc)
    {
        var fields = Fields(doc);
        var used = fields.Select(f => f.FullName).ToHashSet();
        var taken = fields.SelectMany(f => f.Widgets).Select(w => (w.Page, w.L, w.B, w.R, w.T)).ToList();
        var found = new List<DetectedField>();
        for (var p = 0; p < doc.PageCount; p++)
        {
            var chars = doc.Text(p).Where(c => c.HasBox).ToArray();
            var spots = new List<(FieldKind Kind, double L, double B, double R, double T, string Label)>();
            for (var i = 0; i < chars.Length; i++)
            {
                if (chars[i].Ch != '_') continue;
                var j = i;
                while (j + 1 < chars.Length && chars[j + 1].Ch == '_' && Math.Abs(chars[j + 1].MidY - chars[i].MidY) < 2) j++;
                // Three underscores make a blank.
                if (j - i >= 2)
                    spots.Add((FieldKind.Text, chars[i].L, chars[i..(j + 1)].Min(c => c.B), chars[j].R,
                        chars[i..(j + 1)].Max(c => c.T), Label(chars, chars[i].L, chars[i].MidY, false)));
                i = j;
            }

            var paths = PagePaths.Read(doc.File, doc.PageObject(p));
            foreach (var h in paths.Lines)
                // A line with text standing on it underlines that text.
                if (h.X1 - h.X0 >= 36 && !chars.Any(c => c.R > h.X0 && c.L < h.X1 && c.B < h.Y + 12 && c.T > h.Y - 1))
                    spots.Add((FieldKind.Text, h.X0, h.Y, h.X1, h.Y + 20, Label(chars, h.X0, h.Y + 4, false)));
            foreach (var b in paths.Boxes)
            {
                double w = b.R - b.L, hgt = b.T - b.B;
                if (chars.Any(c => c.MidX > b.L && c.MidX < b.R && c.MidY > b.B && c.MidY < b.T)) continue;
                if (w is >= 6 and <= 24 && Math.Abs(w - hgt) <= 3)
                    spots.Add((FieldKind.CheckBox, b.L, b.B, b.R, b.T, Label(chars, b.R, (b.B + b.T) / 2, true)));
                else if (w >= 36 && hgt is >= 12 and <= 120)
                    // The label is read level with the first line of the box.
                    spots.Add((hgt > 36 ? FieldKind.MultilineText : FieldKind.Text, b.L, b.B, b.R, b.T,
                        Label(chars, b.L, b.T - Math.Min(10, hgt / 2), false)));
            }

            foreach (var x in spots)
            {
                if (taken.Any(t => t.Page == p && t.L < x.R && x.L < t.R && t.B < x.T && x.B < t.T)) continue;
                taken.Add((p, x.L, x.B, x.R, x.T));
                var stem = string.Join(' ', new string(x.Label.Where(c => char.IsLetterOrDigit(c) || c == ' ').ToArray())
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries));
                var name = stem.Length > 0 ? Next(stem, used, 0) : Next(x.Kind.NamePrefix(), used, 1);
                used.Add(name);
                found.Add(new DetectedField(p, x.Kind, x.L, x.B, x.R, x.T, name, x.Label));
            }
        }

        return found;
    }

    /// <summary>The words on the row through <paramref name="y"/> that run up to x from the left (or
    /// from x to the right): the first within 36 points of x, the rest ending at a gap wider than 12
    /// points or at an underscore.</summary>
    static string Label(TextChar[] chars, double x, double y, bool right)
    {
        var row = chars.Where(c => c.B <= y && c.T >= y && (right ? c.L >= x - 1 : c.R <= x + 1))
            .OrderBy(c => right ? c.L : -c.R);
        var picked = new List<TextChar>();
        var edge = x;
        foreach (var c in row)
        {
            if (c.Ch == '_' || (right ? c.L - edge : edge - c.R) > (picked.Count == 0 ? 36 : 12)) break;
            picked.Add(c);
            edge = right ? c.R : c.L;
        }

        var text = new System.Text.StringBuilder();
        TextChar? prev = null;
        foreach (var c in picked.OrderBy(c => c.L))
        {
            // A gap of more than a fifth of the line height stands for a space the text left out.
            if (prev is { } q && c.L - q.R > (q.T - q.B) * 0.2) text.Append(' ');
            text.Append(c.Ch);
            prev = c;
        }

        return text.ToString().Trim().TrimEnd(':').Trim();
    }

    // ---------------------------------------------------------------- edit

    public static byte[] Delete(byte[] pdf, int widget)
    {
        var s = Store(pdf);
        s.DeleteWidget(Widget(s, widget));
        s.EnsureAcroForm(false);
        return s.U.ToBytes();
    }

    public static byte[] DeleteField(byte[] pdf, string fullName)
    {
        var s = Store(pdf);
        foreach (var w in Group(s, s.FieldGroups(), fullName).Widgets) s.DeleteWidget(w);
        s.EnsureAcroForm(false);
        return s.U.ToBytes();
    }

    public static byte[] Rename(byte[] pdf, int widget, string name) => Edit(pdf, widget, new FieldEdit { Name = name });

    public static byte[] SetOptions(byte[] pdf, int widget, List<string> options) =>
        Edit(pdf, widget, new FieldEdit { Choices = options });

    /// <summary>Applies each set property of the edit to the field that owns the widget, then redraws
    /// the field's widgets.</summary>
    public static byte[] Edit(byte[] pdf, int widget, FieldEdit e)
    {
        var s = Store(pdf);
        var term = s.TerminalField(Widget(s, widget).Num);
        var widgets = s.FieldGroups().First(g => g.Term == term).Widgets;
        if (e.Name != null && e.Name != s.FullName(term))
        {
            if (s.UsedNames().Contains(e.Name)) throw new ArgumentException($"A field named \"{e.Name}\" already exists.");
            // The field's own part is what follows its parents' names; a name outside them stays under them.
            var parent = s.ParentOf(term) is { } pn ? s.FullName(pn) : "";
            var partial = parent.Length > 0 && e.Name.StartsWith(parent + ".") ? e.Name[(parent.Length + 1)..] : e.Name;
            s.Update(term, d => d["T"] = PdfString.Text(partial));
        }

        var ff = s.Flags(term);
        if (e.ReadOnly is { } ro) ff = ro ? ff | FormStore.FfReadOnly : ff & ~FormStore.FfReadOnly;
        if (e.Required is { } rq) ff = rq ? ff | FormStore.FfRequired : ff & ~FormStore.FfRequired;
        s.Update(term, d =>
        {
            if (ff != s.Flags(term)) d["Ff"] = new PdfNum(ff);
            if (e.Choices != null) d["Opt"] = new PdfArray(e.Choices.Select(c => PdfString.Text(c)));
            if (e.MaxLength is > 0 and var max) d["MaxLen"] = new PdfNum(max);
            else if (e.MaxLength != null) d.Remove("MaxLen");
            if (e.Tooltip is { Length: > 0 }) d["TU"] = PdfString.Text(e.Tooltip);
            else if (e.Tooltip != null) d.Remove("TU");
        });
        if (e.FontSize is { } size)
        {
            var da = new PdfString(PdfEncoding.Latin1(FormStore.MakeDA(size, FormStore.ParseDA(s.DA(widget)).Color)));
            s.Update(term, d => d["DA"] = da);
            foreach (var w in widgets.Where(w => w.Num != term && s.D(w.Num).Has("DA")))
                s.Update(w.Num, d => d["DA"] = da);
        }

        foreach (var w in widgets) s.Regenerate(w.Num);
        return s.U.ToBytes();
    }

    /// <summary>Moves or resizes one widget and redraws it; a signature's own appearance is kept
    /// and stretched to the new box.</summary>
    public static byte[] Resize(byte[] pdf, int widget, (double L, double B, double R, double T) rect)
    {
        var s = Store(pdf);
        var w = Widget(s, widget).Num;
        s.Update(w, d => d["Rect"] = FormStore.RectArray(rect.L, rect.B, rect.R, rect.T));
        s.Regenerate(w, s.Kind(s.TerminalField(w)) is FieldKind.CheckBox or FieldKind.Radio);
        return s.U.ToBytes();
    }

    // ---------------------------------------------------------------- save

    /// <summary>
    /// Gets the form ready to be written: appearances are built where missing, AcroForm lists
    /// every field with its fonts (or goes when no widget is left), and a form that has widgets
    /// drops its XFA copy, which would otherwise show values other than the fields'.
    /// </summary>
    public static byte[] EnsureAcroForm(byte[] pdf)
    {
        var s = Store(pdf);
        s.EnsureAcroForm(true);
        if (s.Widgets().Count > 0) s.DropXfa();
        return s.U.ToBytes();
    }

    /// <summary>
    /// Draws every shown annotation and field widget into its page from its normal appearance and
    /// removes it, with the popups of those flattened and the fields they belonged to.
    /// </summary>
    public static byte[] FlattenAnnotations(byte[] pdf)
    {
        var s = Store(pdf);
        var u = s.U;
        // Fields get their appearances first, so that a value is drawn as it reads.
        s.EnsureAcroForm(true);
        var pages = u.File.Pages;
        var widgets = new List<FormStore.W>();
        for (var p = 0; p < pages.Count; p++)
        {
            var c = new ContentBuilder();
            var xo = new PdfDict();
            var keep = new List<PdfObj>();
            var gone = new HashSet<int>();
            foreach (var a in u.Annots(pages[p]))
            {
                var d = u.Dict(a);
                // Links, popups and hidden annotations (flag bit 2) stay as they are.
                if (d == null || d.NameOf("Subtype") is "Link" or "Popup" || ((int)(d.NumOf("F") ?? 0) & 2) != 0 ||
                    Appearance(u, d) is not { } form ||
                    Placement(u, d, form) is not { } m)
                {
                    keep.Add(a);
                    continue;
                }

                var nm = "Fl" + xo.Count;
                xo[nm] = form;
                c.Save().Cm(m[0], 0, 0, m[1], m[2], m[3]).Do(nm).Restore();
                if (a is not PdfRef r) continue;
                gone.Add(r.Num);
                if (d.NameOf("Subtype") == "Widget") widgets.Add(new FormStore.W(p, pages[p], r.Num));
            }

            if (xo.Count == 0) continue;
            u.SetAnnots(pages[p], keep.Where(k => u.Dict(k) is not { } kd || kd.NameOf("Subtype") != "Popup" ||
                                                  kd["Parent"] is not PdfRef pr || !gone.Contains(pr.Num)).ToList());
            var box = u.File.PageBox(pages[p], "MediaBox");
            var all = u.Add(PdfStream.Compressed(c.ToBytes(), new PdfDict
            {
                ["Type"] = new PdfName("XObject"), ["Subtype"] = new PdfName("Form"),
                ["BBox"] = new PdfArray(box), ["Resources"] = new PdfDict { ["XObject"] = xo }
            }));
            // A unit square, unrotated, makes the display matrix the identity: the form is in page space.
            Stamping.AppendForm(u, pages[p], all, new PageGeometry(0, 0, 1, 1, 0), 1, false);
        }

        // Each flattened widget leaves its field tree, and AcroForm goes once no widget is left.
        foreach (var w in widgets) s.DeleteWidget(w);
        s.EnsureAcroForm(false);
        return u.ToBytes();
    }

    /// <summary>The normal appearance stream for the annotation's state, as a reference.</summary>
    static PdfRef? Appearance(PdfUpdate u, PdfDict annot)
    {
        var n = u.Dict(annot["AP"])?["N"];
        if (u.Resolve(n!) is PdfDict states) n = annot.NameOf("AS") is { } state ? states[state] : null;
        if (u.Resolve(n!) is not PdfStream st) return null;
        return n as PdfRef ?? u.Add(st);
    }

    /// <summary>
    /// Scale x, scale y and offset x, y that carry the form's BBox, as its Matrix places it, onto
    /// the annotation's Rect; null when either box is empty.
    /// </summary>
    static double[]? Placement(PdfUpdate u, PdfDict annot, PdfRef form)
    {
        double[] Nums(PdfObj? o) => (u.Resolve(o!) as PdfArray)?.Items.Select(i => u.Resolve(i)?.Number ?? 0).ToArray() ?? [];
        var fd = ((PdfStream)u.Resolve(form)).Dict;
        var bb = Nums(fd["BBox"]);
        var rc = Nums(annot["Rect"]);
        var m = Nums(fd["Matrix"]) is { Length: 6 } mm ? mm : [1, 0, 0, 1, 0, 0];
        if (bb.Length < 4 || rc.Length < 4) return null;
        var xs = new List<double>();
        var ys = new List<double>();
        foreach (var (x, y) in new[] { (bb[0], bb[1]), (bb[2], bb[1]), (bb[0], bb[3]), (bb[2], bb[3]) })
        {
            xs.Add(m[0] * x + m[2] * y + m[4]);
            ys.Add(m[1] * x + m[3] * y + m[5]);
        }

        double w = xs.Max() - xs.Min(), h = ys.Max() - ys.Min();
        double l = Math.Min(rc[0], rc[2]), b = Math.Min(rc[1], rc[3]);
        double rw = Math.Abs(rc[2] - rc[0]), rh = Math.Abs(rc[3] - rc[1]);
        if (w <= 0 || h <= 0 || rw <= 0 || rh <= 0) return null;
        return [rw / w, rh / h, l - xs.Min() * rw / w, b - ys.Min() * rh / h];
    }
}
