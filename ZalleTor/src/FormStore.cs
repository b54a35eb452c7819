/*
 * Core access to a PDF's form fields through a PdfUpdate. Widgets finds widget annotations on each
 * page, and the parent-chain helpers resolve the field tree with guards against loops. Kind
 * classifies a field from its inherited FT and Ff. FieldGroups groups widgets under their terminal
 * field, Read and ReadAll turn these groups into FormField records, and SetValue stores new values
 * and rebuilds appearances. Every write goes through Update.
 */
using ZalleTor.Pdf;

namespace ZalleTor;

internal sealed partial class FormStore(PdfUpdate u)
{
    /// <summary>
    /// Holds the page index, the page object number and the widget's object number.
    /// </summary>
    public readonly record struct W(int PageIndex, int PageObj, int Num);

    /// <summary>
    /// Field flag bits from the PDF field-flag table: bits 1, 2, 13, 14, 15, 16, 17, 18, 19, 22 and
    /// 25.
    /// </summary>
    public const int FfReadOnly = 1;
    public const int FfRequired = 2;
    public const int FfMultiline = 4096;
    public const int FfPassword = 8192;
    public const int FfNoToggleOff = 16384;
    public const int FfRadio = 32768;
    public const int FfPush = 65536;
    public const int FfCombo = 131072;
    public const int FfEdit = 262144;
    public const int FfMultiSelect = 2097152;
    public const int FfComb = 16777216;

    public static readonly double[] Tint = [0.86, 0.91, 1];
    public static readonly double[] Edge = [0.45];

    public readonly PdfUpdate U = u;

    private PdfFile F => U.File;

    /// <summary>
    /// Returns an empty dictionary for missing or non-dictionary objects so callers can index
    /// without null checks. Changes to that placeholder are never saved.
    /// </summary>
    public PdfDict D(int num) => U.Dict(new PdfRef(num, 0)) ?? new PdfDict();
    public bool IsDict(int num) => U.Dict(new PdfRef(num, 0)) != null;

    /// <summary>
    /// Does nothing when the object is not an editable dictionary. Otherwise the callback changes
    /// it and the result is stored.
    /// </summary>
    public void Update(int num, Action<PdfDict> f)
    {
        if (U.Editable(num) is not PdfDict d) return;
        f(d);
        U.Set(num, d);
    }

    public PdfDict Catalog => D(F.Root);
    public PdfDict? AcroForm => U.Dict(Catalog["AcroForm"]);

    /// <summary>
    /// Walks pages in order. A widget referenced from several pages is listed once, under its first
    /// page. Inline annotations are skipped, since they have no object number.
    /// </summary>
    public List<W> Widgets()
    {
        var seen = new HashSet<int>();
        var result = new List<W>();
        var pages = F.Pages;
        for (var p = 0; p < pages.Count; p++)
        {
            foreach (var a in U.Annots(pages[p]))
            {
                if (a is not PdfRef r || !seen.Add(r.Num)) continue;
                var d = U.Dict(r);
                if (d?.NameOf("Subtype") != "Widget") continue;
                result.Add(new W(p, pages[p], r.Num));
            }
        }

        return result;
    }

    /// <summary>
    /// A node that names itself as Parent is treated as having none.
    /// </summary>
    public int? ParentOf(int num)
    {
        if (D(num)["Parent"] is not PdfRef r || r.Num == num) return null;
        return r.Num;
    }

    /// <summary>
    /// A widget with its own T is its own field; otherwise its parent is, or else the widget
    /// itself.
    /// </summary>
    public int TerminalField(int widget) => D(widget).Has("T") ? widget : ParentOf(widget) ?? widget;

    /// <summary>
    /// Climbs Parent links, stopping on a loop or on a parent that is not a dictionary.
    /// </summary>
    public int TopField(int num)
    {
        var seen = new HashSet<int> { num };
        while (ParentOf(num) is { } p)
        {
            if (!seen.Add(p) || !IsDict(p)) break;
            num = p;
        }

        return num;
    }

    /// <summary>
    /// Returns the first resolved value found from num upward, checking at most 31 nodes and
    /// stopping on a loop.
    /// </summary>
    public PdfObj? Inherited(int num, string key)
    {
        var seen = new HashSet<int>();
        int? cur = num;
        while (cur != null && seen.Add(cur.Value) && seen.Count < 32)
        {
            var v = D(cur.Value)[key];
            if (v != null) return U.Resolve(v);
            cur = ParentOf(cur.Value);
        }

        return null;
    }

    public string PartialName(int field) => U.Resolve(D(field)["T"]) is PdfString s ? s.Text() : "";

