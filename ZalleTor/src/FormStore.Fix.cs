/*
 * Reads, repairs and rebuilds the form dictionary (AcroForm) of a PDF through the shared update
 * object. EnsureAcroForm first rewrites name-valued DA entries as strings. When asked, it then
 * repairs appearances and merges loose radio widgets into groups. Next it rebuilds the Fields list
 * from the widgets found on pages, fills in default font resources and a default DA, and writes
 * the dictionary back only if it changed. Each edit goes to the AcroForm's own object when the
 * catalog references it indirectly, and otherwise replaces it inside the catalog.
 */
using ZalleTor.Pdf;

namespace ZalleTor;

internal sealed partial class FormStore
{
    /// <summary>
    /// With no widgets the form dictionary is dropped, unless it carries XFA. Otherwise the
    /// dictionary is rebuilt on a clone, so that acro keeps the old state for the no-change check
    /// at the end.
    /// </summary>
    public void EnsureAcroForm(bool repair)
    {
        FixDANames();
        if (repair) Repair();
        var widgets = Widgets();
        var acro = AcroForm;
        // An empty form still keeps an AcroForm that holds XFA data, because that data may define
        // the form on its own. The method returns before any rebuilding.
        if (widgets.Count == 0)
        {
            if (Catalog["AcroForm"] != null && acro?["XFA"] == null)
                Update(F.Root, c => c.Remove("AcroForm"));
            return;
        }

        var a = acro?.Clone() ?? new PdfDict();
        var fields = new List<PdfObj>();
        var seen = new HashSet<int>();
        // Existing Fields entries keep their order. Only references to dictionary objects survive,
        // and a number seen twice is dropped.
        foreach (var item in ArrayItems(a["Fields"]))
            if (item is PdfRef r && IsDict(r.Num) && seen.Add(r.Num)) fields.Add(r);
        foreach (var w in widgets)
        {
            // Each widget contributes the top of its Parent chain, and only if that node has FT or
            // T. The shared seen set stops a root already in Fields, or reached from several
            // widgets, from being listed twice.
            var term = TopField(w.Num);
            var d = D(term);
            if ((d.Has("FT") || d.Has("T")) && seen.Add(term))
                fields.Add(new PdfRef(term, 0));
        }

        a["Fields"] = new PdfArray(fields);
        // DR and its Font dictionary are cloned before editing, and only the missing Helv or ZaDb
        // entries are added. Existing font entries stay untouched.
        var dr = U.Dict(a["DR"])?.Clone() ?? new PdfDict();
        var fonts = U.Dict(dr["Font"])?.Clone() ?? new PdfDict();
        if (!fonts.Has("Helv"))
            fonts["Helv"] = Type1("Helvetica");
        if (!fonts.Has("ZaDb"))
            fonts["ZaDb"] = new PdfDict
            {
                ["Type"] = new PdfName("Font"), ["Subtype"] = new PdfName("Type1"),
                ["BaseFont"] = new PdfName("ZapfDingbats")
            };
        dr["Font"] = fonts;
        a["DR"] = dr;
        // A DA stored as a name keeps its text but becomes a string. Anything else falls back to
        // "/Helv 0 Tf 0 g", which means auto size in black.
        if (U.Resolve(a["DA"]) is not PdfString)
        {
            var da = U.Resolve(a["DA"]);
            a["DA"] = new PdfString(PdfEncoding.Latin1((da as PdfName)?.Value ?? "/Helv 0 Tf 0 g"));
        }

        // The text forms are compared so that a form that is already correct causes no write.
        if (acro != null && a.ToString() == acro.ToString()) return;
        if (Catalog["AcroForm"] is PdfRef acroRef)
            U.Set(acroRef.Num, a);
        else
            Update(F.Root, c => c["AcroForm"] = a);
    }

