using System.Runtime.InteropServices;
using System.Text;
using PdfSharp.Fonts;

namespace ZalleTor;

/// Reads the Windows font folders directly (parsing the names and locating the outlines) and hands them to the renderer.
/// The document's Helvetica / Times / Courier names are mapped onto Arial / Times New Roman / Courier New.
public sealed class WindowsFonts : IFontResolver
{
    /// <summary>
    /// There is one shared instance; the font folders are scanned once, when it is created.
    /// </summary>
    public static readonly WindowsFonts Instance = new();

    /// Family name -> faces (regular / bold / italic / bold-italic)
    private readonly Dictionary<string, List<Face>> byFamily = new(StringComparer.OrdinalIgnoreCase);
    /// faceName handed to the renderer -> the face
    private readonly Dictionary<string, Face> byKey = [];
    /// faceName -> file bytes (the extracted one if it's a collection)
    private readonly Dictionary<string, byte[]> data = [];

    private sealed record Face(string Family, string Style, bool Bold, bool Italic, string Path, int Index);

    private WindowsFonts()
    {
        var dirs = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts"),
        }.Where(Directory.Exists);
        foreach (var dir in dirs)
            foreach (var f in Directory.EnumerateFiles(dir))
                if (Path.GetExtension(f).ToLowerInvariant() is ".ttf" or ".ttc" or ".otf")
                    try { Index(f); } catch { }
    }

    /// Parse the names and weight / style flags of the font to see which family and style it has
    /// - one file (.ttf / .otf) is one face, a .ttc is a bundle of several - and keep it only if it has 'glyf' (outlines),
    /// since PdfSharp doesn't embed CFF (.otf) fonts.
    private void Index(string path)
    {
        using var fs = File.OpenRead(path);
        byte[] head = new byte[12];
        if (fs.Read(head, 0, 12) < 12) return;
        List<long> offsets = [];
        // A collection starts with the tag 'ttcf', followed by its face count at byte 8 and one
        // 32-bit offset per face from byte 12.
        if (head[0] == 't' && head[1] == 't' && head[2] == 'c' && head[3] == 'f')
        {
            int n = BE32(head, 8); byte[] tab = new byte[4 * n]; fs.ReadExactly(tab);
            for (int i = 0; i < n; i++) offsets.Add((uint)BE32(tab, 4 * i));
        }
        else offsets.Add(0);
        for (int fi = 0; fi < offsets.Count; fi++)
        {
            var t = Tables(fs, offsets[fi]);
            if (!t.ContainsKey("glyf") || !t.TryGetValue("name", out var nm)) continue;
            var (family, style, typo, sub) = Names(fs, nm.off, nm.len);
            // Prefer the typographic family (name ID 16) so weight variants group under one
            // family; the legacy family name is also registered below.
            string fam = typo ?? family;
            if (fam == null) continue;
            bool bold = false, italic = false;
            if (t.TryGetValue("head", out var h))
            { var b = Read(fs, h.off + 44, 2); int mac = (b[0] << 8) | b[1]; bold = (mac & 1) != 0; italic = (mac & 2) != 0; }
            var nameSt = (sub ?? style ?? "Regular").ToLowerInvariant();
            // Style words in the name can only turn the flags on, never off, so they add to
            // macStyle rather than replace it.
            if (nameSt.Contains("bold") || nameSt.Contains("black") || nameSt.Contains("heavy")) bold = true;
            if (nameSt.Contains("italic") || nameSt.Contains("oblique")) italic = true;
            // An index of -1 marks a standalone file (its face starts at byte 0); GetFont only cuts
            // a face out of a collection, where the index is 0 or higher.
            var face = new Face(fam, sub ?? style ?? "Regular", bold, italic, path, offsets[fi] > 0 ? fi : -1);
            if (!byFamily.TryGetValue(fam, out var l)) byFamily[fam] = l = [];
            l.Add(face);
            // Register the face again under its legacy family name so lookups by either name find
            // it.
            if (family != null && !family.Equals(fam, StringComparison.OrdinalIgnoreCase))
            { if (!byFamily.TryGetValue(family, out l)) byFamily[family] = l = []; l.Add(face with { Family = family }); }
        }
    }

    private static Dictionary<string, (long off, int len)> Tables(FileStream fs, long at)
    {
        var h = Read(fs, at, 12); int n = (h[4] << 8) | h[5];
        var b = Read(fs, at + 12, 16 * n);
        var d = new Dictionary<string, (long, int)>();
        // Offsets are cast through uint so values at or above 2^31 stay positive as long.
        for (int i = 0; i < n; i++) d[Encoding.ASCII.GetString(b, 16 * i, 4)] = ((uint)BE32(b, 16 * i + 8), BE32(b, 16 * i + 12));
        return d;
    }

    private static (string family, string subfamily, string typoFamily, string typoSub) Names(FileStream fs, long off, int len)
    {
        // Read at most 1 MiB of the name table.
        var t = Read(fs, off, Math.Min(len, 1 << 20));
        int count = (t[2] << 8) | t[3], strOff = (t[4] << 8) | t[5];
        string NameString(int id)
        {
            string? best = null;
            for (int i = 0; i < count; i++)
            {
                int r = 6 + 12 * i; if (r + 12 > t.Length) break;
                int platform = (t[r] << 8) | t[r + 1], encoding = (t[r + 2] << 8) | t[r + 3], lang = (t[r + 4] << 8) | t[r + 5];
                int nameId = (t[r + 6] << 8) | t[r + 7], len = (t[r + 8] << 8) | t[r + 9], so = (t[r + 10] << 8) | t[r + 11];
                // Skip records whose text would run past the bytes read.
                if (nameId != id || strOff + so + len > t.Length) continue;
                // Windows platform strings are UTF-16BE. US English (0x409) wins at once;
                // otherwise the first Windows or Mac (Latin-1) string is kept.
                if (platform == 3 && (encoding == 1 || encoding == 0 || encoding == 10))
                { var s = Encoding.BigEndianUnicode.GetString(t, strOff + so, len); if (lang == 0x409) return s; best ??= s; }
                else if (platform == 1) best ??= Encoding.Latin1.GetString(t, strOff + so, len);
            }
            return best;
        }
        return (NameString(1), NameString(2), NameString(16), NameString(17));
    }

    private static byte[] Read(FileStream fs, long at, int len)
    { fs.Position = at; var b = new byte[len]; int got = 0; while (got < len) { int r = fs.Read(b, got, len - got); if (r <= 0) break; got += r; } return b; }
    private static int BE32(byte[] b, int i) => (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];

    public bool Has(string family) => byFamily.ContainsKey(family);
    public IEnumerable<string> Families => byFamily.Keys.OrderBy(k => k);

    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        if (!byFamily.TryGetValue(familyName, out var faces))
        {
            // the aliases the document uses
            string? alias = familyName.ToLowerInvariant() switch
            {
                "helvetica" or "helvetica neue" or "sans-serif" => "Arial",
                "times" or "serif" or "times-roman" => "Times New Roman",
                "monospace" or "courier" => "Courier New",
                _ => null,
            };
            if (alias == null || !byFamily.TryGetValue(alias, out faces))
                if (!byFamily.TryGetValue("Arial", out faces) && !byFamily.TryGetValue("Segoe UI", out faces))
                    return null;
        }
        // exact hit, and NOT a weight variant like "Arial Narrow" (beware: Bahnschrift has e.g. a SemiLight...a SemiBold face)
        var exact = faces.FirstOrDefault(f => f.Bold == isBold && f.Italic == isItalic && IsPlainWeight(f.Style, isBold))
                 ?? faces.FirstOrDefault(f => f.Bold == isBold && f.Italic == isItalic);
        if (exact != null) return Info(exact, false, false);
        // no style match: take the regular face, and if bold was asked, stamp bold onto it ourselves
        var plain = faces.FirstOrDefault(f => !f.Bold && !f.Italic && IsPlainWeight(f.Style, false)) ?? faces.FirstOrDefault(f => !f.Bold && !f.Italic) ?? faces[0];
        var boldF = faces.FirstOrDefault(f => f.Bold && !f.Italic);
        // A bold-italic request with no matching face uses the bold face with simulated italic.
        if (isBold && isItalic && boldF != null) return Info(boldF, false, true);
        var italicF = faces.FirstOrDefault(f => !f.Bold && f.Italic);
        if (isItalic && !isBold && italicF != null) return Info(italicF, false, false);
        // Bold or italic is simulated only where the chosen face lacks it.
        return Info(plain, isBold && !plain.Bold, isItalic && !plain.Italic);
    }

    /// Heuristic: does the style name point at a weight or width variant rather than the plain face.
    private static bool IsPlainWeight(string style, bool bold)
    {
        string s = style.ToLowerInvariant();
        // Any of these words marks a weight or width variant, such as SemiBold or Narrow.
        foreach (var bad in new[] { "light", "thin", "semi", "demi", "medium", "black", "heavy", "condensed", "narrow", "extra", "ultra" })
            if (s.Contains(bad)) return false;
        return true;
    }

    private FontResolverInfo Info(Face f, bool simBold, bool simItalic)
    {
        // Path plus index names each face uniquely. byKey is filled here so that GetFont can later
        // find the face from the key the renderer passes back.
        string key = f.Path + "#" + f.Index;
        byKey[key] = f;
        return new FontResolverInfo(key, simBold, simItalic);
    }

    public byte[]? GetFont(string faceName)
    {
        // The lock guards the cache, so each face's bytes are read and cut at most once.
        lock (data)
        {
            if (data.TryGetValue(faceName, out var b)) return b;
            if (!byKey.TryGetValue(faceName, out var f)) return null;
            var file = File.ReadAllBytes(f.Path);
            b = f.Index < 0 ? file : CutFromCollection(file, f.Index);
            data[faceName] = b;
            return b;
        }
    }

    /// PdfSharp reads single fonts, so the right face of a .ttc is cut out as its own little font again.
    private static byte[] CutFromCollection(byte[] ttc, int index)
    {
        // The start of this face's table directory, taken from the collection's offset list.
        int off = BE32(ttc, 12 + 4 * index);
        int n = (ttc[off + 4] << 8) | ttc[off + 5];
        int hdr = 12 + 16 * n;
        var tabs = new List<(byte[] rec, int off, int len)>();
        for (int i = 0; i < n; i++)
        {
            int p = off + 12 + 16 * i;
            tabs.Add((ttc[p..(p + 16)], BE32(ttc, p + 8), BE32(ttc, p + 12)));
        }
        // Each table is padded to a 4-byte boundary; for example, a 10-byte table takes 12.
        var outp = new byte[hdr + tabs.Sum(t => (t.len + 3) & ~3)];
        Array.Copy(ttc, off, outp, 0, 12);
        int pos = hdr;
        for (int i = 0; i < n; i++)
        {
            var (rec, o, l) = tabs[i];
            Array.Copy(rec, 0, outp, 12 + 16 * i, 16);
            // Point the copied record at the table's new position, written big-endian.
            outp[12 + 16 * i + 8] = (byte)(pos >> 24); outp[12 + 16 * i + 9] = (byte)(pos >> 16); outp[12 + 16 * i + 10] = (byte)(pos >> 8); outp[12 + 16 * i + 11] = (byte)pos;
            Array.Copy(ttc, o, outp, pos, Math.Min(l, ttc.Length - o));
            pos += (l + 3) & ~3;
        }
        return outp;
    }
}
