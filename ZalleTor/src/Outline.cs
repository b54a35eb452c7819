using ZalleTor.Pdf;

namespace ZalleTor;

/// <summary>Reads and rewrites the PDF's bookmark tree (the sidebar's "Outline" tab).</summary>
public static class Outline
{
    /// <summary>The whole outline, pre-order. Empty when the catalog has no `/Outlines` or no entries.</summary>
    public static List<OutlineItem> Read(ZDocument doc) => Read(doc.File);
    public static List<OutlineItem> Read(PdfFile f)
    {
        var items = new List<OutlineItem>();
        var root = f.Dict(f.Catalog["Outlines"]);
        if (root is null) return items;
        var seen = new HashSet<int>();
        Walk(root["First"], items, 0);
        return items;

        // Sibling chain under first. Objects already visited are skipped, since bad files point /Next at an ancestor.
        void Walk(PdfObj? first, List<OutlineItem> into, int depth)
        {
            var obj = first;
            // Each pass claims the object number before reading it, so a /Next or /First that
            // loops back ends the chain. Depth stops at 32 so a bad file can't recurse without
            // bound.
            while (obj is PdfRef r && seen.Add(r.Num) && depth < 32)
            {
                var d = f.Dict(r);
                if (d is null) break;
                var it = new OutlineItem
                {
                    Title = f.Resolve(d["Title"]) is PdfString s ? s.Text() : "",
                    Open = (f.Num(d["Count"]) ?? 0) > 0,
                };
                // A direct /Dest wins. Otherwise only a GoTo action's /D is followed, and other
                // action types leave Page and Top null.
                var dest = d["Dest"]
                    ?? (f.Dict(d["A"]) is var a && a is not null && a.NameOf("S") == "GoTo" ? a["D"] : null);
                it.Page = ResolveDest(f, dest);
                it.Top = DestTop(f, dest);
                into.Add(it);
                Walk(d["First"], it.Children, depth + 1);
                obj = d["Next"];
            }
        }
    }

    /// <summary>Zero-based page index for a destination (explicit array, a named destination, or an action target); null when it can't be followed.</summary>
    public static int? ResolveDest(PdfFile f, PdfObj? dest)
    {
        var a = DestArray(f, dest);
        if (a is null || a.Count == 0) return null;
        var t = a[0];
        if (t is PdfRef r)
        {
            // An explicit destination names the page object, so the index is its position in the
            // page list. A reference to a non-page object gives null.
            var i = f.Pages.ToList().IndexOf(r.Num);
            return i < 0 ? null : i;
        }
        // Some files put a bare page number here instead of a reference. It is taken as already
        // zero-based.
        if (t.Number is double n) return (int)n;
        return null;
    }

    /// <summary>The y an outline item scrolls to, for destinations that carry one (XYZ top, FitH, FitBH).</summary>
    static double? DestTop(PdfFile f, PdfObj? dest)
    {
        var a = DestArray(f, dest);
        if (a is null || a.Count < 2) return null;
        return a[1].Name switch
        {
            "XYZ" when a.Count >= 4 => f.Num(a[3]),  // [dest, /XYZ, left, top, zoom]
            "FitH" or "FitBH" when a.Count >= 3 => f.Num(a[2]),
            _ => null
        };
    }

    /// <summary>A destination (explicit array, named string, or a `/Dests`/`/Names` name) to its `/D`-style array.</summary>
    static PdfArray? DestArray(PdfFile f, PdfObj? dest)
    {
        var v = f.Resolve(dest);
        if (v is PdfArray a) return a;
        if (v is PdfDict d && f.Resolve(d["D"]) is PdfArray da) return da;  // a GoTo action's target
        // Named destinations may be a name or a byte string. Both are compared as Latin-1 text, so
        // string keys match byte for byte.
        string? name = v is PdfName n ? n.Value : v is PdfString s ? PdfEncoding.Latin1(s.Bytes) : null;
        if (name is null) return null;
        var legacy = f.Dict(f.Catalog["Dests"]);
        // The older /Dests dictionary is checked before the /Names tree. A name in both resolves
        // through /Dests.
        if (legacy is not null && legacy[name] is { } ld) return DestArray(f, ld);
        var names = f.Dict(f.Dict(f.Catalog["Names"])?["Dests"]);
        var hit = names is null ? null : LookupName(f, names, name, 0);
        // The hit may itself be a dict with /D or another name, so it goes back through DestArray
        // rather than being returned as is.
        return hit is null ? null : DestArray(f, hit);
    }

    static PdfObj? LookupName(PdfFile f, PdfDict node, string name, int depth)
    {
        // A name tree: each node is either a /Kids branch or a sorted /Names leaf (key, dict pairs).
        if (depth > 32) return null;
        // Leaves are scanned linearly rather than by the sort order. A trailing odd key with no
        // value is skipped by the i + 1 bound.
        var names = f.Array(node["Names"]);
        if (names is not null)
            for (int i = 0; i + 1 < names.Count; i += 2)
                if (f.Resolve(names[i]) is PdfString s && PdfEncoding.Latin1(s.Bytes) == name)
                    return names[i + 1];
        var kids = f.Array(node["Kids"]);
        if (kids is not null)
            foreach (var k in kids.Items)
                if (f.Dict(k) is { } kd && LookupName(f, kd, name, depth + 1) is { } hit)
                    return hit;
        return null;
    }

