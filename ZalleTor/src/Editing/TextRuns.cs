using System.Globalization;
using System.Text;
using ZalleTor.Pdf;

namespace ZalleTor.Editing;

/// <summary>
/// Measures and splits the operands of text-showing operators (Tj, TJ, ' and ").
/// Operands are tokenised into decoded string codes and TJ position adjustments.
/// </summary>
public static class TextRuns
{
    /// <summary>Base font of each Tf resource in the page resources, from the font dicts' /BaseFont.</summary>
    public static Dictionary<string, string> BaseFonts(PdfFile file, PdfDict res)
    {
        var dict = new Dictionary<string, string>();
        var fonts = file.Dict(res?["Font"]);

        if (fonts == null)
            return dict;

        foreach (var kv in fonts.Entries)
        {
            var f = file.Dict(kv.Value);

            if (f == null)
                continue;

            if (file.Resolve(f["BaseFont"])?.Name is { } baseFont)
                dict[kv.Key] = baseFont;
        }

        return dict;
    }

    /// <summary>
    /// Width metrics of every Tf resource in the page resources. Simple fonts use /Widths
    /// (falling back to standard-font widths when absent); Identity-H Type0 fonts use the
    /// descendant font's /DW and /W. Space codes come from /ToUnicode where present.
    /// </summary>
    public static Dictionary<string, FontMetrics> FontWidths(PdfFile file, PdfDict res)
    {
        var dict      = new Dictionary<string, FontMetrics>();
        var fonts     = file.Dict(res?["Font"]);

        if (fonts == null)
            return dict;

        foreach (var kv in fonts.Entries)
        {
            var f = file.Dict(kv.Value);

            if (f == null)
                continue;

            FontMetrics? metrics = null;
            var          sub     = file.Resolve(f["Subtype"])?.Name;
            var          baseFont = file.Resolve(f["BaseFont"])?.Name ?? "";

            switch (sub)
            {
                case "Type1":
                case "TrueType":
                case "MMType1":
                case "Type3":
                    if (file.Array(f["Widths"]) is { } wArr
                        && file.Num(f["FirstChar"])                         is { } first)
                    {
                        metrics = new FontMetrics
                                  {
                                      First   = (int)first, Widths = wArr.Items.Select(i => file.Num(i) ?? 0).ToArray()
                                  };

                        // Type3 widths are scaled by the first /FontMatrix entry;
                        // other subtypes use 1/1000.
                        if (sub == "Type3")
                        {
                            var m = file.Array(f["FontMatrix"])?.Items.Select(i => file.Num(i) ?? 0).ToArray();
                            // A missing, short or zero-scale matrix falls back to 1/1000, so a
                            // zero matrix entry never yields zero widths.
                            metrics.UnitScale = m is { Length: 6 } && m[0] != 0 ? m[0] : 0.001;
                        }
                    }
                    else if (sub != "Type3")
                    {
                        // No /Widths: use the standard font widths for known names.
                        metrics = StandardMetrics(baseFont);
                    }

                    break;
                // Only Identity-H Type0 fonts are measured; any other encoding leaves the font out
                // of the result, so its runs cannot be measured or split.
                case "Type0" when file.Resolve(f["Encoding"]) is not { } enc || enc.Name != "Identity-H":
                    break;
                // Only the first descendant font is read; its widths are keyed by two-byte code,
                // treating code and CID as equal under Identity-H.
                case "Type0" when file.Array(f["DescendantFonts"]) is { Count: > 0 } desc && file.Dict(desc[0]) is { } df:
                    var c = new FontMetrics { BytesPerCode = 2, DefaultWidth = 1000, Spaces = [] };

                    if (file.Num(df["DW"]) is { } dw)
                        c.DefaultWidth = dw;

                    if (file.Array(df["W"]) is { } w)

                        for (var i = 0; i < w.Count;)
                        {
                            // A non-numeric start ends the scan; widths read so far are kept.
                            if (file.Num(w[i]) is not { } p)
                                break;

                            // Form "c [w1 w2 ...]": consecutive codes from c take the listed
                            // widths; a non-numeric entry gets the default width.
                            if (i + 1 < w.Count && file.Array(w[i + 1]) is { } ws)
                            {
                                for (var i0 = 0; i0 < ws.Count; i0++)
                                    c.Cid[(int)p + i0] = file.Num(ws[i0]) ?? c.DefaultWidth;

                                i += 2;
                            }
                            else if (i + 2 >= w.Count || file.Num(w[i + 1]) is not { } limit || file.Num(w[i + 2]) is not { } wd)
                            {
                                break;
                            }
                            else
                            {
                                // Reversed or huge ranges are skipped, capping one range at 65536
                                // entries so a bad /W cannot fill memory.
                                if (limit >= p && limit - p < 0x10000)
                                    for (var c0 = (int)p; c0 <= (int)limit; c0++) c.Cid[c0] = wd;

                                i += 3;
                            }
                        }

                    metrics = c;
                    break;
            }

            if (metrics != null)
            {
                // A code whose /ToUnicode destination is U+0020 counts as a space.
                if (file.Stream(f["ToUnicode"]) is { } tu)
                {
                    // A ToUnicode stream that fails to decode or scan leaves the space set as it
                    // was.
                    try
                    {
                        // Latin-1 keeps every stream byte as one char.
                        metrics.Spaces = SpaceCodes(PdfEncoding.Latin1(file.Decode(tu)));
                    }
                    catch
                    {
                    }

                    // A one-byte font with no mapped space falls back to code 32.
                    if (metrics is { BytesPerCode: 1, Spaces.Count: 0 } sp && sub != "Type3")
                        sp.Spaces.Add(32);
                }

                dict[kv.Key] = metrics;
            }
        }

        return dict;
    }