    /// <summary>
    /// Walks every widget and its whole Parent chain, turning each name-valued DA into a Latin-1
    /// string. The seen set is shared across widgets, so each node is visited once and a looping
    /// chain ends.
    /// </summary>
    private void FixDANames()
    {
        var seen = new HashSet<int>();
        foreach (var w in Widgets())
            for (int? cur = w.Num; cur != null && seen.Add(cur.Value); cur = ParentOf(cur.Value))
                if (D(cur.Value)["DA"] is PdfName n)
                    Update(cur.Value, d => d["DA"] = new PdfString(PdfEncoding.Latin1(n.Value)));
    }

    /// <summary>
    /// GroupRadios runs before the appearance loop, so the widgets it regroups are already
    /// classified as radio kids. NeedAppearances is read once before the loop and then removed from
    /// the form, because the appearances have just been built.
    /// </summary>
    private void Repair()
    {
        GroupRadios();
        var needsNa = U.Resolve(AcroForm?["NeedAppearances"]) is PdfBool { Value: true };

        foreach (var w in Widgets())
        {
            var kind = Kind(TerminalField(w.Num));
            switch (kind)
            {
                // Buttons only get appearances built when they lack an on state, since force is
                // false. The on name comes from the existing appearance or AS, else "Yes".
                case FieldKind.CheckBox or FieldKind.Radio:
                    EnsureButtonAppearance(w.Num, OnState(w.Num) ?? "Yes", false);
                    break;
                // Text and choice widgets are rebuilt when the file asks for new appearances, or
                // when they have no normal appearance at all.
                case FieldKind.Text or FieldKind.MultilineText or FieldKind.Dropdown or FieldKind.ListBox:
                    if (!needsNa && HasNormal(w.Num)) break;
                    Regenerate(w.Num);
                    break;
                case FieldKind.Signature:
                    if (!HasNormal(w.Num)) Regenerate(w.Num);
                    break;
            }
        }

        var acro = Catalog["AcroForm"];
        if (!needsNa || acro == null) return;
        switch (acro)
        {
            case PdfRef r:
                Update(r.Num, d => d.Remove("NeedAppearances"));
                break;
            default:
                Update(F.Root, c =>
                {
                    var dict = U.Dict(c["AcroForm"]).Clone();
                    dict.Remove("NeedAppearances");
                    c["AcroForm"] = dict;
                });
                break;
        }
    }

    /// <summary>
    /// Top-level radio widgets that carry their own T and have no parent are grouped by partial
    /// name. Only groups of two or more become real fields. For example, three widgets each named
    /// "size" become kids of one new "size" field.
    /// </summary>
    private void GroupRadios()
    {
        foreach (var group in Widgets()
                     .Where(w => D(w.Num).Has("T") && ParentOf(w.Num) == null &&
                                 Kind(w.Num) == FieldKind.Radio)
                     .GroupBy(w => PartialName(w.Num))
                     .Where(g => g.Count() >= 2))
        {
            var nums = group.Select(w => w.Num).ToList();
            // The group value is the first widget whose AS is not Off, or the first whose V names
            // its own on state. Otherwise it is Off.
            var state = "Off";
            foreach (var n in nums)
            {
                var v = D(n)["V"]?.Name;
                var s = D(n).NameOf("AS");
                if (s != null && s != "Off") { state = s; break; }
                if (v != null && v != "Off" && v == OnState(n)) { state = v; break; }
            }

            // The new parent takes the first widget's inherited flags plus the radio and
            // no-toggle-off bits. It is not added to Fields here; EnsureAcroForm picks it up
            // afterwards through TopField.
            var parent = U.Add(new PdfDict
            {
                ["FT"] = new PdfName("Btn"),
                ["Ff"] = new PdfNum(Flags(nums[0]) | FfRadio | FfNoToggleOff),
                ["T"] = PdfString.Text(group.Key),
                ["V"] = new PdfName(state),
                ["Kids"] = new PdfArray(nums.Select(n => new PdfRef(n, 0)))
            });
            // Existing on-state names are collected first so that generated names cannot collide
            // with them.
            var onStates = nums.Select(OnState).Where(s => s != null).ToHashSet();
            foreach (var n in nums)
            {
                // Each widget leaves Fields and CO and loses its field keys, so it now inherits
                // them from the parent.
                RemoveFromFields(n);
                Update(n, d =>
                {
                    foreach (var key in new[] { "T", "FT", "Ff", "V", "TU" }) d.Remove(key);
                    d["Parent"] = parent;
                });
                // A widget without any on state gets the lowest free ChoiceN name: if Choice1 is
                // taken, it gets Choice2. Its appearance is then forcibly rebuilt under that name.
                if (OnState(n) == null)
                {
                    var i = 1;
                    while (onStates.Contains($"Choice{i}")) i++;
                    onStates.Add($"Choice{i}");
                    EnsureButtonAppearance(n, $"Choice{i}", true);
                }
            }
        }
    }

