using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ZalleTor.Convert;

/// <summary>The formats a PDF is exported to: documents first, then the images Raster encodes.</summary>
public enum ExportFormat { Word, Rtf, Text, Html, Png, Jpeg, Tiff }

/// <summary>
/// PDF → Word, RTF, text or HTML from the paragraphs and headings TextLayout finds, and PDF → page
/// images through Raster.
/// </summary>
public static class Exporter
{
    /// <summary>Page images are rendered at 150 dpi.</summary>
    const double Dpi = 150;

    public static bool IsImage(ExportFormat f) => f is ExportFormat.Png or ExportFormat.Jpeg or ExportFormat.Tiff;

    public static string DisplayName(ExportFormat f) => f switch
    {
        ExportFormat.Word => "Word document",
        ExportFormat.Rtf => "Rich Text (RTF)",
        ExportFormat.Text => "Plain text",
        ExportFormat.Html => "Web page (HTML)",
        ExportFormat.Png => "PNG images",
        ExportFormat.Jpeg => "JPEG images",
        _ => "TIFF image",
    };

    public static string Extension(ExportFormat f) => f switch
    {
        ExportFormat.Word => ".docx",
        ExportFormat.Rtf => ".rtf",
        ExportFormat.Text => ".txt",
        ExportFormat.Html => ".html",
        ExportFormat.Png => ".png",
        ExportFormat.Jpeg => ".jpg",
        _ => ".tiff",
    };

    /// <summary>
    /// Writes the pages (0-based; null = all) into the folder: one PNG or JPEG per page named
    /// "baseName-N" with N the 1-based page number, or one multi-page TIFF named baseName. Returns
    /// the files written.
    /// </summary>
    public static List<string> ExportImages(ZDocument doc, IEnumerable<int>? pages, ExportFormat format, string folder, string baseName, IProgress<double>? progress)
    {
        if (!IsImage(format)) throw new ArgumentException($"{format} is not an image format.");
        var list = (pages ?? Enumerable.Range(0, doc.PageCount)).ToList();
        List<string> written = [];
        List<RasterImage> frames = [];
        for (int i = 0; i < list.Count; i++)
        {
            progress?.Report(i / (double)Math.Max(1, list.Count));
            var img = Raster.Rasterize(doc, list[i], Dpi);
            if (format == ExportFormat.Tiff) { frames.Add(img); continue; }
            string path = Path.Combine(folder, $"{baseName}-{list[i] + 1}{Extension(format)}");
            File.WriteAllBytes(path, Raster.Encode(img, format == ExportFormat.Jpeg ? ImageFormat.Jpeg : ImageFormat.Png));
            written.Add(path);
        }
        if (format == ExportFormat.Tiff)
        {
            string path = Path.Combine(folder, baseName + Extension(format));
            File.WriteAllBytes(path, Raster.EncodeTiff(frames));
            written.Add(path);
        }
        progress?.Report(1);
        return written;
    }

    /// <summary>The pages (0-based; null = all) as a Word, RTF, text or HTML file, in reading order.</summary>
    public static byte[] Document(ZDocument doc, ExportFormat format, IEnumerable<int>? pages, string title)
    {
        var list = (pages ?? Enumerable.Range(0, doc.PageCount)).ToList();
        // One body size for all the pages, so a heading is judged the same way on every page.
        double body = TextLayout.BodySize(doc, list);
        var paras = list.SelectMany(p => TextLayout.Paragraphs(doc, p, body))
            .Select(p => (p.HeadingLevel, Runs: Runs(p))).Where(p => p.Runs.Count > 0).ToList();
        return format switch
        {
            ExportFormat.Word => Docx(paras, title),
            ExportFormat.Rtf => Encoding.ASCII.GetBytes(Rtf(paras, title)),
            ExportFormat.Text => Encoding.UTF8.GetBytes(string.Join("\r\n\r\n", paras.Select(p => string.Concat(p.Runs.Select(r => r.Text))))),
            ExportFormat.Html => Encoding.UTF8.GetBytes(Html(paras, title)),
            _ => throw new ArgumentException($"{format} is an image format."),
        };
    }

    /// <summary>
    /// The paragraph's words, hyphens rejoined, as runs of equal boldness; each run after the first
    /// starts with the space that separates it from the one before.
    /// </summary>
    static List<(string Text, bool Bold)> Runs(TextParagraph p)
    {
        List<(string Text, bool Bold)> runs = [];
        foreach (WordBox w in p.Words())
        {
            // Control characters from fonts without a usable text mapping are not allowed in XML.
            string t = new(w.Text.Where(c => c >= ' ' && c != '\uFFFE' && c != '\uFFFF').ToArray());
            if (t.Length == 0) continue;
            if (runs.Count > 0 && runs[^1].Bold == w.Bold) runs[^1] = (runs[^1].Text + " " + t, w.Bold);
            else runs.Add((runs.Count > 0 ? " " + t : t, w.Bold));
        }
        return runs;
    }