    /// <summary>
    /// Widths for standard font names that carry no /Widths: Courier is 600 for every code;
    /// Helvetica, Helvetica-Bold and Times (and their Arial/Times New Roman aliases) use the
    /// standard font widths, with control-range codes at 556.
    /// </summary>
    static FontMetrics StandardMetrics(string baseFont)
    {
        // A substring match, so any Courier variant name gets the fixed 600 width.
        if (baseFont.Contains("courier", StringComparison.OrdinalIgnoreCase))
            return new FontMetrics { Widths = Enumerable.Repeat(600.0, 256).ToArray() }; // every Courier weight is 600

        var name = baseFont.ToLowerInvariant();
        var std = name switch
                  {
                      "helvetica" or "arial" or "arialmt"             => "Helvetica"
                    , "helvetica-bold" or "arial-bold" or "arial,bold" or "arial-boldmt" => "Helvetica-Bold"
                    , "times-roman" or "timesnewroman" or "timesnewromanpsmt" => "Times"
                    , _                                             => null
                  };

        if (std == null)
            return null;

        var widths = new double[256];

        for (var c = 0; c < 256; c++)
        {
            // Codes below 32, 127 to 159 have no standard glyph here and take 556.
            var ch = c is >= 32 and < 127 or >= 160 ? (char)c : '\0';
            widths[c] = ch == '\0' ? 556 : StandardFonts.Width(std, ch);
        }

        return new FontMetrics { Widths = widths, DefaultWidth = 556 };
    }

    /// <summary>
    /// Codes a ToUnicode map sends to U+0020, from bfchar entries and from bfrange entries
    /// with a single start destination. A simple line scan rather than a CMap parser.
    /// </summary>
    public static HashSet<int> SpaceCodes(string cmap)
    {
        // Each <...> group on the line becomes one integer; a group that is not hex becomes -1 so
        // later positions stay aligned.
        List<int> Hexes(string line)
        {
            var r = new List<int>();
            for (var i0 = 0; ;)
            {
                var a = line.IndexOf('<', i0);

                if (a < 0)
                    break;

                var b = line.IndexOf('>', a);

                if (b < 0)
                    break;

                var s = line.Substring(a + 1, b - a - 1).Trim();
                r.Add(int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var p) ? p : -1);
                i0 = b + 1;
            }

            return r;
        }

        var spaces  = new HashSet<int>();
        // Put section keywords on lines of their own.
        var cmapLines = cmap.Replace("beginbfchar", "\nbeginbfchar\n").Replace("beginbfrange", "\nbeginbfrange\n")
                .Replace("endbfchar", "\nendbfchar\n").Replace("endbfrange", "\nendbfrange\n");
        string mode   = "";

