namespace ZalleTor.Pdf;

/// <summary>
/// Copy objects (and their graphs) from one parsed document into another, and wrap a page as a
/// Form XObject.
/// </summary>
public static class Graft
{
    /// <summary>Deep-copy <paramref name="obj"/> into <paramref name="dst"/>, remapping refs.
    /// The update allocates the new object numbers; the source file resolves the refs whose
    /// targets are copied.</summary>
    public static PdfObj CopyInto(PdfUpdate dst, PdfFile src, PdfObj obj, Dictionary<int, int> map)
    {
        switch (obj)
        {
            case PdfRef r:
                // The map keys source object numbers to new ones, so shared objects are copied
                // once.
                if (map.TryGetValue(r.Num, out var existing)) return new PdfRef(existing, 0);
                int nn = dst.Reserve();
                // This is recorded before recursing, so a cycle back to this object reuses nn
                // instead of looping.
                map[r.Num] = nn;
                var target = src.Get(r.Num);
                // A missing target still gets a null object, so the returned ref points at
                // something.
                if (target == null) { dst.Set(nn, PdfNull.Instance); return new PdfRef(nn, 0); }
                dst.Set(nn, CopyInto(dst, src, target, map));
                return new PdfRef(nn, 0);
            case PdfArray a:
                return new PdfArray(a.Items.Select(i => CopyInto(dst, src, i, map)).ToList());
            case PdfStream s:
                // Only the dictionary is remapped. The stream bytes are carried over as they are.
                return new PdfStream((PdfDict)CopyInto(dst, src, s.Dict, map), s.Raw);
            case PdfDict d:
            {
                var nd = new PdfDict();
                foreach (var kv in d.Entries)
                    if (kv.Key != "Parent")   // don't let a page drag its parent tree in
                        nd[kv.Key] = CopyInto(dst, src, kv.Value, map);
                return nd;
            }
            default:
                return obj;   // numbers, names, strings, true/false/null are immutable
        }
    }

    /// <summary>Wrap a source page as a Form XObject (for N-up imposition): the MediaBox becomes
    /// the BBox, the page resources are copied across and the content is stored compressed.</summary>
    public static PdfRef AsForm(PdfUpdate dst, byte[] pdf, int index = 0)
    {
        var f = new PdfFile(pdf);
        int pn = f.Pages[index];
        // The map is per call, so a second call copies shared objects again.
        var map = new Dictionary<int, int>();
        var res = f.PageResources(pn);
        var box = f.PageBox(pn, "MediaBox");
        var content = f.PageContent(pn);
        var d = new PdfDict
        {
            ["Type"] = new PdfName("XObject"),
            ["Subtype"] = new PdfName("Form"),
            ["BBox"] = new PdfArray(new[] { box[0], box[1], box[2], box[3] }),
            ["Resources"] = CopyInto(dst, f, res, map),
        };
        return dst.Add(PdfStream.Compressed(content, d));
    }

    /// <summary>
    /// Copy a source page's content INLINE (no Form XObject) with all of its resources renamed
    /// into a collision-free namespace and merged into the given resources dict.
    /// </summary>
    public static byte[] Inline(PdfUpdate dst, byte[] pdf, PdfDict resources, int index = 0)
    {
        var f = new PdfFile(pdf);
        int pn = f.Pages[index];
        var map = new Dictionary<int, int>();
        var res = f.PageResources(pn);
        var content = f.PageContent(pn);
        // The leading letter keeps the name from starting with a digit. Random.Next is
        // non-negative, so the base-36 part has no sign.
        var prefix = "Z" + Radix.ToString(Random.Shared.Next(), 36);
        var renamed = new Dictionary<string, string>();
        foreach (var cat in new[] { "Font", "ColorSpace", "ExtGState", "XObject", "Pattern", "Shading", "Properties" })
        {
            var sub = f.Dict(res[cat]);
            if (sub == null || sub.Count == 0) continue;
            // Existing entries of the target category are kept, and the merged dictionary is
            // stored back directly.
            var merged = dst.Dict(resources[cat])?.Clone() ?? new PdfDict();
            foreach (var kv in sub.Entries)
            {
                // The same key in two categories maps to the same prefixed name, which keeps the
                // content rename consistent.
                renamed[kv.Key] = prefix + kv.Key;
                merged[prefix + kv.Key] = CopyInto(dst, f, kv.Value, map);
            }
            resources[cat] = merged;
        }
        return ContentText.RenameNames(content, renamed);
    }
}

public static class Radix
{
    public static string ToString(int v, int radix)
    {
        // The loop below emits nothing for 0.
        if (v == 0) return "0";
        const string digits = "0123456789abcdefghijklmnopqrstuvwxyz";
        var sb = new System.Text.StringBuilder();
        // For example, 35 gives "z" and 36 gives "10".
        for (uint n = (uint)v; n > 0; n /= (uint)radix) sb.Insert(0, digits[(int)(n % (uint)radix)]);
        return sb.ToString();
    }
}