    static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>
    /// A minimal WordprocessingML package: the document, its styles (Normal, Heading1, Heading2) and
    /// the core properties holding the title.
    /// </summary>
    static byte[] Docx(List<(int HeadingLevel, List<(string Text, bool Bold)> Runs)> paras, string title)
    {
        XNamespace rel = "http://schemas.openxmlformats.org/package/2006/relationships";
        XNamespace ct = "http://schemas.openxmlformats.org/package/2006/content-types";
        const string officeRel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";
        XElement Rel(string id, string type, string target) =>
            new(rel + "Relationship", new XAttribute("Id", id), new XAttribute("Type", type), new XAttribute("Target", target));
        XElement Val(string name, object v) => new(W + name, new XAttribute(W + "val", v));
        // Headings are bold by their style, so only body runs say bold themselves.
        XElement Para(int level, List<(string Text, bool Bold)> runs) => new(W + "p",
            level > 0 ? new XElement(W + "pPr", Val("pStyle", "Heading" + level)) : null,
            runs.Select(r => new XElement(W + "r",
                r.Bold && level == 0 ? new XElement(W + "rPr", new XElement(W + "b")) : null,
                new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), r.Text))));
        XElement Style(string id, string name, int outline, int halfPoints) => new(W + "style",
            new XAttribute(W + "type", "paragraph"), new XAttribute(W + "styleId", id), Val("name", name),
            Val("basedOn", "Normal"), Val("next", "Normal"), new XElement(W + "qFormat"),
            new XElement(W + "pPr", new XElement(W + "keepNext"), Val("outlineLvl", outline)),
            new XElement(W + "rPr", new XElement(W + "b"), Val("sz", halfPoints)));

        var parts = new (string Name, XElement Xml)[]
        {
            ("[Content_Types].xml", new XElement(ct + "Types",
                new XElement(ct + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                new XElement(ct + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                new XElement(ct + "Override", new XAttribute("PartName", "/word/document.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml")),
                new XElement(ct + "Override", new XAttribute("PartName", "/word/styles.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml")),
                new XElement(ct + "Override", new XAttribute("PartName", "/docProps/core.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.core-properties+xml")))),
            ("_rels/.rels", new XElement(rel + "Relationships",
                Rel("rId1", officeRel + "officeDocument", "word/document.xml"),
                Rel("rId2", "http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties", "docProps/core.xml"))),
            ("word/_rels/document.xml.rels", new XElement(rel + "Relationships", Rel("rId1", officeRel + "styles", "styles.xml"))),
            ("word/document.xml", new XElement(W + "document", new XAttribute(XNamespace.Xmlns + "w", W.NamespaceName),
                new XElement(W + "body", paras.Select(p => Para(p.HeadingLevel, p.Runs))))),
            ("word/styles.xml", new XElement(W + "styles", new XAttribute(XNamespace.Xmlns + "w", W.NamespaceName),
                new XElement(W + "style", new XAttribute(W + "type", "paragraph"), new XAttribute(W + "default", "1"), new XAttribute(W + "styleId", "Normal"),
                    Val("name", "Normal"), new XElement(W + "qFormat"), new XElement(W + "rPr", Val("sz", 22))),
                Style("Heading1", "heading 1", 0, 32), Style("Heading2", "heading 2", 1, 26))),
            ("docProps/core.xml", new XElement((XNamespace)"http://schemas.openxmlformats.org/package/2006/metadata/core-properties" + "coreProperties",
                new XAttribute(XNamespace.Xmlns + "dc", "http://purl.org/dc/elements/1.1/"),
                new XElement((XNamespace)"http://purl.org/dc/elements/1.1/" + "title", title))),
        };
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (name, xml) in parts)
            {
                using var w = XmlWriter.Create(zip.CreateEntry(name).Open(), new XmlWriterSettings { Encoding = new UTF8Encoding(false), CloseOutput = true });
                new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), xml).Save(w);
            }
        return ms.ToArray();
    }

    /// <summary>RTF in ASCII: headings bold at 16 and 14 pt with their outline level, body 12 pt.</summary>
    static string Rtf(List<(int HeadingLevel, List<(string Text, bool Bold)> Runs)> paras, string title)
    {
        var sb = new StringBuilder(@"{\rtf1\ansi\ansicpg1252\deff0\uc1{\fonttbl{\f0\fswiss Arial;}}{\info{\title ").Append(RtfText(title)).Append("}}\n");
        foreach (var (level, runs) in paras)
        {
            sb.Append(@"\pard\plain").Append(level > 0 ? $@"\outlinelevel{level - 1}\b\fs{(level == 1 ? 32 : 28)} " : @"\fs24 ");
            foreach (var (text, bold) in runs)
                sb.Append(bold && level == 0 ? @"{\b " + RtfText(text) + "}" : RtfText(text));
            sb.Append("\\par\n");
        }
        return sb.Append('}').ToString();
    }

    /// <summary>Escapes \, { and }; every non-ASCII UTF-16 unit becomes \uN with N signed 16-bit and ? as the fallback.</summary>
    static string RtfText(string s)
    {
        var sb = new StringBuilder();
        foreach (char c in s)
        {
            if (c is '\\' or '{' or '}') sb.Append('\\').Append(c);
            else if (c > 127) sb.Append(@"\u").Append((short)c).Append('?');
            else sb.Append(c);
        }
        return sb.ToString();
    }

    static string Html(List<(int HeadingLevel, List<(string Text, bool Bold)> Runs)> paras, string title)
    {
        var sb = new StringBuilder("<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\">\n<title>")
            .Append(Esc(title)).Append("</title>\n</head>\n<body>\n");
        foreach (var (level, runs) in paras)
        {
            string tag = level > 0 ? "h" + level : "p";
            sb.Append('<').Append(tag).Append('>');
            foreach (var (text, bold) in runs)
                sb.Append(bold && level == 0 ? "<b>" + Esc(text) + "</b>" : Esc(text));
            sb.Append("</").Append(tag).Append(">\n");
        }
        return sb.Append("</body>\n</html>\n").ToString();
    }

    /// <summary>Only the markup characters are escaped; other text stays as it is, in UTF-8.</summary>
    static string Esc(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
}