        foreach (var raw in cmapLines.Split('\n', '\r'))
        {
            var line = raw.Trim();

            if (line.Length == 0)
                continue;

            if (line.EndsWith("beginbfchar"))
            {
                mode = "char";
                continue;
            }

            if (line.EndsWith("beginbfrange"))
            {
                mode = "range";
                continue;
            }

            // Any line starting with "end" closes a section, including endcmap and similar.
            if (line.StartsWith("end"))
            {
                mode = "";
                continue;
            }

            var h = Hexes(line);

            switch (mode)
            {
                case "char":
                    // Entries are read in pairs of source and destination; a trailing odd value is
                    // ignored.
                    for (var i = 0; i + 1 < h.Count; i += 2)
                        if (h[i + 1] == 0x20)
                            spaces.Add(h[i]);

                    break;
                case "range":
                    // A range <lo> <hi> <dst> maps lo+k to dst+k; the space code is lo + 0x20 -
                    // dst when 0x20 falls within dst..dst+(hi-lo). Example: <10> <20> <18> gives
                    // code 0x18.
                    for (var i = 0; i + 2 < h.Count; i += 3)

                        if (h[i + 1] >= h[i] && h[i + 2] <= 0x20 && 0x20 <= h[i + 2] + h[i + 1] - h[i])
                            spaces.Add(h[i] + 0x20 - h[i + 2]);

                    break;
            }
        }

