/*
 * Reads, creates and edits PDF annotations, either on a ZDocument or on raw PDF bytes. Reading
 * walks each page's /Annots array and turns every annotation dictionary into an AnnotInfo through
 * Read, which then feeds listing, lookup, hit testing and the comment summary. Creation and
 * editing go through a PdfUpdate: Build turns an AnnotSpec into an annotation dictionary,
 * Appearance draws its /AP /N form XObject, and the update is serialized back to bytes. SetRect
 * and Restyle reread an annotation with Read, turn it back into a spec with SpecFrom and redraw
 * it, so the reading and building paths must stay consistent for each kind. A shared PdfSharp
 * measuring context, guarded by a lock, serves Unicode text measurement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using ZalleTor.Pdf;

namespace ZalleTor.Annotations;

public static class Annots
{
    /// <summary>
    /// Written as /T on whiteout squares. Read maps a Square with exactly this title back to
    /// Whiteout, so changing the value stops existing whiteouts from being recognised.
    /// </summary>
    public const string WhiteoutTag = "Branetec Whiteout";
    /// <summary>
    /// Build never writes this title; it only lets Read classify squares that already carry it as
    /// Redact.
    /// </summary>
    public const string LegacyRedactionTag = "Branetec Redaction";

    /// <summary>
    /// Written as /T on every non-link, non-whiteout annotation that Build creates. It is
    /// process-wide mutable state shared by all callers.
    /// </summary>
    public static string Author { get; set; } = Environment.UserName;

    /// <summary>
    /// Display labels with ARGB colours. Each label here has a matching case-insensitive entry in
    /// StampName, so choosing one never falls back to Draft.
    /// </summary>
    public static readonly (string Name, uint Color)[] StandardStamps =
    [
        ("Approved", 0xFF2E9E44), ("Reviewed", 0xFF1E6FD9), ("Confidential", 0xFFD9262E),
        ("Draft", 0xFFE8830C), ("Final", 0xFF2E9E44), ("Not Approved", 0xFFD9262E),
        ("For Comment", 0xFF8E3FC9), ("Void", 0xFFD9262E), ("Sign Here", 0xFFE8830C),
    ];

    /// <summary>
    /// Returns an empty list for an out-of-range page or a page without /Annots. Entries that are
    /// not references, or that don't resolve to a dictionary, are skipped, so every returned Obj is
    /// a real object number.
    /// </summary>
    public static List<AnnotInfo> List(ZDocument doc, int page)
    {
        var f = doc.File;
        var result = new List<AnnotInfo>();
        if (page < 0 || page >= f.Pages.Count) return result;
        // Page entries are object numbers, and generation 0 is assumed.
        var pd = f.Dict(new PdfRef(f.Pages[page], 0));
        if (f.Array(pd?["Annots"]) is not { } arr) return result;
        foreach (var item in arr.Items)
        {
            if (item is not PdfRef r || f.Dict(r) is not { } d) continue;
            var a = Read(f, d, r.Num, page);
            if (a != null) result.Add(a);
        }
        return result;
    }

    /// <summary>
    /// Concatenates the results page by page in page order; each AnnotInfo carries its own
    /// zero-based page.
    /// </summary>
    public static List<AnnotInfo> All(ZDocument doc)
    {
        var list = new List<AnnotInfo>();
        for (var i = 0; i < doc.File.Pages.Count; i++) list.AddRange(List(doc, i));
        return list;
    }

    /// <summary>
    /// Linear scan that rereads every page until it finds a match. If an object is referenced from
    /// several pages, the first page wins. Returns null when the object is absent.
    /// </summary>
    public static AnnotInfo? Find(ZDocument doc, int obj)
    {
        for (var i = 0; i < doc.File.Pages.Count; i++)
            foreach (var a in List(doc, i))
                if (a.Obj == obj) return a;
        return null;
    }

    /// <summary>
    /// Missing entries get defaults: an empty subtype (which maps to Other), a zero Rect, black /C,
    /// border width 1, opacity 1 and font size 12.
    /// </summary>
    static AnnotInfo Read(PdfFile f, PdfDict a, int num, int page)
    {
        var sub = a.NameOf("Subtype") ?? "";
        var rect = PRect.From(a["Rect"], f) ?? new(0, 0, 0, 0);
        var title = (f.Resolve(a["T"]) as PdfString)?.Text() ?? "";
        var contents = (f.Resolve(a["Contents"]) as PdfString)?.Text() ?? "";
        var color = ColorOf(f.Array(a["C"])) ?? 0xFF000000;
        // FreeText keeps its fill in /C (see Build); every other kind keeps it in /IC.
        var icolor = ColorOf(f.Array(a[sub == "FreeText" ? "C" : "IC"]));
        // Border width comes from /BS /W first, then from the third element of /Border, then falls
        // back to 1. For example, [0 0 2] gives 2.
        var width = f.Num(f.Dict(a["BS"])?["W"]) ?? (f.Array(a["Border"]) is { Count: >= 3 } b ? f.Num(b[2]) ?? 1 : 1);
        var opac = f.Num(a["CA"]) ?? 1;
        // Squares are split by their /T title: the whiteout tag gives Whiteout, the legacy tag
        // gives Redact, and anything else gives Square.
        var kind = sub switch
        {
            "Highlight" => AnnotKind.Highlight, "Underline" => AnnotKind.Underline,
            "StrikeOut" => AnnotKind.StrikeOut, "Squiggly" => AnnotKind.Squiggly,
            "Text" => AnnotKind.Note,
            "FreeText" => AnnotKind.FreeText, "Ink" => AnnotKind.Ink,
            "Square" => title == WhiteoutTag ? AnnotKind.Whiteout : title == LegacyRedactionTag ? AnnotKind.Redact : AnnotKind.Square,
            "Circle" => AnnotKind.Circle,
            "Stamp" => AnnotKind.Stamp, "Link" => AnnotKind.Link,
            "Redact" => AnnotKind.Redact,
            "Widget" => AnnotKind.Widget, "Popup" => AnnotKind.Popup,
            _ => AnnotKind.Other,
        };
        // Line is handled outside the switch. It becomes Arrow when either /LE entry is
        // ClosedArrow or OpenArrow. Build writes ClosedArrow at the end of arrows, so a created
        // arrow reads back as Arrow.
        if (sub == "Line") kind = f.Array(a["LE"]) is { } le && le.Items.Any(i => i.Name is "ClosedArrow" or "OpenArrow") ? AnnotKind.Arrow : AnnotKind.Line;

        var quads = new List<PRect>();
        // Every 8 numbers describe four corners, and a trailing group shorter than 8 is ignored.
        // Only the axis-aligned bounds are kept, so a rotated quad loses its rotation.
        if (f.Array(a["QuadPoints"]) is { } q)
        {
            var v = q.Items.Select(i => f.Num(i) ?? 0).ToArray();
            for (var i = 0; i + 7 < v.Length; i += 8)
            {
                // Example: corners (10,20 50,20 10,8 50,8) give L 10, B 8, R 50, T 20.
                var xs = new[] { v[i], v[i + 2], v[i + 4], v[i + 6] };
                var ys = new[] { v[i + 1], v[i + 3], v[i + 5], v[i + 7] };
                quads.Add(new PRect(xs.Min(), ys.Min(), xs.Max(), ys.Max()));
            }
        }
        var ink = new List<List<PPoint>>();
        // Each stroke is a flat x,y list. Stroke entries that are not arrays are skipped, and an
        // odd trailing number is dropped.
        if (f.Array(a["InkList"]) is { } il)
            foreach (var po in il.Items)
                if (f.Array(po) is { } o)
                {
                    var v = o.Items.Select(i => f.Num(i) ?? 0).ToArray();
                    var pts = new List<PPoint>();
                    for (var i = 0; i + 1 < v.Length; i += 2) pts.Add(new(v[i], v[i + 1]));
                    ink.Add(pts);
                }
        PPoint? lineStart = null, lineEnd = null;
        // /L needs at least four numbers; anything beyond the first four is ignored.
        if (f.Array(a["L"]) is { Count: >= 4 } lline)
        {
            var v = lline.Items.Select(i => f.Num(i) ?? 0).ToArray();
            lineStart = new(v[0], v[1]); lineEnd = new(v[2], v[3]);
        }

        string? uri = null;
        int? destPage = null;
        if (kind == AnnotKind.Link)
        {
            var act = f.Dict(a["A"]);
            if (act?.NameOf("S") == "URI")
                uri = PdfEncoding.Latin1((f.Resolve(act["URI"]) as PdfString)?.Bytes ?? []);
            // An explicit /Dest takes precedence over the /D of a GoTo action.
            var dest = a["Dest"] ?? (act?.NameOf("S") == "GoTo" ? act["D"] : null);
            // One is added to the resolved page index, which makes DestPage one-based.
            destPage = Outline.ResolveDest(f, dest) + 1;
        }

        // FreeText uses DA for font size and colour; prefer stored text colour over /C
        var fontSize = 12.0;
        if (f.Resolve(a["DA"]) is PdfString da)
        {
            // DA is split on spaces. The token before Tf is the size; for example, "/Helv 10 Tf 0
            // 0 1 rg" gives size 10 and, for FreeText, a colour of 0xFF0000FF.
            var parts = PdfEncoding.Latin1(da.Bytes).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var ti = Array.IndexOf(parts, "Tf");
            // A size that is non-positive or unparsable leaves the default of 12.
            if (ti >= 1 && double.TryParse(parts[ti - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var fs) && fs > 0) fontSize = fs;
            if (kind == AnnotKind.FreeText)
            {
                // Only the first rg operator is used, and it needs three numbers before it. This
                // DA text colour replaces /C, because for FreeText /C holds the fill.
                var ci = Array.IndexOf(parts, "rg");
                if (ci >= 3 && double.TryParse(parts[ci - 3], NumberStyles.Float, CultureInfo.InvariantCulture, out var rr) && double.TryParse(parts[ci - 2], NumberStyles.Float, CultureInfo.InvariantCulture, out var gg) && double.TryParse(parts[ci - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var bb))
                    color = Argb(rr, gg, bb);
            }
        }

        // Bit 0x02 of /F is the Hidden flag, and HitTest skips hidden annotations.
        var flags = (int)(f.Num(a["F"]) ?? 0);
        var fieldName = kind == AnnotKind.Widget ? FieldName(f, a) : null;

        return new AnnotInfo
        {
            Page = page, Obj = num, Subtype = sub, Kind = kind, Rect = rect,
            Color = color, Interior = icolor, Width = width, Opacity = opac,
            Contents = contents, Author = title, Modified = ParseDate((f.Resolve(a["M"]) as PdfString)?.Text()),
            Uri = uri, DestPage = destPage, Quads = quads, Ink = ink,
            LineStart = lineStart, LineEnd = lineEnd, FontSize = fontSize,
            Hidden = (flags & 0x02) != 0, FieldName = fieldName,
            PopupObj = a["Popup"]?.Ref?.Num,
        };
    }

    /// <summary>
    /// Builds a dotted full field name by walking /Parent and prepending each /T. For example,
    /// parent "addr" and widget "zip" give "addr.zip". Levels without /T are skipped, and null is
    /// returned when no level has one. The 16-level cap stops a /Parent cycle from looping forever.
    /// </summary>
    static string? FieldName(PdfFile f, PdfDict a)
    {
        var names = new List<string>();
        var field = a;
        for (var i = 0; i < 16 && field != null; field = f.Dict(field["Parent"]), i++)
            if (f.Resolve(field["T"]) is PdfString s) names.Insert(0, s.Text());
        return names.Count == 0 ? null : string.Join(".", names);
    }

    /// <summary>
    /// Maps a PDF colour array by component count: 1 is gray, 3 is RGB, and 4 is CMYK converted as
    /// (1−c)(1−k) per channel. Any other count, or an empty or null array, gives null. Non-numeric
    /// items count as 0.
    /// </summary>
    public static uint? ColorOf(PdfArray? c)
    {
        if (c == null || c.Count == 0) return null;
        var v = c.Items.Select(i => i.Number ?? 0).ToArray();
        return v.Length switch
        {
            1 => Argb(v[0], v[0], v[0]),
            3 => Argb(v[0], v[1], v[2]),
            4 => Argb((1 - v[0]) * (1 - v[3]), (1 - v[1]) * (1 - v[3]), (1 - v[2]) * (1 - v[3])),
            _ => null,
        };
    }

    /// <summary>
    /// Each component is scaled to 0–255, rounded and clamped, so input such as 1.2 becomes 255.
    /// Alpha is always opaque. For example, (1, 0.5, 0) gives 0xFFFF8000, because 127.5 rounds to
    /// even, which is 128.
    /// </summary>
    public static uint Argb(double r, double g, double b)
        => 0xFF000000u | (uint)(Math.Clamp(Math.Round(r * 255), 0, 255)) << 16
                       | (uint)(Math.Clamp(Math.Round(g * 255), 0, 255)) << 8
                       | (uint)(Math.Clamp(Math.Round(b * 255), 0, 255));

    /// <summary>
    /// Reverse of Argb, used to write /C and /IC; the alpha byte is dropped.
    /// </summary>
    static PdfArray Rgb(uint argb)
        => new((argb >> 16 & 0xFF) / 255.0, (argb >> 8 & 0xFF) / 255.0, (argb & 0xFF) / 255.0);

    /// <summary>PDF date D:YYYYMMDDHHmmSS → DateTime (any zone suffix is ignored).</summary>
    public static DateTime? ParseDate(string? s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        if (s.StartsWith("D:")) s = s[2..];
        // Only the leading run of digits counts, so a zone suffix such as Z or +hh'mm' ends the
        // parse.
        var digits = new string(s.TakeWhile(char.IsDigit).ToArray());
        if (digits.Length < 4) return null;
        // Fields beyond the digits present take defaults: month and day 1, time 0. So a four-digit
        // string gives January 1 of that year at midnight.
        int Part(int at, int len, int def) => digits.Length >= at + len ? int.Parse(digits.Substring(at, len)) : def;
        // Invalid values such as month 13 or hour 25 make the constructor throw, and that becomes
        // null. Month and day 00 are raised to 1 before construction.
        try
        {
            return new DateTime(Part(0, 4, 2000), Math.Max(1, Part(4, 2, 1)), Math.Max(1, Part(6, 2, 1)),
                Part(8, 2, 0), Part(10, 2, 0), Part(12, 2, 0), DateTimeKind.Local);
        }
        catch { return null; }
    }

    /// <summary>
    /// Formats the time as D:YYYYMMDDHHmmSS followed by the local UTC offset as +HH'mm'. The sign
    /// comes from the offset and the magnitude from Duration, so an offset of −5:30 gives -05'30'.
    /// </summary>
    public static string PdfDate(DateTime? when = null)
    {
        var t = when ?? DateTime.Now;
        var off = TimeZoneInfo.Local.GetUtcOffset(t);
        var sign = off < TimeSpan.Zero ? "-" : "+";
        off = off.Duration();
        return $"D:{t:yyyyMMddHHmmss}{sign}{off.Hours:D2}'{off.Minutes:D2}'";
    }

    // ---------- creation ----------

    /// <summary>Append an annotation to a page; returns the new file and the object number.</summary>
    public static (byte[] Pdf, int Obj) Add(byte[] pdf, int page, AnnotSpec spec)
    {
        // One incremental update per call; the PdfUpdate overload does the actual work.
        var u = new PdfUpdate(pdf);
        var obj = Add(u, page, spec);
        return (u.ToBytes(false), obj);
    }

    /// <summary>Append several annotations in one update pass.</summary>
    public static (byte[] Pdf, List<int> Objs) AddMany(byte[] pdf, IEnumerable<(int Page, AnnotSpec Spec)> items)
    {
        // All items share one PdfUpdate, so each later Add sees the page /Annots arrays already
        // extended by earlier items. ToList forces every Add to run before serialization. Object
        // numbers come back in input order.
        var u = new PdfUpdate(pdf);
        var objs = items.Select(i => Add(u, i.Page, i.Spec)).ToList();
        return (u.ToBytes(false), objs);
    }

    /// <summary>
    /// The page index is not range-checked here. The new reference is appended at the end of the
    /// page's /Annots, so the annotation is drawn last and HitTest finds it first.
    /// </summary>
    public static int Add(PdfUpdate u, int page, AnnotSpec spec)
    {
        var f = u.File;
        var pageObj = f.Pages[page];
        // The number is reserved before Build because Build stores appearance streams through
        // u.Add. The annotation dictionary itself is stored under this number only afterwards.
        var num = u.Reserve();
        var dict = Build(u, spec, new PdfRef(pageObj, 0));
        u.Set(num, dict);
        var arr = u.Annots(pageObj);
        arr.Add(new PdfRef(num, 0));
        u.SetAnnots(pageObj, arr);
        return num;
    }

    static PdfDict Build(PdfUpdate u, AnnotSpec s, PdfRef pageRef)
    {
        var d = new PdfDict { ["Type"] = new PdfName("Annot") };
        // Widget, Popup, Other and any other kind without a case here throw.
        var sub = s.Kind switch
        {
            AnnotKind.Highlight => "Highlight", AnnotKind.Underline => "Underline",
            AnnotKind.StrikeOut => "StrikeOut", AnnotKind.Squiggly => "Squiggly",
            AnnotKind.Note => "Text", AnnotKind.FreeText => "FreeText", AnnotKind.Ink => "Ink",
            AnnotKind.Square or AnnotKind.Whiteout => "Square", AnnotKind.Circle => "Circle",
            AnnotKind.Line or AnnotKind.Arrow => "Line", AnnotKind.Stamp => "Stamp", AnnotKind.Link => "Link",
            AnnotKind.Redact => "Redact",
            _ => throw new ArgumentException("Can't create " + s.Kind),
        };
        d["Subtype"] = new PdfName(sub);
        d["P"] = pageRef;
        // /NM is the spec's Name, or a fresh 32-hex-digit GUID.
        d["NM"] = PdfString.Text(s.Name ?? Guid.NewGuid().ToString("N"));
        d["M"] = PdfString.Text(PdfDate());
        // Links get no /F, /T or /CreationDate.
        if (s.Kind != AnnotKind.Link)
        {
            d["F"] = new PdfNum(4); // print
            d["T"] = PdfString.Text(s.Kind == AnnotKind.Whiteout ? WhiteoutTag : Author);
            d["CreationDate"] = PdfString.Text(PdfDate());
        }
        // Empty contents leave /Contents unset.
        if (s.Contents.Length > 0) d["Contents"] = PdfString.Text(s.Contents);

        var rect = s.Rect;
        switch (s.Kind)
        {
            case AnnotKind.Highlight or AnnotKind.Underline or AnnotKind.StrikeOut or AnnotKind.Squiggly or AnnotKind.Redact:
                // Without quads, the Rect is the single quad. The Rect is then widened to the
                // union of all quads.
                var quads = s.Quads.Count > 0 ? s.Quads : [rect];
                rect = quads.Aggregate((a, b) => a.Union(b));
                // A Redact without quads is stored as an area mark, without /QuadPoints.
                if (s.Kind != AnnotKind.Redact || s.Quads.Count > 0)
                    d["QuadPoints"] = new PdfArray(quads.SelectMany(q => new double[] { q.L, q.T, q.R, q.T, q.L, q.B, q.R, q.B }).ToArray());
                // Redact always uses a fixed border colour and a black interior and ignores
                // s.Color; /OC is set to null.
                if (s.Kind == AnnotKind.Redact) { d["C"] = Rgb(0xFFE5252A); d["IC"] = Rgb(0xFF000000); d["OC"] = null; }
                else d["C"] = Rgb(s.Color);
                // Highlight /CA is kept at 1 here; a lower opacity is applied through the multiply
                // ExtGState in the appearance, and the Opacity check after the switch still
                // overrides /CA when Opacity is below 1.
                if (s.Kind == AnnotKind.Highlight) d["CA"] = new PdfNum(1);
                break;
            case AnnotKind.Note:
                // Notes get a fixed 20×22 rect hanging from the spec's top-left corner, matching
                // the icon that Appearance draws.
                rect = new PRect(rect.L, rect.T - 22, rect.L + 20, rect.T);
                d["C"] = Rgb(s.Color);
                d["Name"] = new PdfName("Comment");
                d["Open"] = new PdfBool(false);
                break;
            case AnnotKind.FreeText:
                // DA holds Helvetica at the chosen size plus the text colour as a fill operator,
                // which Read parses back. /C holds the fill, or an empty array when there is no
                // fill.
                d["DA"] = new PdfString(PdfEncoding.Latin1($"/Helv {ContentText.F(s.FontSize)} Tf {ColorOps(s.Color, false)}"), false);
                d["DS"] = PdfString.Text($"font: {ContentText.F(s.FontSize)}pt {s.FontFamily}; color: #{s.Color & 0xFFFFFF:X6}");
                d["C"] = s.Interior is { } fc ? Rgb(fc) : new PdfArray();
                d["BS"] = new PdfDict { ["W"] = new PdfNum(s.Width) };
                // When a border is drawn, /IC is set to null.
                if (s.Width > 0) d["IC"] = null;
                break;
            case AnnotKind.Ink:
                var points = s.Ink.SelectMany(p => p).ToList();
                // With points, Rect becomes their bounding box grown by half the width plus 2. For
                // example, width 4 over (10,10)–(30,20) grows each side by 4. With no points, the
                // spec Rect is kept.
                if (points.Count > 0) rect = new PRect(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y)).Inflate(s.Width / 2 + 2);
                d["InkList"] = new PdfArray(s.Ink.Select(p => new PdfArray(p.SelectMany(q => new double[] { q.X, q.Y }).ToArray())));
                d["C"] = Rgb(s.Color);
                d["BS"] = new PdfDict { ["W"] = new PdfNum(s.Width) };
                break;
            case AnnotKind.Square or AnnotKind.Circle or AnnotKind.Whiteout:
                // Whiteout always gets a white border and fill with a width of 0, ignoring the
                // spec's colours and width.
                d["C"] = s.Kind == AnnotKind.Whiteout ? Rgb(0xFFFFFFFF) : Rgb(s.Color);
                if (s.Kind == AnnotKind.Whiteout) d["IC"] = Rgb(0xFFFFFFFF);
                else if (s.Interior is { } fill) d["IC"] = Rgb(fill);
                d["BS"] = new PdfDict { ["W"] = new PdfNum(s.Kind == AnnotKind.Whiteout ? 0 : s.Width) };
                break;
            case AnnotKind.Line or AnnotKind.Arrow:
                // Missing endpoints default to the rect's bottom-left and top-right corners. Rect
                // then becomes the box around the endpoints grown by width + 6, leaving room for
                // the head and caps.
                var ls = s.LineStart ?? new PPoint(rect.L, rect.B);
                var le = s.LineEnd ?? new PPoint(rect.R, rect.T);
                rect = PRect.FromPoints(ls.X, ls.Y, le.X, le.Y).Inflate(s.Width + 6);
                d["L"] = new PdfArray([ls.X, ls.Y, le.X, le.Y]);
                d["C"] = Rgb(s.Color);
                d["IC"] = Rgb(s.Color);
                d["BS"] = new PdfDict { ["W"] = new PdfNum(s.Width) };
                // Only the end point gets ClosedArrow, and Read detects arrows from this array.
                d["LE"] = new PdfArray([new PdfName("None"), new PdfName(s.Kind == AnnotKind.Arrow ? "ClosedArrow" : "None")]);
                break;
            case AnnotKind.Stamp:
                // An unknown or missing label becomes the Draft stamp name. When no contents are
                // given, /Contents falls back to the label, or "Image" when there is no label.
                d["Name"] = new PdfName(s.StampText is { } t ? StampName(t) : "Draft");
                if (s.Contents.Length == 0) d["Contents"] = PdfString.Text(s.StampText ?? "Image");
                break;
            case AnnotKind.Link:
                d["Border"] = new PdfArray([0, 0, 0]);
                // A URI is written as Latin-1 bytes in a URI action. Otherwise, a zero-based
                // DestPage within range becomes a Fit destination; out-of-range pages get no
                // destination.
                if (s.Uri is { } uri) d["A"] = new PdfDict { ["S"] = new PdfName("URI"), ["URI"] = new PdfString(PdfEncoding.Latin1(uri), false) };
                else if (s.DestPage is { } dp && dp >= 0 && dp < u.File.Pages.Count)
                    d["Dest"] = new PdfArray([new PdfRef(u.File.Pages[dp], 0), new PdfName("Fit")]);
                break;
        }
        // Opacity below 1 overrides any /CA written above, including the Highlight value of 1.
        if (s.Opacity < 1) d["CA"] = new PdfNum(s.Opacity);
        d["Rect"] = rect.ToArray();
        // Appearance receives the final Rect, so the form's BBox matches /Rect.
        var ap = Appearance(u, s, rect);
        if (ap != null) d["AP"] = new PdfDict { ["N"] = ap };
        return d;
    }

    /// <summary>
    /// Case-insensitive map from a display label to a stamp name without spaces; anything unknown
    /// becomes Draft. The dictionary is rebuilt on every call.
    /// </summary>
    static string StampName(string text) => new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Approved"] = "Approved", ["Confidential"] = "Confidential", ["Draft"] = "Draft", ["Final"] = "Final",
        ["Not Approved"] = "NotApproved", ["For Comment"] = "ForComment", ["Void"] = "Void", ["Sign Here"] = "SignHere",
        ["Reviewed"] = "Reviewed",
    }.TryGetValue(text, out var name) ? name : "Draft";

    /// <summary>
    /// Emits three 0–1 components followed by RG for stroking or rg for filling. For example,
    /// 0xFFFF0000 gives 1, 0 and 0 followed by the operator.
    /// </summary>
    static string ColorOps(uint c, bool stroke) =>
        $"{ContentText.F((c >> 16 & 0xFF) / 255.0)} {ContentText.F((c >> 8 & 0xFF) / 255.0)} {ContentText.F((c & 0xFF) / 255.0)} {(stroke ? "RG" : "rg")}";

    /// <summary>
    /// The BBox is the annotation rect in page coordinates, so the content is drawn in page space
    /// with no /Matrix.
    /// </summary>
    static PdfDict FormDict(PRect r, PdfDict? resources = null) => new()
    {
        ["Type"] = new PdfName("XObject"), ["Subtype"] = new PdfName("Form"),
        ["BBox"] = r.ToArray(), ["Resources"] = resources ?? new PdfDict(),
    };

    /// <summary>Generate /AP /N for an annotation (none for links).</summary>
    static PdfObj? Appearance(PdfUpdate u, AnnotSpec s, PRect rect)
    {
        var cb = new ContentBuilder();
        PdfDict? res = null;
        switch (s.Kind)
        {
            case AnnotKind.Highlight:
                // The multiply blend keeps text under the highlight readable, and the fill alpha
                // is the spec opacity when it is below 1.
                var gs = new PdfDict { ["Type"] = new PdfName("ExtGState"), ["BM"] = new PdfName("Multiply"), ["ca"] = new PdfNum(s.Opacity < 1 ? s.Opacity : 1) };
                res = new PdfDict { ["ExtGState"] = new PdfDict { ["GSm"] = gs } };
                cb.GState("GSm").FillColor(s.Color);
                foreach (var q in Quads(s, rect)) cb.Rect(q.L, q.B, q.W, q.H).Fill();
                break;
            case AnnotKind.Underline:
                cb.StrokeColor(s.Color);
                // Line width is H/14, at least 0.8, and the line sits 1.2 widths above the quad
                // bottom. For example, a 14-pt quad gives width 1 at B + 1.2.
                foreach (var q in Quads(s, rect)) { var w = Math.Max(0.8, q.H / 14); cb.LineWidth(w).MoveTo(q.L, q.B + w * 1.2).LineTo(q.R, q.B + w * 1.2).Stroke(); }
                break;
            case AnnotKind.StrikeOut:
                cb.StrokeColor(s.Color);
                // The line runs through the vertical middle of each quad, with the same width rule
                // as Underline.
                foreach (var q in Quads(s, rect)) { var w = Math.Max(0.8, q.H / 14); cb.LineWidth(w).MoveTo(q.L, q.MidY).LineTo(q.R, q.MidY).Stroke(); }
                break;
            case AnnotKind.Squiggly:
                cb.StrokeColor(s.Color).LineWidth(0.8);
                foreach (var q in Quads(s, rect))
                {
                    // The period p is max(2, H/6), and the amplitude is p/2 around the baseline B
                    // + amp. Vertices alternate up and down every p while x ≤ R, so the zigzag can
                    // stop short of R by less than p. For example, with H 12, p is 2 and the line
                    // moves between B and B + 2.
                    var p = Math.Max(2, q.H / 6); var amp = p / 2; var by = q.B + amp;
                    cb.MoveTo(q.L, by);
                    var n = 0;
                    for (var x = q.L + p; x <= q.R; x += p, n++) cb.LineTo(x, n % 2 == 0 ? by + amp : by - amp);
                    cb.Stroke();
                }
                break;
            case AnnotKind.Redact:
                cb.StrokeColor(0xFFE5252A).LineWidth(1.5);
                // Each quad is inset by half of the 1.5 line width, so the stroke stays inside it.
                foreach (var q in Quads(s, rect)) cb.Rect(q.L + 0.75, q.B + 0.75, q.W - 1.5, q.H - 1.5).Stroke();
                break;
            case AnnotKind.Note:
                // Same icon rect as Build, assigned to rect so the form's BBox covers the icon.
                var np = new PRect(rect.L, rect.T - 22, rect.L + 20, rect.T);
                cb.FillColor(s.Color).StrokeGray(0.25).LineWidth(0.8)
                  .RoundRect(np.L + 1, np.B + 5, 18, 16, 3).FillStroke()
                  .MoveTo(np.L + 5, np.B + 5.5).LineTo(np.L + 4, np.B + 1).LineTo(np.L + 10, np.B + 5.5).Close().FillStroke()
                  .StrokeGray(0.3).LineWidth(1)
                  .MoveTo(np.L + 5, np.B + 16).LineTo(np.L + 15, np.B + 16).Stroke()
                  .MoveTo(np.L + 5, np.B + 12.5).LineTo(np.L + 15, np.B + 12.5).Stroke()
                  .MoveTo(np.L + 5, np.B + 9).LineTo(np.L + 12, np.B + 9).Stroke();
                rect = np;
                break;
            case AnnotKind.FreeText:
                return FreeTextAppearance(u, s, rect);
            case AnnotKind.Ink:
                cb.StrokeColor(s.Color).LineWidth(s.Width).LineCap(1).LineJoin(1);
                foreach (var p in s.Ink.Where(p => p.Count > 0))
                {
                    cb.MoveTo(p[0].X, p[0].Y);
                    // A single-point stroke gets a tiny segment, so the round cap draws a dot.
                    if (p.Count == 1) cb.LineTo(p[0].X + 0.01, p[0].Y);
                    foreach (var q in p.Skip(1)) cb.LineTo(q.X, q.Y);
                    cb.Stroke();
                }
                // For partial opacity, the finished content is re-emitted after a GSa state that
                // sets both stroke and fill alpha.
                if (s.Opacity < 1) { res = AlphaRes(s.Opacity); cb = new ContentBuilder().GState("GSa").Raw(cb.ToString()); }
                break;
            case AnnotKind.Square or AnnotKind.Circle or AnnotKind.Whiteout:
                var hw = s.Kind == AnnotKind.Whiteout ? 0 : s.Width;
                // Inset by half the stroke width, so the stroke stays inside the rect; Whiteout
                // has no stroke.
                var inset = new PRect(rect.L + hw / 2, rect.B + hw / 2, rect.R - hw / 2, rect.T - hw / 2);
                var fillColor = s.Kind == AnnotKind.Whiteout ? 0xFFFFFFFF : s.Interior;
                if (fillColor is { } fill) cb.FillColor(fill);
                if (hw > 0) cb.StrokeColor(s.Color).LineWidth(hw);
                if (s.Kind == AnnotKind.Circle) cb.Ellipse(inset.L, inset.B, inset.W, inset.H);
                else cb.Rect(inset.L, inset.B, inset.W, inset.H);
                // The paint operator depends on what is present: B fills and strokes, f only
                // fills, S only strokes, and n paints nothing.
                cb.Raw(fillColor is { } && hw > 0 ? "B" : fillColor is { } ? "f" : hw > 0 ? "S" : "n");
                if (s.Opacity < 1) { res = AlphaRes(s.Opacity); cb = new ContentBuilder().GState("GSa").Raw(cb.ToString()); }
                break;
            case AnnotKind.Line or AnnotKind.Arrow:
                var a = s.LineStart ?? new PPoint(rect.L, rect.B); var b = s.LineEnd ?? new PPoint(rect.R, rect.T);
                cb.StrokeColor(s.Color).FillColor(s.Color).LineWidth(s.Width).LineCap(1);
                if (s.Kind == AnnotKind.Arrow)
                {
                    // Unit direction from start to end, with length floored at 0.001 to avoid
                    // dividing by zero. The head is max(8, 4 × width) long and 0.45 × head wide on
                    // each side. The shaft stops at the head base, so its round cap stays under
                    // the head.
                    var dx = b.X - a.X; var dy = b.Y - a.Y; var len = Math.Max(0.001, Math.Sqrt(dx * dx + dy * dy));
                    var ux = dx / len; var uy = dy / len;
                    var head = Math.Max(8, s.Width * 4); var wing = head * 0.45;
                    // Example: width 1 from (0,0) to (100,0) gives a head of 8, a base at x 92 and
                    // wings at (92, ±3.6).
                    var bx = b.X - ux * head; var by = b.Y - uy * head;
                    cb.MoveTo(a.X, a.Y).LineTo(bx, by).Stroke();
                    cb.MoveTo(b.X, b.Y).LineTo(bx - uy * wing, by + ux * wing).LineTo(bx + uy * wing, by - ux * wing).Close().Fill();
                }
                else cb.MoveTo(a.X, a.Y).LineTo(b.X, b.Y).Stroke();
                break;
            case AnnotKind.Stamp:
                return StampAppearance(u, s, rect);
            case AnnotKind.Link:
                return null;
        }
        // The content is stored as a compressed stream, and its reference becomes /AP /N.
        return u.Add(PdfStream.Compressed(cb.ToBytes(), FormDict(rect, res)));
    }

    /// <summary>
    /// One ExtGState named GSa that sets both stroke (CA) and fill (ca) alpha to the same value.
    /// </summary>
    static PdfDict AlphaRes(double a) => new()
    {
        ["ExtGState"] = new PdfDict { ["GSa"] = new PdfDict { ["Type"] = new PdfName("ExtGState"), ["CA"] = new PdfNum(a), ["ca"] = new PdfNum(a) } },
    };

    /// <summary>
    /// With no quads, the whole rect is treated as the single quad, as in Build.
    /// </summary>
    static IEnumerable<PRect> Quads(AnnotSpec s, PRect rect) => s.Quads.Count > 0 ? s.Quads : [rect];

    /// <summary>FreeText always gets a stored appearance (drawn with PdfSharp when the text doesn't fit WinAnsi).</summary>
    static PdfObj FreeTextAppearance(PdfUpdate u, AnnotSpec s, PRect rect)
    {
        // Text padding is 4 plus the border width, so the text clears the border.
        var pad = 4 + s.Width;
        // Text outside WinAnsi is drawn by PdfSharp with a family chosen by UnicodeFamily.
        // PdfSharp draws from the top-left, so y grows downward from the padding plus 0.86 of the
        // font size.
        if (!PdfEncoding.FitsWinAnsi(s.Contents))
        {
            var bytes = PdfSharpBridge.Draw(rect.W, rect.H, g =>
            {
                if (s.Interior is { } fill) g.DrawRectangle(new XSolidBrush(PdfSharpBridge.Color(fill)), 0, 0, rect.W, rect.H);
                if (s.Width > 0) g.DrawRectangle(new XPen(PdfSharpBridge.Color(s.Color), s.Width), s.Width / 2, s.Width / 2, rect.W - s.Width, rect.H - s.Width);
                var family = UnicodeFamily(s.Contents, s.FontFamily);
                var font = new XFont(family, s.FontSize, XFontStyleEx.Regular);
                var brush = new XSolidBrush(PdfSharpBridge.Color(s.Color));
                var lead = s.FontSize * 1.18;
                var y = pad + s.FontSize * 0.86;
                foreach (var line in Wrap(s.Contents, t => g.MeasureString(t, font).Width, Math.Max(10, rect.W - 2 * pad)))
                {
                    g.DrawString(line, font, brush, pad, y);
                    y += lead;
                }
            });
            // The PdfSharp drawing is grafted as a form at the origin. Its Matrix moves it to the
            // rect's lower-left, and its BBox is reset to the box size.
            var form = Graft.AsForm(u, bytes);
            var f = (PdfStream)u.Get(form.Num);
            f.Dict["Matrix"] = new PdfArray(1, 0, 0, 1, rect.L, rect.B);
            f.Dict["BBox"] = new PdfArray(0, 0, rect.W, rect.H);
            return form;
        }
        var cb = new ContentBuilder();
        if (s.Interior is { } fillColor) cb.FillColor(fillColor).Rect(rect.L, rect.B, rect.W, rect.H).Fill();
        if (s.Width > 0)
            cb.StrokeColor(s.Color).LineWidth(s.Width).Rect(rect.L + s.Width / 2, rect.B + s.Width / 2, rect.W - s.Width, rect.H - s.Width).Stroke();
        // The WinAnsi path wraps with Helvetica metrics inside the padded width, which is at least
        // 10.
        var lines = Wrap(s.Contents, "Helvetica", s.FontSize, Math.Max(10, rect.W - 2 * pad));
        var textLead = s.FontSize * 1.18;
        // The first baseline sits pad + 0.86 × size below the top, and each following line is 1.18
        // × size lower. For example, size 10 with width 1 gives T − 13.6, then T − 25.4.
        var textY = rect.T - pad - s.FontSize * 0.86;
        // Text is clipped to the rect, so lines that overflow the box are hidden rather than drawn
        // outside it.
        cb.Save().Rect(rect.L, rect.B, rect.W, rect.H).Clip().FillColor(s.Color);
        foreach (var line in lines) { cb.Text("Helv", s.FontSize, rect.L + pad, textY, line); textY -= textLead; }
        cb.Restore();
        var resources = new PdfDict { ["Font"] = new PdfDict { ["Helv"] = HelvFont() } };
        return u.Add(PdfStream.Compressed(cb.ToBytes(), FormDict(rect, resources)));
    }

    /// <summary>
    /// Standard Type1 Helvetica with WinAnsiEncoding, registered as Helv in FreeText resources.
    /// </summary>
    public static PdfDict HelvFont() => new()
    {
        ["Type"] = new PdfName("Font"), ["Subtype"] = new PdfName("Type1"),
        ["BaseFont"] = new PdfName("Helvetica"), ["Encoding"] = new PdfName("WinAnsiEncoding"),
    };

    /// <summary>Pick a sensible font for non-Latin text; leaves Latin text in the author's chosen family.</summary>
    public static string UnicodeFamily(string text, string preferred)
    {
        // The first matching range wins: kana or CJK ideographs, then Hangul syllables, then
        // Hebrew or Arabic, then arrows through miscellaneous symbols. So text that mixes Korean
        // and kanji gets the CJK family. An empty preferred name falls back to a default family.
        static bool In(string s, char lo, char hi) => s.Any(c => c >= lo && c <= hi);
        if (In(text, '\u3040', '\u30FF') || In(text, '\u4E00', '\u9FFF')) return "Yu Gothic";
        if (In(text, '\uAC00', '\uD7AF')) return "Malgun Gothic";
        if (In(text, '\u0590', '\u06FF')) return "Segoe UI";
        if (In(text, '\u2190', '\u2BFF')) return "Segoe UI Symbol";
        return preferred.Length > 0 ? preferred : "Segoe UI";
    }

    /// <summary>Word-wrap at measured width.</summary>
    public static List<string> Wrap(string text, string font, double size, double width)
        => Wrap(text, s => StandardFonts.Measure(font, size, s), width);

    /// <summary>
    /// Splits paragraphs on newlines and words on single spaces, then fills lines greedily. For
    /// example, if "aa bb" fits but "aa bb cc" does not, the result is "aa bb" and "cc". Runs of
    /// spaces produce empty words, so they survive in the output.
    /// </summary>
    public static List<string> Wrap(string text, Func<string, double> measure, double width)
    {
        var lines = new List<string>();
        foreach (var para in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = "";
            foreach (var word in para.Split(' '))
            {
                var cand = line.Length == 0 ? word : line + " " + word;
                if (measure(cand) <= width) { line = cand; continue; }
                // An overflowing word first flushes the current line, then is added one character
                // at a time. A line always takes at least one character, even when that character
                // alone is too wide, so the loop always advances. Following words can continue on
                // the broken word's last line.
                if (line.Length > 0) { lines.Add(line); line = ""; }
                // hard-break words longer than a line
                foreach (var c in word)
                {
                    if (line.Length > 0 && measure(line + c) > width) { lines.Add(line); line = ""; }
                    line += c;
                }
            }
            // Each paragraph yields at least one line, so an empty paragraph gives an empty line.
            lines.Add(line);
        }
        return lines;
    }

    /// <summary>Measure with PdfSharp so Unicode text wraps correctly.</summary>
    public static double MeasureUnicode(string text, string family, double size)
    {
        // The context is created on first use and reused. All measurements serialize on
        // measureLock, and fonts are ensured before each measurement.
        if (text.Length == 0) return 0;
        lock (measureLock)
        {
            PdfSharpBridge.EnsureFonts();
            measureContext ??= XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
            return measureContext.MeasureString(text, new XFont(family, size, XFontStyleEx.Regular)).Width;
        }
    }

    /// <summary>Size a new FreeText box to its text.</summary>
    public static PRect FittedTextRect(string text, double fontSize, double left, double top, double minWidth = 40, double maxWidth = 420, string fontFamily = "Arial")
    {
        // Empty text is treated as one space, so the box is one line high.
        if (text.Length == 0) text = " ";
        // Text that fits WinAnsi is measured with Helvetica metrics. Other text is measured
        // through PdfSharp with the family UnicodeFamily picks for the whole text.
        Func<string, double> measure = PdfEncoding.FitsWinAnsi(text) ? s => StandardFonts.Measure("Helvetica", fontSize, s) : s => MeasureUnicode(s, UnicodeFamily(text, fontFamily), fontSize);
        // The width is the widest paragraph plus 14, clamped to [minWidth, maxWidth]. Text then
        // wraps at width − 10, and the height is lines × 1.18 × size + 10, hanging down from top.
        var width = text.Replace("\r\n", "\n").Split('\n').Max(measure) + 14;
        width = Math.Clamp(width, minWidth, maxWidth);
        var lines = Wrap(text, measure, width - 10);
        // Example: one 100-pt-wide line at size 10 gives width 114 and height 21.8, so the rect is
        // (left, top − 21.8, left + 114, top).
        var height = lines.Count * fontSize * 1.18 + 10;
        return new PRect(left, top - height, left + width, top);
    }

    /// <summary>
    /// An image stamp is scaled to fill the box. A text stamp draws the uppercase label centred in
    /// a rounded frame in s.Color.
    /// </summary>
    static PdfObj StampAppearance(PdfUpdate u, AnnotSpec s, PRect rect)
    {
        var bytes = PdfSharpBridge.Draw(rect.W, rect.H, g =>
        {
            if (s.Image != null)
            {
                using var ms = new MemoryStream(s.Image);
                var img = XImage.FromStream(ms);
                g.DrawImage(img, 0, 0, rect.W, rect.H);
            }
            else
            {
                var text = (s.StampText ?? "Draft").ToUpperInvariant();
                var c = PdfSharpBridge.Color(s.Color);
                // The frame inset, pen width and corner radius scale with the height. For example,
                // H 44 gives an inset of 2.64, a pen of 3.08 and a starting font of 22.
                var line = Math.Max(2, rect.H * 0.06);
                var corner = Math.Max(1.5, rect.H * 0.07);
                var path = new XGraphicsPath();
                var round = rect.H * 0.18;
                path.AddRoundedRectangle(line, line, rect.W - 2 * line, rect.H - 2 * line, round * 2, round * 2);
                g.DrawPath(new XPen(c, corner), path);
                var fontSize = rect.H * 0.50;
                var font = new XFont("Arial Black", fontSize, XFontStyleEx.Regular);
                var width = g.MeasureString(text, font).Width;
                // When the label is wider than the width minus four insets, the font shrinks by
                // the ratio of the two.
                if (width > rect.W - 4 * line) { fontSize *= (rect.W - 4 * line) / width; font = new XFont("Arial Black", fontSize, XFontStyleEx.Regular); }
                g.DrawString(text, font, new XSolidBrush(c), new XRect(0, 0, rect.W, rect.H), XStringFormats.Center);
            }
        });
        // The grafted form's Matrix places it at the rect's lower-left; its BBox stays as Graft
        // set it.
        var form = Graft.AsForm(u, bytes);
        ((PdfStream)u.Get(form.Num)).Dict["Matrix"] = new PdfArray(1, 0, 0, 1, rect.L, rect.B);
        // Opaque stamps use the form directly. Otherwise it is wrapped in a second page-space form
        // that sets GSa alpha and draws it as Fm0.
        if (s.Opacity >= 1) return form;
        var cb = new ContentBuilder().GState("GSa").Do("Fm0");
        var resources = AlphaRes(s.Opacity); resources["XObject"] = new PdfDict { ["Fm0"] = form };
        return u.Add(PdfStream.Compressed(cb.ToBytes(), FormDict(rect, resources)));
    }

    /// <summary>Size a rubber-stamp annotation should be for given text.</summary>
    public static (double W, double H) RubberStampSize(string text, double height = 44)
    {
        // The width is the label measured in bold Helvetica at 0.55 × height, times 1.12, plus 0.9
        // × height, and never less than twice the height. The height is returned unchanged.
        var textW = StandardFonts.Measure("Helvetica-Bold", height * 0.55, text.ToUpperInvariant());
        return (Math.Max(textW * 1.12 + height * 0.9, height * 2), height);
    }

    // ---------- mutation ----------

    /// <summary>Delete annotations by object number (and their popups).</summary>
    public static byte[] Delete(byte[] pdf, IEnumerable<int> objs)
    {
        // An empty set returns the input bytes with no update written. Every page's /Annots is
        // filtered, and popups whose /Parent reference is a removed object go as well. Only pages
        // that actually change are rewritten, and entries that are not references are kept.
        var set = objs.ToHashSet();
        if (set.Count == 0) return pdf;
        var u = new PdfUpdate(pdf);
        foreach (var page in u.File.Pages)
        {
            var arr = u.Annots(page);
            var keep = new List<PdfObj>();
            var changed = false;
            foreach (var item in arr)
            {
                if (item is PdfRef r)
                {
                    var d = u.Dict(r);
                    // A parent only counts when /Parent is a reference.
                    var parent = d?["Parent"]?.Ref?.Num;
                    if (set.Contains(r.Num) || (d?.NameOf("Subtype") == "Popup" && parent is { } p && set.Contains(p)))
                    { changed = true; continue; }
                }
                keep.Add(item);
            }
            if (changed) u.SetAnnots(page, keep);
        }
        return u.ToBytes(false);
    }

    /// <summary>
    /// Points are mapped linearly from the old rect to the new one. Then either the appearance is
    /// redrawn, for kinds CanRedraw accepts, or the existing stream is reused with a Matrix that
    /// fits its BBox onto the new rect.
    /// </summary>
    public static byte[] SetRect(byte[] pdf, int obj, PRect to)
    {
        var u = new PdfUpdate(pdf);
        var d = u.Dict(new PdfRef(obj, 0))?.Clone() ?? throw new ArgumentException("annotation missing");
        var from = PRect.From(d["Rect"], u.File) ?? to;
        // Scale factors fall back to 1 for a degenerate old rect (0.01 or less wide or tall). For
        // example, going from 100×50 to 200×50 gives sx 2 and sy 1, so (L+10, B+5) maps to
        // (to.L+20, to.B+5).
        double sx = from.W > 0.01 ? to.W / from.W : 1, sy = from.H > 0.01 ? to.H / from.H : 1;
        PPoint M(PPoint p) => new(to.L + (p.X - from.L) * sx, to.B + (p.Y - from.B) * sy);
        // Maps consecutive number pairs; an odd trailing value is left as it is, and a null array
        // yields an empty one.
        PdfArray MapNums(PdfArray? ar) { var n = ar?.Items.Select(i => u.File.Num(i) ?? 0).ToArray() ?? []; for (var i = 0; i + 1 < n.Length; i += 2) { var p = M(new PPoint(n[i], n[i + 1])); n[i] = p.X; n[i + 1] = p.Y; } return new PdfArray(n); }
        if (u.File.Resolve(d["QuadPoints"]) is PdfArray q) d["QuadPoints"] = MapNums(q);
        if (u.File.Resolve(d["L"]) is PdfArray l) d["L"] = MapNums(l);
        if (u.File.Resolve(d["InkList"]) is PdfArray ink) d["InkList"] = new PdfArray(ink.Items.Select(i => MapNums(u.File.Resolve(i) as PdfArray)));
        d["Rect"] = to.ToArray();
        d["M"] = PdfString.Text(PdfDate());

        // Read runs on the edited clone, so the redraw uses the mapped points. The page argument 0
        // is not used for drawing.
        var info = Read(u.File, d, obj, 0);
        if (CanRedraw(info))
        {
            var spec = SpecFrom(info);
            spec.Rect = to;
            var ap = Appearance(u, spec, to);
            if (ap != null) d["AP"] = new PdfDict { ["N"] = ap };
        }
        else if (u.Dict(d["AP"])?["N"] is { } apN && u.Resolve(apN) is PdfStream ap2)
        {
            // The BBox falls back to the old rect. The copy keeps the raw stream data and gets a
            // Matrix replacing any earlier one. For example, BBox 0 0 50 20 onto a 100×40 rect at
            // (200,300) gives [2 0 0 2 200 300].
            var bb = PRect.From(ap2.Dict["BBox"], u.File) ?? from;
            var s = new PdfStream(ap2.Dict.Clone(), ap2.Raw);
            double asx = to.W / Math.Max(0.01, bb.W), asy = to.H / Math.Max(0.01, bb.H);
            s.Dict["Matrix"] = new PdfArray(asx, 0, 0, asy, to.L - bb.L * asx, to.B - bb.B * asy);
            d["AP"] = new PdfDict { ["N"] = u.Add(s) };
        }
        // The changed clone replaces the annotation object.
        u.Set(obj, d);

        // The popup rect is shifted by the movement of the annotation's top-left corner, not
        // scaled.
        if (d["Popup"] is PdfRef pr && u.Dict(pr) is { } pd)
        {
            var pc = pd.Clone();
            if (PRect.From(pd["Rect"], u.File) is { } pr2) pc["Rect"] = pr2.Offset(to.L - from.L, to.T - from.T).ToArray();
            u.Set(pr.Num, pc);
        }
        return u.ToBytes(false);
    }

    /// <summary>
    /// Reads the current rect with a separate parse and passes it to SetRect shifted by dx, dy with
    /// its size unchanged. A missing object or /Rect throws.
    /// </summary>
    public static byte[] Move(byte[] pdf, int obj, double dx, double dy)
    {
        var f = new PdfFile(pdf);
        if (PRect.From(f.Dict(new PdfRef(obj, 0))?["Rect"], f) is not { } r) throw new ArgumentException("annotation missing");
        return SetRect(pdf, obj, r.Offset(dx, dy));
    }

    /// <summary>
    /// Kinds whose appearance can be rebuilt from an AnnotInfo. FreeText qualifies only when it has
    /// a /T title; stamps, links, widgets and other kinds keep their stored appearance.
    /// </summary>
    static bool CanRedraw(AnnotInfo a) => a.Kind is AnnotKind.Highlight or AnnotKind.Underline or AnnotKind.StrikeOut
        or AnnotKind.Squiggly or AnnotKind.Note or AnnotKind.Ink or AnnotKind.Square or AnnotKind.Circle
        or AnnotKind.Line or AnnotKind.Arrow or AnnotKind.Redact or AnnotKind.Whiteout
        || (a.Kind == AnnotKind.FreeText && a.Author != "");

    /// <summary>
    /// Name, StampText, Image, Uri, DestPage and FontFamily are not copied, so a redrawn spec has
    /// the AnnotSpec defaults for them.
    /// </summary>
    static AnnotSpec SpecFrom(AnnotInfo a) => new()
    {
        Kind = a.Kind, Rect = a.Rect, Color = a.Color, Interior = a.Interior, Width = a.Width, Opacity = a.Opacity,
        Contents = a.Contents, Quads = a.Quads, Ink = a.Ink, LineStart = a.LineStart, LineEnd = a.LineEnd, FontSize = a.FontSize,
    };

    /// <summary>
    /// Only the arguments that are given change. FreeText keeps its text colour in /DA and its fill
    /// in /C, so colour and interior are routed there for that kind.
    /// </summary>
    public static byte[] Restyle(byte[] pdf, int obj, string? contents = null, uint? color = null, uint? interior = null,
        bool clearInterior = false, double? width = null, double? fontSize = null, double? opacity = null)
    {
        var u = new PdfUpdate(pdf);
        var d = u.Dict(new PdfRef(obj, 0))?.Clone() ?? throw new ArgumentException("annotation missing");
        var info = Read(u.File, d, obj, 0);
        var s = SpecFrom(info);
        if (contents != null) { s.Contents = contents; d["Contents"] = PdfString.Text(contents); }
        if (color is { } c) { s.Color = c; if (info.Kind != AnnotKind.FreeText) d["C"] = Rgb(c); }
        // clearInterior takes precedence over interior.
        if (clearInterior) { s.Interior = null; d.Remove("IC"); if (info.Kind == AnnotKind.FreeText) d["C"] = new PdfArray(); }
        else if (interior is { } fill) { s.Interior = fill; if (info.Kind == AnnotKind.FreeText) d["C"] = Rgb(fill); else d["IC"] = Rgb(fill); }
        if (width is { } w) { s.Width = w; d["BS"] = new PdfDict { ["W"] = new PdfNum(w) }; }
        if (opacity is { } o) { s.Opacity = o; d["CA"] = new PdfNum(o); }
        if (fontSize is { } fs) s.FontSize = fs;
        if (info.Kind == AnnotKind.FreeText)
        {
            d["DA"] = new PdfString(PdfEncoding.Latin1($"/Helv {ContentText.F(s.FontSize)} Tf {ColorOps(s.Color, false)}"), false);
            // The box only grows and stays anchored at the top-left. The minimum width is the
            // current width, and the maximum is at least 420.
            if (contents != null || fontSize is not null)
            {
                // grow the box to the new text (top-left anchored)
                var fitted = FittedTextRect(s.Contents, s.FontSize, info.Rect.L, info.Rect.T, Math.Max(40, info.Rect.W), Math.Max(420, info.Rect.W));
                // Example: a 100-wide, 30-high box whose new text fits 21.8 high keeps its bottom,
                // but text needing 50 moves the bottom down to T − 50.
                s.Rect = new PRect(info.Rect.L, Math.Min(info.Rect.B, fitted.B), Math.Max(info.Rect.R, info.Rect.L + fitted.W), info.Rect.T);
                d["Rect"] = s.Rect.ToArray();
            }
        }
        d["M"] = PdfString.Text(PdfDate());
        // FreeText is always redrawn here, even without the /T title that CanRedraw requires,
        // using the possibly grown s.Rect.
        if (CanRedraw(info) || info.Kind == AnnotKind.FreeText) { if (Appearance(u, s, s.Rect) is { } ap) d["AP"] = new PdfDict { ["N"] = ap }; }
        u.Set(obj, d);
        return u.ToBytes(false);
    }

    // ---------- comments ----------

    public static byte[] DeleteWhere(ZDocument doc, Func<AnnotInfo, bool> match)
    {
        // When nothing matches, the document's current bytes are returned unchanged.
        var objs = All(doc).Where(match).Select(a => a.Obj).ToList();
        return objs.Count == 0 ? doc.Bytes : Delete(doc.Bytes, objs);
    }

    /// <summary>
    /// Groups comment annotations under one-based page headings and flattens line breaks in their
    /// contents to spaces. Returns "No comments." when there are none.
    /// </summary>
    public static string Summary(ZDocument doc)
    {
        var lines = new List<string>();
        for (var i = 0; i < doc.File.Pages.Count; i++)
        {
            var on = List(doc, i).Where(a => a.IsComment).ToList();
            if (on.Count == 0) continue;
            lines.Add($"Page {i + 1}");
            foreach (var a in on)
            {
                var who = a.Author.Length > 0 ? a.Author : "Unknown";
                // The date uses the current culture's general short date-and-time format, and is
                // empty when there is no /M.
                var dt = a.Modified?.ToString("g", CultureInfo.CurrentCulture) ?? "";
                lines.Add($"  - {a.Label} by {who} {dt}: {a.Contents.Replace("\r", " ").Replace("\n", " ")}");
            }
        }
        return lines.Count == 0 ? "No comments." : string.Join(Environment.NewLine, lines);
    }

    // ---------- hit testing ----------

    public static AnnotInfo? HitTest(ZDocument doc, int page, double x, double y, bool includeWidgets = false, double slop = 3)
    {
        // Walks in reverse /Annots order, so the last-drawn, topmost annotation wins. Popups and
        // hidden annotations are skipped, and widgets are skipped unless includeWidgets is set.
        // Quads get a fixed 1-pt margin, while other kinds use slop around their Rect.
        var list = List(doc, page);
        for (var i = list.Count - 1; i >= 0; i--)
        {
            var a = list[i];
            if (a.Kind == AnnotKind.Popup || a.Hidden) continue;
            if (!includeWidgets && a.Kind == AnnotKind.Widget) continue;
            var hit = a.Quads.Count > 0 ? a.Quads.Any(q => q.Inflate(1).Contains(x, y)) : a.Rect.Inflate(slop).Contains(x, y);
            if (hit) return a;
        }
        return null;
    }

    /// <summary>
    /// Guards measureContext, which MeasureUnicode creates once and reuses for all callers.
    /// </summary>
    static readonly object measureLock = new();
    static XGraphics? measureContext;
}
