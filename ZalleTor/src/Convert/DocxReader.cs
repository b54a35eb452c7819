/*
 * Unzips a .docx and turns its body into a flat list of RichParagraph blocks. Read first loads
 * three parts: styles.xml for the default size and each style's heading level, bold, italic, size
 * and basedOn parent; the relationship targets used to find embedded images; and list formats
 * keyed by list id and level. Local functions then walk the body. Walk, Paragraph, WalkRuns and
 * Run share the paras output list and the list counters. ResolveStyle folds a style's basedOn
 * chain. Flush turns buffered text into a run at the end of each run and before an image or page
 * break. Tables become one tab-separated paragraph per row, and images become their own paragraphs
 * after the text they were anchored in.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace ZalleTor.Convert;

/// <summary>
/// Reads a .docx back into rich paragraphs, so a saved document can be opened in the editor
/// again with its formatting, images, headings, lists, tables and page breaks intact.
/// </summary>
public static class DocxReader
{
    /// <summary>
    /// Every element and attribute name in these parts is namespace-qualified, so lookups combine
    /// one of these namespaces with the local name.
    /// </summary>
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private static readonly XNamespace WP = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";

    /// <summary>
    /// Heading 0 means the style is not a heading. Bold, Italic or Size left null means the style
    /// is silent on it, so ResolveStyle can take the value from the basedOn parent. Size is in
    /// points.
    /// </summary>
    private sealed record Style(string? BasedOn, int Heading, bool? Bold, bool? Italic, double? Size, bool Title);

    public static List<RichParagraph> Read(byte[] docx)
    {
        // The archive stays open until Read returns, which the image copies in Run rely on.
        using var zip = new ZipArchive(new MemoryStream(docx), ZipArchiveMode.Read);
        XDocument doc = Xml(zip, "word/document.xml");
        // Styles, relationships (for images) and list definitions, all of which also describe
        // formatting that direct run properties alone don't: "Heading1" is bigger AND bold
        // because its *style* says so, and a list item's marker lives in numbering, not in
        // the paragraph. Without these, a round trip loses every heading.
        Dictionary<string, Style> styles = [];
        // Stays 11 pt when styles.xml is absent or gives no default size.
        double defaultSize = 11;
        if (zip.GetEntry("word/styles.xml") is not null)
        {
            XDocument s = Xml(zip, "word/styles.xml");
            // Word stores sz in half-points, so a value of 24 becomes 12 pt. The same halving is
            // applied to style and run sizes below.
            if (double.TryParse(s.Root?.Element(W + "docDefaults")?.Element(W + "rPrDefault")?.Element(W + "rPr")?.Element(W + "sz")?.Attribute(W + "val")?.Value, out double dz))
            {
                defaultSize = dz / 2.0;
            }
            foreach (XElement st in s.Root?.Elements(W + "style") ?? [])
            {
                string? id = st.Attribute(W + "styleId")?.Value;
                // A style without an id can never be referenced by pStyle, rStyle or basedOn.
                if (id is null)
                {
                    continue;
                }
                // Uses the display name when present, else the id, lowercased so "Heading 2" and
                // "heading 2" match alike.
                string name = (st.Element(W + "name")?.Attribute(W + "val")?.Value ?? id).ToLowerInvariant();
                int level = 0;
                // Matches "heading 3" or "heading3" and yields level 3. Only a single digit is
                // accepted.
                var m = System.Text.RegularExpressions.Regex.Match(name, "^heading\\s*(\\d)$");
                if (m.Success)
                {
                    level = int.Parse(m.Groups[1].Value);
                }
                string? outline = st.Element(W + "pPr")?.Element(W + "outlineLvl")?.Attribute(W + "val")?.Value;
                // Used only when the name gave no level. outlineLvl is zero-based, so 0 becomes
                // level 1, and values of 9 or more are ignored.
                if (level == 0 && int.TryParse(outline, out int ol) && ol < 9)
                {
                    level = ol + 1;
                }
                XElement? rpr = st.Element(W + "rPr");
                double? size = double.TryParse(rpr?.Element(W + "sz")?.Attribute(W + "val")?.Value, out double sz)
                    ? sz / 2.0 : null;
                // A repeated styleId overwrites the earlier entry.
                styles[id] = new Style(st.Element(W + "basedOn")?.Attribute(W + "val")?.Value, level,
                    Toggle(rpr?.Element(W + "b")), Toggle(rpr?.Element(W + "i")), size, name == "title");
            }
        }

        // Relationship id to target path, looked up by Run when a drawing embeds a picture.
        Dictionary<string, string> rels = [];
        if (zip.GetEntry("word/_rels/document.xml.rels") is not null)
        {
            foreach (XElement rel in Xml(zip, "word/_rels/document.xml.rels").Root?.Elements() ?? [])
            {
                // In the .rels part these attributes carry no namespace, unlike the W-qualified
                // ones elsewhere.
                string? id = rel.Attribute("Id")?.Value;
                string? target = rel.Attribute("Target")?.Value;
                if (id is not null && target is not null)
                {
                    rels[id] = target;
                }
            }
        }

        // (numId, ilvl) → format, with the numId → abstractNum indirection resolved, since
        // two unrelated lists can share an abstract definition and differ only in their start.
        Dictionary<(string, int), string> numFormats = [];
        if (zip.GetEntry("word/numbering.xml") is not null)
        {
            XElement nr = Xml(zip, "word/numbering.xml").Root!;
            // ToDictionary throws if two abstractNum elements share an id. An element without an
            // id is keyed by the empty string.
            Dictionary<string, XElement> abstracts = nr.Elements(W + "abstractNum")
                .ToDictionary(a => a.Attribute(W + "abstractNumId")?.Value ?? "", a => a);
            foreach (XElement num in nr.Elements(W + "num"))
            {
                string numId = num.Attribute(W + "numId")?.Value ?? "";
                string absId = num.Element(W + "abstractNumId")?.Attribute(W + "val")?.Value ?? "";
                if (!abstracts.TryGetValue(absId, out XElement? abs))
                {
                    continue;
                }
                foreach (XElement lvl in abs.Elements(W + "lvl"))
                {
                    if (int.TryParse(lvl.Attribute(W + "ilvl")?.Value, out int il))
                    {
                        // A level without numFmt is treated as a bullet.
                        numFormats[(numId, il)] = lvl.Element(W + "numFmt")?.Attribute(W + "val")?.Value ?? "bullet";
                    }
                }
            }
        }

        List<RichParagraph> paras = [];
        // Running item numbers per (numId, level), so numbering continues across any content
        // between items of the same list.
        Dictionary<(string, int), int> counters = [];
        bool pageBreak = false;

        // A document.xml without a body makes the whole read fail.
        XElement body = doc.Root?.Element(W + "body")
            ?? throw new InvalidDataException("This Word document has no body.");
        Walk(body);
        return paras;

        // Recurses into content controls and custom XML so their paragraphs are not lost. Any
        // other body child, such as section properties, is skipped.
        void Walk(XElement parent)
        {
            foreach (XElement node in parent.Elements())
            {
                if (node.Name == W + "p")
                {
                    Paragraph(node);
                }
                else if (node.Name == W + "tbl")
                {
                    // Word tables don't map onto our model; flatten each row to one line with
                    // tabs between cells so the content survives instead of being dropped.
                    foreach (XElement tr in node.Elements(W + "tr"))
                    {
                        RichParagraph row = new() { PageBreakBefore = pageBreak };
                        pageBreak = false;
                        bool first = true;
                        foreach (XElement tc in tr.Elements(W + "tc"))
                        {
                            // Walk renders the cell by appending to paras. Those entries are then
                            // cut out and merged into the row. For cells "A" and "B"/"C" the row's
                            // runs are A, tab, B, space, C. Images inside cells are dropped.
                            int start = paras.Count;
                            Walk(tc);
                            var cell = paras.Skip(start).Where(x => x.Image is null).ToList();
                            paras.RemoveRange(start, paras.Count - start);
                            if (!first)
                            {
                                row.Runs.Add(new RichRun("\t", false, false, false, null, null));
                            }
                            first = false;
                            for (int k = 0; k < cell.Count; k++)
                            {
                                if (k > 0)
                                {
                                    row.Runs.Add(new RichRun(" ", false, false, false, null, null));
                                }
                                row.Runs.AddRange(cell[k].Runs);
                            }
                        }
                        // Added even if every cell is empty, so the row count survives.
                        paras.Add(row);
                    }
                }
                else if (node.Name == W + "sdt")
                {
                    if (node.Element(W + "sdtContent") is { } content)
                    {
                        Walk(content);
                    }
                }
                else if (node.Name == W + "customXml")
                {
                    Walk(node);
                }
            }
        }

        void Paragraph(XElement p)
        {
            XElement? ppr = p.Element(W + "pPr");
            // A paragraph without pStyle resolves "Normal". If that id is undefined the result is
            // null, giving no heading and no style formatting.
            Style? style = ResolveStyle(ppr?.Element(W + "pStyle")?.Attribute(W + "val")?.Value ?? "Normal");
            var para = new RichParagraph
            {
                HeadingLevel = style?.Title == true ? 1 : Math.Min(style?.Heading ?? 0, 4),
                PageBreakBefore = pageBreak
            };
            pageBreak = false;
            // Toggle returns false only for an explicit off value such as "0" or "false", so
            // <w:pageBreakBefore/> with no value counts as on.
            if (ppr?.Element(W + "pageBreakBefore") is { } pb && Toggle(pb) != false)
            {
                para.PageBreakBefore = true;
            }

            // Any other alignment, including justified, falls back to Left.
            para.Align = ppr?.Element(W + "jc")?.Attribute(W + "val")?.Value switch
            {
                "center" => RichAlign.Center,
                "right" or "end" => RichAlign.Right,
                _ => RichAlign.Left
            };

            XElement? numPr = ppr?.Element(W + "numPr");
            if (numPr is not null)
            {
                string numId = numPr.Element(W + "numId")?.Attribute(W + "val")?.Value ?? "";
                // A missing or unparsable ilvl leaves lvl at 0.
                int.TryParse(numPr.Element(W + "ilvl")?.Attribute(W + "val")?.Value, out int lvl);
                // numId "0" marks a paragraph with no numbering, so it gets neither indent nor
                // marker.
                if (numId != "0")
                {
                    // A pair missing from numbering.xml is shown as a bullet.
                    string fmt = numFormats.GetValueOrDefault((numId, lvl), "bullet");
                    para.Indent = lvl;
                    if (fmt is "bullet" or "none")
                    {
                        // Bullets alternate by depth: • at even levels, ◦ at odd ones. "none"
                        // keeps the indent with an empty marker.
                        para.ListMarker = fmt == "none" ? "" : lvl % 2 == 0 ? "•" : "◦";
                    }
                    else
                    {
                        // Counting always starts at 1; a list's own start value is not read.
                        int n = counters.GetValueOrDefault((numId, lvl)) + 1;
                        counters[(numId, lvl)] = n;
                        // Entering a level resets every deeper level of the same list. After 1, a,
                        // b, 2, the next sub-item is a again.
                        foreach (var k in counters.Keys.Where(k => k.Item1 == numId && k.Item2 > lvl).ToList())
                        {
                            counters.Remove(k);
                        }
                        para.ListMarker = fmt switch
                        {
                            "lowerLetter" => ((char)('a' + (n - 1) % 26)) + ".",
                            "upperLetter" => ((char)('A' + (n - 1) % 26)) + ".",
                            "lowerRoman" => Roman(n).ToLowerInvariant() + ".",
                            "upperRoman" => Roman(n) + ".",
                            _ => n + "."
                        };
                    }
                }
            }

            // Pictures anchored in this paragraph come out as their own blocks after it, the
            // same shape the editor gives them.
            List<RichParagraph> pending = [];
            WalkRuns(p, ref para, pending, style);
            // A paragraph that held only images is dropped so the pictures stand alone. An empty
            // paragraph with no images is kept as a blank line.
            if (para.PageBreakBefore || !para.IsEmpty || pending.Count == 0)
            {
                paras.Add(para);
            }
            paras.AddRange(pending);
        }

        // para is passed by ref because a page break inside a run replaces it with a new
        // paragraph, and later runs must append there. Wrappers such as hyperlinks and insertions
        // are descended into. Other children, deletions among them, are skipped, so their text is
        // not read.
        void WalkRuns(XElement parent, ref RichParagraph para, List<RichParagraph> pending, Style? paraStyle)
        {
            foreach (XElement node in parent.Elements())
            {
                if (node.Name == W + "r")
                {
                    Run(node, ref para, pending, paraStyle);
                }
                else if (node.Name == W + "hyperlink" || node.Name == W + "ins"
                    || node.Name == W + "smartTag" || node.Name == W + "fldSimple"
                    || node.Name == W + "sdt" || node.Name == W + "sdtContent" || node.Name == W + "customXml")
                {
                    WalkRuns(node, ref para, pending, paraStyle);
                }
            }
        }

        void Run(XElement r, ref RichParagraph para, List<RichParagraph> pending, Style? paraStyle)
        {
            XElement? rpr = r.Element(W + "rPr");
            // A run can carry its weight directly (<w:b/>), or only through its own style or
            // its paragraph's style. Merge them, direct winning.
            Style? rstyle = ResolveStyle(rpr?.Element(W + "rStyle")?.Attribute(W + "val")?.Value);
            // Precedence is direct property, then the run style, then the paragraph style, then
            // false. A run with <w:b w:val="0"/> in a bold heading style is therefore not bold.
            bool bold = Toggle(rpr?.Element(W + "b")) ?? rstyle?.Bold ?? paraStyle?.Bold ?? false;
            bool italic = Toggle(rpr?.Element(W + "i")) ?? rstyle?.Italic ?? paraStyle?.Italic ?? false;
            string? u = rpr?.Element(W + "u")?.Attribute(W + "val")?.Value;
            // Any underline value other than "none" counts, e.g. "single" or "double".
            bool underline = u is not null && u != "none";
            double? size = double.TryParse(rpr?.Element(W + "sz")?.Attribute(W + "val")?.Value, out double hp)
                ? hp / 2.0 : rstyle?.Size ?? paraStyle?.Size;
            // Heading paragraphs keep a null size when nothing sets one. Body text falls back to
            // the document default.
            if (size is null && para.HeadingLevel == 0)
            {
                size = defaultSize;
            }
            // Only the ascii font slot is read.
            string? font = rpr?.Element(W + "rFonts")?.Attribute(W + "ascii")?.Value;
            StringBuilder sb = new();
            foreach (XElement child in r.Elements())
            {
                if (child.Name == W + "t")
                {
                    sb.Append(child.Value);
                }
                else if (child.Name == W + "tab")
                {
                    sb.Append('\t');
                }
                else if (child.Name == W + "noBreakHyphen")
                {
                    sb.Append('\u2011');
                }
                else if (child.Name == W + "cr")
                {
                    sb.Append('\n');
                }
                else if (child.Name == W + "br")
                {
                    if (child.Attribute(W + "type")?.Value == "page")
                    {
                        Flush(sb, para, bold, italic, underline, size, font);
                        // When nothing has been collected yet, the break simply marks the current
                        // paragraph rather than creating an empty one.
                        if (para.IsEmpty && pending.Count == 0)
                        {
                            para.PageBreakBefore = true;
                        }
                        else
                        {
                            // The page break sits *inside* this paragraph, so split: the text
                            // before it stands alone, and what comes after starts a new
                            // paragraph carrying the break ahead of itself.
                            if (!para.IsEmpty || para.PageBreakBefore)
                            {
                                paras.Add(para);
                            }
                            paras.AddRange(pending);
                            pending.Clear();
                            // The continuation keeps heading level and alignment but not the list
                            // indent or marker.
                            para = new RichParagraph
                            {
                                HeadingLevel = para.HeadingLevel,
                                Align = para.Align,
                                PageBreakBefore = true
                            };
                        }
                    }
                    else
                    {
                        sb.Append('\n');
                    }
                }
                else if (child.Name == W + "drawing")
                {
                    Flush(sb, para, bold, italic, underline, size, font);
                    // Only the first picture reference and the first extent inside the drawing are
                    // used.
                    string? rid = child.Descendants(A + "blip").FirstOrDefault()?.Attribute(R + "embed")?.Value;
                    XElement? ext = child.Descendants(WP + "extent").FirstOrDefault();
                    string? target;
                    if (rid is not null && rels.TryGetValue(rid, out target))
                    {
                        // Targets are relative to word/, so "media/image1.png" becomes
                        // "word/media/image1.png". A leading slash means a path from the archive
                        // root.
                        string path = target.StartsWith('/') ? target.TrimStart('/') : "word/" + target;
                        ZipArchiveEntry? entry = zip.GetEntry(path);
                        if (entry is not null)
                        {
                            using Stream s = entry.Open();
                            using var ms = new MemoryStream();
                            s.CopyTo(ms);
                            double.TryParse(ext?.Attribute("cx")?.Value, out double cx);
                            double.TryParse(ext?.Attribute("cy")?.Value, out double cy);
                            // Extents are in EMU, 12700 to a point, so cx 914400 gives 72 pt. A
                            // missing extent gives 0. An unresolved relationship or entry leaves
                            // no image.
                            pending.Add(new RichParagraph
                            {
                                Image = ms.ToArray(),
                                ImageWidth = cx / 12700.0,
                                ImageHeight = cy / 12700.0,
                                Align = para.Align
                            });
                        }
                    }
                }
                else if (child.Name == W + "lastRenderedPageBreak")
                {
                    // Layout hint Word records for itself, not a real break.
                }
            }
            // Writes out the text after the last image or break, or the whole run if neither
            // occurred.
            Flush(sb, para, bold, italic, underline, size, font);
        }

        // Each paragraph's *style* is itself a source of formatting: every "Heading1" carries
        // its size and weight in styles.xml and in nothing of its own, so without resolving
        // this a document full of headings reads back as flat body text.
        Style? ResolveStyle(string? id)
        {
            Style? result = null;
            int guard = 0;
            // Walks the basedOn chain from the given style upward, at most 10 steps, stopping at
            // an unknown or null id. A nearer style wins each property it sets. Heading 0 and null
            // fields count as unset, and Title holds if any style in the chain has it. With
            // Heading1 at 16 pt based on Normal at 11 pt, the result is 16 pt.
            while (id is not null && guard++ < 10 && styles.TryGetValue(id, out Style? s))
            {
                result = result is null ? s : result with
                {
                    Heading = result.Heading != 0 ? result.Heading : s.Heading,
                    Bold = result.Bold ?? s.Bold,
                    Italic = result.Italic ?? s.Italic,
                    Size = result.Size ?? s.Size,
                    Title = result.Title || s.Title
                };
                id = s.BasedOn;
            }
            return result;
        }

        void Flush(StringBuilder sb, RichParagraph para, bool bold, bool italic, bool underline, double? size, string? font)
        {
            // Empty buffers produce no run, so back-to-back flushes add nothing.
            if (sb.Length > 0)
            {
                para.Runs.Add(new RichRun(sb.ToString(), bold, italic, underline, size, font));
                sb.Clear();
            }
        }
    }

    /// <summary>
    /// null means the element is absent. An element with no val means on. Otherwise only "true",
    /// "1" or "on" give true, and anything else, such as "0", "false" or "off", gives false.
    /// </summary>
    private static bool? Toggle(XElement? e)
    {
        if (e is null)
        {
            return null;
        }
        string? v = e.Attribute(W + "val")?.Value;
        return v is null or "true" or "1" or "on";
    }

    /// <summary>
    /// Greedy subtraction over the table, largest first, so 14 gives X then IV. Zero or negative
    /// input yields an empty string.
    /// </summary>
    private static string Roman(int n)
    {
        ReadOnlySpan<(int Value, string Symbol)> map =
        [
            (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"),
            (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I")
        ];
        StringBuilder sb = new();
        foreach ((int value, string symbol) in map)
        {
            while (n >= value)
            {
                sb.Append(symbol);
                n -= value;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Throws if the entry is missing. The entry stream is closed once the XML is loaded.
    /// </summary>
    private static XDocument Xml(ZipArchive zip, string name)
    {
        using Stream s = (zip.GetEntry(name) ?? throw new InvalidDataException(name + " is missing; this is not a Word document.")).Open();
        return XDocument.Load(s);
    }
}