    /// <summary>
    /// Joins T values from the root down, skipping nodes without T. A parent "addr" over a child
    /// "city" gives "addr.city".
    /// </summary>
    public string FullName(int field)
    {
        var parts = new List<string>();
        var seen = new HashSet<int>();
        int? cur = field;
        while (cur != null && seen.Add(cur.Value) && seen.Count < 32)
        {
            var d = D(cur.Value);
            if (U.Resolve(d["T"]) is PdfString s) parts.Add(s.Text());
            cur = ParentOf(cur.Value);
        }

        parts.Reverse();
        return string.Join(".", parts);
    }

    public int Flags(int field) => (int)(Inherited(field, "Ff")?.Number ?? 0);

    /// <summary>
    /// For buttons the push flag wins, then the radio flag, else check box. A missing or unknown FT
    /// gives null.
    /// </summary>
    public FieldKind? Kind(int field)
    {
        var ff = Flags(field);
        return Inherited(field, "FT")?.Name switch
        {
            "Tx" => (ff & FfMultiline) != 0 ? FieldKind.MultilineText : FieldKind.Text,
            "Btn" => (ff & FfPush) != 0 ? FieldKind.Button : (ff & FfRadio) != 0 ? FieldKind.Radio : FieldKind.CheckBox,
            "Ch" => (ff & FfCombo) != 0 ? FieldKind.Dropdown : FieldKind.ListBox,
            "Sig" => FieldKind.Signature,
            _ => null
        };
    }

    /// <summary>
    /// Puts the corners in order. Fewer than four numbers give an all-zero rectangle.
    /// </summary>
    public (double L, double B, double R, double T) Rect(int widget)
    {
        var a = (U.Resolve(D(widget)["Rect"]) as PdfArray)?.Items.Select(i => U.Resolve(i)?.Number ?? 0)
            .ToArray() ?? [];
        if (a.Length < 4) return (0, 0, 0, 0);
        return (Math.Min(a[0], a[2]), Math.Min(a[1], a[3]), Math.Max(a[0], a[2]), Math.Max(a[1], a[3]));
    }

    public static PdfArray RectArray(double l, double b, double r, double t) =>
        new(Math.Min(l, r), Math.Min(b, t), Math.Max(l, r), Math.Max(b, t));

    public string TextOf(PdfObj? o) => U.Resolve(o) switch
    {
        PdfString s => s.Text(),
        PdfName n => n.Value,
        PdfStream st => PdfEncoding.DecodeText(F.Decode(st)),
        PdfNum n => PdfNum.Fmt(n.Value),
        _ => ""
    };

    /// <summary>
    /// An option may be an [export, display] pair, a one-item array or a plain value. The last two
    /// use the same text for both.
    /// </summary>
    public List<(string export, string display)> Options(int field)
    {
        var list = new List<(string, string)>();
        if (Inherited(field, "Opt") is not PdfArray opt) return list;
        foreach (var item in opt.Items)
        {
            var o = U.Resolve(item);
            if (o is PdfArray pair && pair.Count >= 2)
                list.Add((TextOf(pair[0]), TextOf(pair[1])));
            else if (o is PdfArray one && one.Count == 1)
            {
                var t = TextOf(one[0]);
                list.Add((t, t));
            }
            else
            {
                var t = TextOf(o);
                list.Add((t, t));
            }
        }

        return list;
    }

    /// <summary>
    /// Returns the first non-Off key in the normal appearances, then in the down appearances, then
    /// a non-Off AS, else null.
    /// </summary>
    public string? OnState(int widget)
    {
        var d = D(widget);
        if (U.Dict(d["AP"]) is { } ap && U.Resolve(ap["N"]) is PdfDict n)
            foreach (var k in n.Keys)
                if (k != "Off") return k;

        if (U.Dict(d["AP"]) is { } ap2 && U.Resolve(ap2["D"]) is PdfDict n2)
            foreach (var k in n2.Keys)
                if (k != "Off") return k;

        return d.NameOf("AS") is { } s && s != "Off" ? s : null;
    }

    /// <summary>
    /// A numeric state indexes Opt: state "1" with Opt ["a","b"] gives "b". Other states pass
    /// through.
    /// </summary>
    public string ExportOf(int field, string state)
    {
        if (Inherited(field, "Opt") is PdfArray opt && int.TryParse(state, out var i) && i >= 0 && i < opt.Count)
            return TextOf(opt[i]);
        return state;
    }

    /// <summary>
    /// Uses V, else the first non-Off AS among the widgets. The result is "Off" or the export
    /// value.
    /// </summary>
    public string ButtonValue(int field, IEnumerable<int> widgets)
    {
        var v = Inherited(field, "V")?.Name;
        if (v == null)
            foreach (var w in widgets)
            {
                var s = D(w).NameOf("AS");
                if (s != null && s != "Off")
                {
                    v = s;
                    break;
                }
            }

        return v is null or "Off" ? "Off" : ExportOf(field, v);
    }