    /// <summary>
    /// Wraps one widget in a new radio parent and returns the parent's object number. T and V move
    /// to the parent, defaulting to "Group" and Off. TU moves only when present.
    /// </summary>
    public int SplitRadio(int widget)
    {
        var wd = D(widget);
        var parent = U.Add(new PdfDict
        {
            ["FT"] = new PdfName("Btn"),
            ["Ff"] = new PdfNum(Flags(widget) | FfRadio | FfNoToggleOff),
            ["T"] = wd["T"] ?? PdfString.Text("Group"),
            ["V"] = wd["V"] ?? new PdfName("Off"),
            ["Kids"] = new PdfArray([new PdfRef(widget, 0)])
        });
        var tu = wd["TU"];
        if (tu != null) Update(parent.Num, p => p["TU"] = tu);
        RemoveFromFields(widget);
        Update(widget, x =>
        {
            foreach (var key in new[] { "T", "FT", "Ff", "V", "TU" }) x.Remove(key);
            x["Parent"] = parent;
        });
        return parent.Num;
    }

    /// <summary>
    /// Removes XFA from the form dictionary, through the same indirect-or-inline split as
    /// elsewhere. It also removes the catalog's NeedsRendering flag, so only the AcroForm fields
    /// remain to describe the form.
    /// </summary>
    public void DropXfa()
    {
        if (AcroForm?["XFA"] == null) return;
        if (Catalog["AcroForm"] is PdfRef r)
            Update(r.Num, d => d.Remove("XFA"));
        else
            Update(F.Root, c =>
            {
                var d = U.Dict(c["AcroForm"]).Clone();
                d.Remove("XFA");
                c["AcroForm"] = d;
            });
        if (Catalog.Has("NeedsRendering"))
            Update(F.Root, c => c.Remove("NeedsRendering"));
    }

    /// <summary>
    /// Drops every direct reference to num from Fields and CO. Indirect form dictionaries are
    /// edited through RemoveFromArray. Inline ones are cloned and written back into the catalog
    /// only if something was removed.
    /// </summary>
    public void RemoveFromFields(int num)
    {
        var acro = Catalog["AcroForm"];
        if (acro == null) return;
        if (acro is PdfRef r)
        {
            RemoveFromArray(r.Num, "Fields", num);
            RemoveFromArray(r.Num, "CO", num);
            return;
        }

        if (U.Dict(acro) is not { } d) return;
        var copy = d.Clone();
        var changed = false;
        foreach (var key in new[] { "Fields", "CO" })
            if (U.Resolve(copy[key]) is PdfArray a && a.Items.Any(i => i is PdfRef ir && ir.Num == num))
            {
                copy[key] = new PdfArray(a.Items.Where(i => i is not PdfRef ir || ir.Num != num));
                changed = true;
            }

        if (changed) Update(F.Root, c => c["AcroForm"] = copy);
    }

    /// <summary>
    /// Uses the DA inherited up the widget's chain first, then the form-wide DA, then a default.
    /// String values are decoded as Latin-1.
    /// </summary>
    public string DA(int widget) => (Inherited(widget, "DA") ?? U.Resolve(AcroForm?["DA"])) switch
    {
        PdfString s => PdfEncoding.Latin1(s.Bytes),
        PdfName n => n.Value,
        _ => "/Helv 0 Tf 0 g"
    };
}