        return spaces;
    }

    // ── code-level model
    public abstract record RunItem { }
    /// <summary>Decoded bytes of one string operand.</summary>
    public sealed record Codes(byte[] Bytes) : RunItem;
    /// <summary>TJ position adjustment in thousandths of text space.</summary>
    public sealed record Adjust(double Value) : RunItem;

    /// <summary>
    /// Returns null when the operand is not a string (for Tj) or not a well-formed array (for TJ);
    /// callers treat null as unmeasurable.
    /// </summary>
    public static List<RunItem> Items(byte[] t, bool array)
    {
        if (!array)
            return t.Length > 0 && (t[0] is 0x28 or 0x3C)
                       ? [new Codes(Lexer.DecodeString(t, 0, t.Length))]
                       : null;

        if (t.Length < 2 || t[0] != '[' || t[^1] != ']')
            return null;

        var r       = new List<RunItem>();
        var i       = 1;
        // The closing ']' is excluded, so scanning stops before it.
        var end     = t.Length - 1;

        while (i < end)
        {
            var c = t[i];

            if (Lexer.IsSpace(c))
            {
                i++;
            }
            else if (c == '(')
            {
                var depth = 0;
                int j;

                for (j = i; j < end; j++)
                {
                    // A backslash skips the next byte, so escaped parentheses do not change the
                    // nesting depth.
                    if (t[j] == '\\') j++; /* skip escape incl. \( */
                    else
                    {
                        if (t[j] == '(') depth++;
                        if (t[j] == ')' && --depth == 0) break;
                    }
                }

                // An unbalanced string ends the scan as malformed rather than running past the
                // array.
                if (j >= end)
                    return null;

                r.Add(new Codes(Lexer.DecodeString(t, i, j + 1)));
                i = j + 1;
            }
            else if (c == '<')
            {
                var j = Array.IndexOf(t, (byte)'>', i);

                // The closing '>' must lie inside the brackets.
                if (j < 0 || j >= end + 1)
                    return null;

                r.Add(new Codes(Lexer.DecodeString(t, i, j + 1)));
                i = j + 1;
            }
            else
            {
                var k = i;
                while (k < end && "+-.0123456789".IndexOf((char)t[k]) >= 0) k++;
                if (k == i || !double.TryParse(Encoding.ASCII.GetString(t, i, k - i),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var adjust))
                    return null;
                r.Add(new Adjust(adjust));
                i = k;
            }
        }

        return r;
    }


    /// <summary>Number of character codes: string bytes on /Tj, sum of the items' on TJ.</summary>
    public static int CodeCount(byte[] operand, bool array, int bytesPerCode = 1)
        => Items(operand, array)?.OfType<Codes>().Sum(c => c.Bytes.Length / Math.Max(1, bytesPerCode)) ?? operand.Length;

    /// <summary>Total advance of the operator's run, with Tc, Tw, Tz and font size applied.</summary>
    public static double? Advance(TextOp op, byte[] bytes, FontMetrics metrics)
    {
        // TJ adjustments subtract from the advance: a value of 1000 moves back one font-size unit
        // before horizontal scaling.
        if (Items(bytes[op.OperandStart..op.OperandEnd], op.IsArray) is not { } items)
            return null;

        var advance = 0.0;

        foreach (var item in items)
        {
            switch (item)
            {
                case Adjust { Value: var d }:
                    advance -= d / 1000.0 * op.TfSize * op.HScale;
                    break;
                case Codes { Bytes: var code }:
                    // Trailing bytes short of a full code are ignored.
                    for (var i = 0; i + metrics.BytesPerCode <= code.Length; i += metrics.BytesPerCode)
                    {
                        var v = metrics.BytesPerCode == 2 ? code[i] << 8 | code[i + 1] : code[i];

                        advance += (metrics.Width(v) * op.TfSize + op.CharSpacing
                                        + (v == 32 && metrics.BytesPerCode == 1 ? op.WordSpacing : 0)) * op.HScale;
                    }

                    break;
            }
        }

        return advance;
    }

    /// <summary>
    /// Split a text-showing operator's run by a position predicate: `keep` receives each
    /// glyph's midpoint along the line and a baseline offset. Returns null when nothing is
    /// removed, the original operator when nothing but spaces survives (unless
    /// <paramref name="keepFlow"/>), otherwise a copy carrying a replacement TJ array whose
    /// removed glyphs are turned into position adjustments, positioned at the first removal.
    /// </summary>
    public static TextOp Split(TextOp op, byte[] bytes, FontMetrics metrics,
        Func<double, double, bool> keep, bool keepFlow = false)
    {
        var span     = bytes[op.OperandStart..op.OperandEnd];
        // Glyphs are tested at a fixed height of 0.3 of the font size above the baseline.
        var baseline = 0.3 * op.TfSize;

        if (Items(span, op.IsArray) is not { } items)
            return keep(0, baseline) ? null : op;

        var scale = op.TfSize * op.HScale;

        if (scale == 0)
            return keep(0, baseline) ? null : op;

        var x       = 0.0;
        double? first = null;
        var anyKept = false;
        // Kept codes are grouped into code elements; adjustments and removed glyphs
        // merge into the adjustment element that follows them.
        var elements = new List<(List<int> codes, double thousandths)>();
        // Consecutive gaps merge into one number so the rebuilt array has no adjacent adjustments.
        Action<double> addGap = thousandths =>
                    {
                        if (thousandths == 0.0)
                            return;

                        if (elements.Count > 0 && elements[^1].codes is null)
                            elements[^1] = (null, elements[^1].thousandths + thousandths);
                        else
                            elements.Add((null, thousandths));
                    };
        Action<int> addCode = c =>
                  {
                      if (elements.Count == 0 || elements[^1].codes is null)
                          elements.Add((new List<int>(), 0));

                      elements[^1].codes.Add(c);
                  };

        foreach (var item in items)
        {
            switch (item)
            {
                case Adjust { Value: var d }:
                    x -= d / 1000 * scale;
                    addGap(d);
                    break;
                case Codes { Bytes: var code }:

                    for (var i = 0; i + metrics.BytesPerCode <= code.Length; i += metrics.BytesPerCode)
                    {
                        var v = metrics.BytesPerCode == 2 ? code[i] << 8 | code[i + 1] : code[i];
                        var w = (metrics.Width(v) * op.TfSize + op.CharSpacing
                                     + (v == 32 && metrics.BytesPerCode == 1 ? op.WordSpacing : 0))
                                * op.HScale;

                        // The glyph midpoint decides; a glyph half inside the area is kept or
                        // dropped as a whole.
                        if (keep(x + w / 2, baseline))
                        {
                            addCode(v);
                            if (!metrics.Spaces.Contains(v))
                                anyKept = true;
                        }
                        else
                        {
                            first ??= x;
                            // Removed glyph width becomes a negative adjustment in thousandths, so
                            // later kept glyphs stay where they were. Example: width 5 at scale 10
                            // gives -500.
                            addGap(-w / scale * 1000);
                        }

                        x += w;
                    }

                    break;
            }
        }

        if (first is not { } start)
            return null;

        // Only spaces would remain, so the caller gets the unchanged operator to remove it whole.
        if (!anyKept && !keepFlow)
            return op;

        var inner = "[" + string.Join(" ", elements
            .Select(e => e.codes != null
                             ? "<" + string.Concat(e.codes.Select(c => metrics.BytesPerCode == 2 ? c.ToString("X4") : c.ToString("X2"))) + ">"
                             : FormatNumber(e.thousandths))) + "]";
        // For ' and " the line move is kept by emitting an empty string with the original operator
        // before the TJ.
        var replacement = op.IsQuote ? $"() {(char)bytes[op.End - 1]} {inner} TJ" : op.IsArray ? inner : inner + " TJ";

        var result = op.Clone();
        result.Replacement = PdfEncoding.Latin1(replacement);

        if (op.IsQuote || !op.IsArray)
            result.ReplacesOperator = true;

        // The position is the text-space start of the first removed glyph, mapped through the
        // rendering matrix.
        var (px, py) = op.Trm.Apply(start, 0);
        result.X = px;
        result.Y = py;
        return result;
    }

    /// <summary>
    /// At most three decimals in invariant culture, giving PDF-valid numbers like 12.5 or -333.333.
    /// </summary>
    internal static string FormatNumber(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}