    public List<string> ChoiceValues(int field)
    {
        if (Inherited(field, "V") is PdfArray a)
            return a.Items.Select(TextOf).Where(s => s.Length > 0).ToList();
        var s = TextOf(Inherited(field, "V"));
        return s.Length > 0 ? [s] : [];
    }

    /// <summary>
    /// Widgets are listed per terminal field, and fields keep the order in which their first widget
    /// appears.
    /// </summary>
    public List<(int Term, List<W> Widgets)> FieldGroups()
    {
        var result = new List<(int, List<W>)>();
        var byField = new Dictionary<int, List<W>>();
        foreach (var w in Widgets())
        {
            var t = TerminalField(w.Num);
            if (!byField.TryGetValue(t, out var list))
            {
                list = [];
                byField[t] = list;
                result.Add((t, list));
            }

            list.Add(w);
        }

        return result;
    }

    /// <summary>
    /// Only widgets with a field kind produce a record. ExportValues lists each distinct export of
    /// the widgets' on states once. Font size comes from the first widget's DA.
    /// </summary>
    public FormField? Read(int field, List<W> widgets)
    {
        if (Kind(field) is not { } kind) return null;
        var ff = Flags(field);
        var opts = Options(field);
        var widgetSet = new List<FormWidget>();
        var states = new List<string>();
        foreach (var w in widgets)
        {
            var (l, b, r, t) = Rect(w.Num);
            string? on = kind is FieldKind.CheckBox or FieldKind.Radio ? OnState(w.Num) ?? "Yes" : null;
            widgetSet.Add(new FormWidget(w.PageIndex, l, b, r, t, w.Num, on));
            if (on != null)
            {
                var export = ExportOf(field, on);
                if (!states.Contains(export)) states.Add(export);
            }
        }

        string value;
        List<string> values;
        switch (kind)
        {
            case FieldKind.CheckBox or FieldKind.Radio:
                value = ButtonValue(field, widgets.Select(w => w.Num));
                values = [value];
                break;
            case FieldKind.Dropdown or FieldKind.ListBox:
                values = ChoiceValues(field);
                value = values.FirstOrDefault() ?? "";
                break;
            case FieldKind.Signature or FieldKind.Button:
                value = "";
                values = [];
                break;
            default:
                value = TextOf(Inherited(field, "V"));
                values = [value];
                break;
        }

        var da = ParseDA(DA(widgets.Count > 0 ? widgets[0].Num : field));
        return new FormField
        {
            FullName = FullName(field),
            PartialName = PartialName(field),
            Kind = kind,
            Value = value,
            Values = values,
            Options = opts.Select(o => o.display).ToList(),
            OptionExports = opts.Select(o => o.export).ToList(),
            ExportValues = states,
            ReadOnly = (ff & FfReadOnly) != 0,
            Required = (ff & FfRequired) != 0,
            MaxLength = Inherited(field, "MaxLen")?.Number is > 0 and var n ? (int)n : null,
            FontSize = da.Size,
            Flags = ff,
            Tooltip = D(field)["TU"] is { } tu ? TextOf(tu) : null,
            ObjectNumber = field,
            Widgets = widgetSet
        };
    }

    public List<FormField> ReadAll() => FieldGroups().Select(g => Read(g.Term, g.Widgets)).Where(f => f != null).Cast<FormField>().ToList();

    /// <summary>
    /// The only base fonts BaseFontFor keeps; any other name is replaced by Helvetica.
    /// </summary>
    private static readonly string[] standardLatin =
    [
        "Helvetica", "Helvetica-Bold", "Helvetica-Oblique", "Helvetica-BoldOblique",
        "Times-Roman", "Times-Bold", "Times-Italic", "Times-BoldItalic",
        "Courier", "Courier-Bold", "Courier-Oblique", "Courier-BoldOblique"
    ];

    private static readonly string[] offWords = ["", "off", "no", "false", "0"];

    /// <summary>
    /// Trims and ignores case, so " No " counts as off.
    /// </summary>
    public static bool IsOffWord(string v) => offWords.Contains(v.Trim().ToLowerInvariant());