    /// <summary>Replaces the document's bookmark tree. Old objects stay in the file and simply go unreferenced.</summary>
    public static byte[] Write(byte[] pdf, IReadOnlyList<OutlineItem> items)
    {
        var u = new PdfUpdate(pdf);
        Write(u, items);
        return u.ToBytes();
    }

    /// <summary>The same, against an open <see cref="PdfUpdate"/> so it can share one trailer with other block writes. Pass <paramref name="pageObjects"/> when a pending page reorder hasn't been committed yet.</summary>
    public static void Write(PdfUpdate u, IReadOnlyList<OutlineItem> items, IReadOnlyList<int>? pageObjects = null)
    {
        var catalog = u.EditableCatalog();
        // An empty list removes the outline entirely. PageMode UseOutlines is dropped too, so a
        // viewer doesn't open an empty bookmark panel.
        if (items.Count == 0)
        {
            catalog.Remove("Outlines");
            if (catalog.NameOf("PageMode") == "UseOutlines") catalog.Remove("PageMode");
            u.Set(u.File.Root, catalog);
            return;
        }
        int rootObj = u.Reserve();
        // Page indices map to object numbers through this list. With a pending reorder, the
        // committed page list would point bookmarks at the old positions.
        var pages = pageObjects ?? u.File.Pages;
        var (first, last, count) = AddLevel(items, rootObj);
        u.Set(rootObj, new PdfDict
        {
            ["Type"] = new PdfName("Outlines"), ["First"] = new PdfRef(first, 0),
            ["Last"] = new PdfRef(last, 0), ["Count"] = new PdfNum(count),
        });
        catalog["Outlines"] = new PdfRef(rootObj, 0);
        u.Set(u.File.Root, catalog);

        // Objects are reserved before their links exist, so each pass reserves all of its
        // level's numbers and then points siblings at the reservations.
        (int First, int Last, int Count) AddLevel(IReadOnlyList<OutlineItem> list, int parent)
        {
            // All siblings are reserved up front, so item i can link /Next to i+1 before i+1 is
            // written.
            var objs = list.Select(_ => u.Reserve()).ToList();
            int descendants = 0;
            for (int i = 0; i < list.Count; i++)
            {
                var it = list[i];
                var d = new PdfDict
                {
                    ["Title"] = PdfString.Text(it.Title),
                    ["Parent"] = new PdfRef(parent, 0),
                };
                if (i > 0) d["Prev"] = new PdfRef(objs[i - 1], 0);
                if (i < list.Count - 1) d["Next"] = new PdfRef(objs[i + 1], 0);
                // An out-of-range or null page writes no /Dest. The item is kept as a title-only
                // bookmark.
                if (it.Page is int pg && pg >= 0 && pg < pages.Count)
                    d["Dest"] = it.Top is double y
                        ? new PdfArray(new PdfObj[] { new PdfRef(pages[pg], 0), new PdfName("XYZ"), PdfNull.Instance, new PdfNum(y), PdfNull.Instance })
                        : new PdfArray(new PdfObj[] { new PdfRef(pages[pg], 0), new PdfName("Fit") });
                // Count includes every visible item: each sibling counts 1, plus an open child's
                // visible total. Three siblings, one open with 2 visible children, gives 5.
                descendants++;
                if (it.Children.Count > 0)
                {
                    var (cf, cl, cn) = AddLevel(it.Children, objs[i]);
                    d["First"] = new PdfRef(cf, 0);
                    d["Last"] = new PdfRef(cl, 0);
                    // The magnitude is the child level's visible count. Only an open item adds it
                    // to the parent's total.
                    d["Count"] = new PdfNum(it.Open ? cn : -cn);  // negative: shown collapsed
                    if (it.Open) descendants += cn;
                }
                u.Set(objs[i], d);
            }
            // The list is never empty here. The root call is guarded by the Count check, and
            // recursion only runs when Children.Count > 0.
            return (objs[0], objs[^1], descendants);
        }
    }

    /// <summary>Pre-order flatten, carrying depth.</summary>
    public static IEnumerable<(int Depth, OutlineItem Item)> Flatten(IEnumerable<OutlineItem> items, int depth = 0)
    {
        foreach (var it in items)
        {
            yield return (depth, it);
            foreach (var c in Flatten(it.Children, depth + 1)) yield return c;
        }
    }

    /// <summary>Rewrites every node's zero-based <see cref="OutlineItem.Page"/> through <paramref name="map"/> (null = that page is gone), for after a page reorder. Non-mutating.</summary>
    public static List<OutlineItem> Remap(IEnumerable<OutlineItem> items, Func<int, int?> map) =>
        items.Select(it => new OutlineItem
        {
            Title = it.Title,
            Page = it.Page is { } p ? map(p) : null,
            Top = it.Top,
            Open = it.Open,
            Children = [.. Remap(it.Children, map)],
        }).ToList();
}