    /// <summary>
    /// Returns false for kinds this method does not handle, such as push buttons, signatures and
    /// unknown kinds.
    /// </summary>
    public bool SetValue(int field, List<W> widgets, string v)
    {
        switch (Kind(field))
        {
            case FieldKind.Text or FieldKind.MultilineText:
                Update(field, d => d["V"] = PdfString.Text(v));
                foreach (var w in widgets) Regenerate(w.Num);
                return true;

            case FieldKind.CheckBox:
            {
                string? state = null;
                foreach (var w in widgets)
                {
                    var on = OnState(w.Num) ?? "Yes";
                    if (on == v || ExportOf(field, on) == v)
                    {
                        state = on;
                        break;
                    }
                }

                // A value that is not an off word but matches no widget turns on the first widget
                // that has a state, or uses "Yes".
                if (state == null && !IsOffWord(v))
                    state = widgets.Select(w => OnState(w.Num)).FirstOrDefault(s => s != null) ?? "Yes";
                SetButtons(field, widgets, state);
                return true;
            }

            case FieldKind.Radio:
            {
                string? state = null;
                foreach (var w in widgets)
                {
                    var on = OnState(w.Num) ?? "Yes";
                    if (on == v || ExportOf(field, on) == v)
                    {
                        state = on;
                        break;
                    }
                }

                // A radio value that matches no widget turns every widget off.
                SetButtons(field, widgets, state);
                return true;
            }

            case FieldKind.Dropdown or FieldKind.ListBox:
            {
                var opts = Options(field);
                var export = v;
                var idx = opts.FindIndex(o => o.export == v);
                if (idx < 0)
                {
                    idx = opts.FindIndex(o => o.display == v);
                    if (idx >= 0) export = opts[idx].export;
                }

                Update(field, d =>
                {
                    if (v.Length == 0) d.Remove("V"); else d["V"] = PdfString.Text(export);
                    if (Kind(field) == FieldKind.ListBox && idx >= 0) d["I"] = new PdfArray(idx); else d.Remove("I");
                });
                foreach (var w in widgets) Regenerate(w.Num);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Appearances are ensured first so each widget has an on name. Widgets whose on name equals
    /// the state get it as AS; the rest get Off. V holds the state name, not its export value.
    /// </summary>
    private void SetButtons(int field, List<W> widgets, string? state)
    {
        foreach (var w in widgets) EnsureButtonAppearance(w.Num, OnState(w.Num) ?? "Yes", false);
        var on = widgets.Where(w => state != null && (OnState(w.Num) ?? "Yes") == state).ToList();
        foreach (var w in widgets.Except(on))
            Update(w.Num, d => d["AS"] = new PdfName("Off"));
        foreach (var w in on)
            Update(w.Num, d => d["AS"] = new PdfName(state!));
        Update(field, d => d["V"] = new PdfName(state ?? "Off"));
    }

    /// <summary>
    /// Handles an array held by reference, where the array object is replaced, and one held
    /// directly, where the owner is rewritten. Nothing is written when num is absent.
    /// </summary>
    public void RemoveFromArray(int owner, string key, int num)
    {
        var v = D(owner)[key];
        if (v is PdfRef r && U.Resolve(r) is PdfArray ra)
        {
            var kept = ra.Items.Where(i => i is not PdfRef rr || rr.Num != num).ToList();
            if (kept.Count != ra.Count) U.Set(r.Num, new PdfArray(kept));
            return;
        }

        if (v is PdfArray pa)
        {
            var kept = pa.Items.Where(i => i is not PdfRef rr || rr.Num != num).ToList();
            if (kept.Count != pa.Count)
                Update(owner, d => d[key] = new PdfArray(kept));
        }
    }

    public List<PdfObj> ArrayItems(PdfObj o) => (U.Resolve(o) as PdfArray)?.Items.ToList() ?? [];

    /// <summary>
    /// Removes the widget from its page's annotation list, then detaches it from the field tree.
    /// </summary>
    public void DeleteWidget(W w)
    {
        var annots = U.Annots(w.PageObj).Where(a => a is not PdfRef r || r.Num != w.Num).ToList();
        U.SetAnnots(w.PageObj, annots);
        DetachNode(w.Num);
    }

    private void DetachNode(int num, HashSet<int>? seen = null)
    {
        // A node already detached on this walk means the Parent chain loops back; it stops there.
        if (!(seen ??= []).Add(num)) return;
        // A parent left with no Kids is detached in turn, one level up at a time. A node with no
        // parent is removed from Fields and CO.
        if (ParentOf(num) is { } parent)
        {
            RemoveFromArray(parent, "Kids", num);
            if (ArrayItems(D(parent)["Kids"]).Count == 0) DetachNode(parent, seen);
        }
        else
        {
            RemoveFromFields(num);
        }
    }

    /// <summary>
    /// Collects the full name of every field that has a widget.
    /// </summary>
    public HashSet<string> UsedNames() => FieldGroups().Select(g => FullName(g.Term)).ToHashSet();
}
