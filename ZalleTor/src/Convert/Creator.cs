using System.Text;
using ZalleTor.Pdf;

namespace ZalleTor.Convert;

/// <summary>Creates PDFs from source files.</summary>
public static class Creator
{
    /// <summary>Picture inputs.</summary>
    public static readonly IReadOnlyList<string> ImageExtensions = new[]
    {
        "png", "jpg", "jpeg", "jpe", "jfif", "gif", "bmp", "dib", "tif", "tiff", "ico", "heic", "heif", "webp", "jxr", "wdp"
    };
    /// <summary>Plain-text-like inputs.</summary>
    public static readonly IReadOnlyList<string> TextExtensions = new[]
    {
        "txt", "text", "md", "markdown", "csv", "tsv", "log", "json", "xml", "ini", "cfg"
    };
    /// <summary>All extensions Branetec understands.</summary>
    public static readonly IReadOnlyList<string> SupportedExtensions =
        new[] { "pdf", "rtf", "docx", "html", "htm", "xhtml" }.Concat(ImageExtensions).Concat(TextExtensions).ToList();

    /// <summary>A file-dialog filter string covering all supported formats.</summary>
    public static string DialogFilter => "Supported files|" + string.Join(";", SupportedExtensions.Select(e => "*." + e)) + "|All files|*.*";

    /// <summary>
    /// Gives the lower-case extension without the dot, or an empty string when there is none.
    /// </summary>
    private static string Ext(string name) => Path.GetExtension(name).TrimStart('.').ToLowerInvariant();

    /// <summary>Whether <paramref name="path"/> can be converted.</summary>
    public static bool IsSupported(string path) => SupportedExtensions.Contains(Ext(path));

    /// <summary>Converts a file on disk to PDF bytes.</summary>
    public static byte[] FromFile(string path, CreateOptions? o = null) => FromBytes(File.ReadAllBytes(path), Path.GetFileName(path), o);

    /// <summary>Converts in-memory document bytes to PDF bytes; the extension in
    /// <paramref name="fileName"/> drives the choice.</summary>
    public static byte[] FromBytes(byte[] data, string fileName, CreateOptions? o = null)
    {
        o ??= new CreateOptions();
        string ext = Ext(fileName);
        try
        {
            // Already a PDF (or content we name as one).
            if (ext == "pdf" || (ext.Length == 0 && data.AsSpan(0, Math.Min(1024, data.Length)).IndexOf("%PDF"u8) >= 0)) return data;

            if (ImageExtensions.Contains(ext)) return FromImages(new[] { data }, o.ImageFit, o.Paper);
            // Latin1 maps every byte to exactly one char, so no RTF byte is lost or rejected
            // before the reader parses escapes.
            if (ext == "rtf") return FromRtf(Encoding.Latin1.GetString(data), o);
            if (ext == "docx") return FromDocx(data, o);
            if (ext is "html" or "htm" or "xhtml") return FromHtml(PlainTextReader.Decode(data), o);
            if (TextExtensions.Contains(ext)) return FromPlainText(PlainTextReader.Decode(data), o);
        }
        catch (Exception ex) when (ex is not CreateException) { throw new CreateException($"Branetec can't convert {fileName} to PDF: {ex.Message}", ex); }
        // This point is reached only for an extension none of the branches handle.
        throw new CreateException($"Branetec can't convert {fileName} to PDF.", null);
    }

    /// <summary>Lays one or more raster pictures out, one per page, placed according to
    /// <paramref name="fit"/>; Fill uses <paramref name="paper"/>.</summary>
    public static byte[] FromImages(IEnumerable<byte[]> images, ImageFit fit = ImageFit.ImageSize, PaperSize paper = PaperSize.A4)
    {
        var w = new PdfWriter();
        var pages = new List<PdfDict>();
        foreach (byte[] data in images)
        {
            var frames = Raster.Decode(data, 1000);
            var jpg = Raster.JpegInfo(data);
            // A single-frame, upright grey or RGB JPEG is embedded as it is.
            bool plainJpeg = jpg != null && frames.Count == 1 && jpg.Value.Components is 1 or 3 && Raster.JpegOrientation(data) == 1;
            foreach (RasterImage raster in frames)
            {
                // The pass-through JPEG uses its header dimensions, while the page below uses the
                // decoded raster size.
                PdfStream xobj = plainJpeg ? PdfBuild.JpegXObject(data, jpg!.Value.Width, jpg.Value.Height, jpg.Value.Components)
                    : PdfBuild.ImageXObject(raster, w.Add);
                pages.Add(ImagePage(w, w.Add(xobj), raster.Width, raster.Height, raster.DpiX, raster.DpiY, fit, paper));
            }
        }
        if (pages.Count == 0) throw new CreateException("No pictures to convert.", null);
        return PdfWriter.Pages(w, pages);
    }

    /// <summary>Lays already-decoded raster images out, one per page.</summary>
    public static byte[] FromRaster(IEnumerable<RasterImage> images, ImageFit fit = ImageFit.ImageSize, PaperSize paper = PaperSize.A4)
    {
        var w = new PdfWriter();
        var pages = images.Select(img => ImagePage(w, w.Add(PdfBuild.ImageXObject(img, w.Add)), img.Width, img.Height, img.DpiX, img.DpiY, fit, paper)).ToList();
        if (pages.Count == 0) throw new CreateException("No pictures to convert.", null);
        return PdfWriter.Pages(w, pages);
    }

    /// <summary>Broken, absent or default (72 or 96) dpi falls back to 72 while the pixel count
    /// still defines the page size.</summary>
    private static double Dpi(double declared) =>
        declared > 0 && declared < 2400 && Math.Abs(declared - 72) > 0.5 && Math.Abs(declared - 96) > 0.5 ? declared : 72.0;

    private static PdfDict ImagePage(PdfWriter w, PdfRef im, int px, int py, double dpiX, double dpiY, ImageFit fit, PaperSize paper)
    {
        // Page size in points comes from pixels and dpi, so 1200 px at 300 dpi gives 288 pt (4
        // in). At a declared 96 dpi, Dpi returns 72, so the page becomes 1200 pt.
        double pw = px * 72 / Dpi(dpiX), ph = py * 72 / Dpi(dpiY);
        double x = 0, y = 0, wOut = pw, hOut = ph;
        if (fit != ImageFit.ImageSize)
        {
            var (tw, th) = TypesetOptions.Size(fit == ImageFit.A4 ? PaperSize.A4 : paper);
            // Paper is turned to landscape for wider-than-tall pictures so the picture fills more
            // of the sheet.
            if (pw > ph) (tw, th) = (th, tw);
            // Subtracting 72 leaves a 36 pt margin on each side. The scale can exceed 1, so small
            // pictures are enlarged to fit the paper.
            double s = Math.Min((tw - 72) / pw, (th - 72) / ph);
            // The picture is centred, and the page box becomes the paper size instead of the
            // picture size.
            wOut = pw * s; hOut = ph * s; x = (tw - wOut) / 2; y = (th - hOut) / 2; pw = tw; ph = th;
        }
        // The cm matrix stretches the unit image square to wOut by hOut at (x, y), which is how
        // PDF places an image XObject.
        byte[] content = new ContentBuilder().Save().Cm(wOut, 0, 0, hOut, x, y).Do("Im0").Restore().ToBytes();
        // Rounding to three decimals keeps the MediaBox numbers short without visibly changing the
        // size.
        return new PdfDict(("MediaBox", new PdfArray(0, 0, Math.Round(pw, 3), Math.Round(ph, 3))),
            ("Resources", new PdfDict(("XObject", new PdfDict(("Im0", im))))),
            ("Contents", w.Add(PdfStream.Compressed(content))));
    }

    /// <summary>Plain text → typeset PDF, paragraphs paginated to the chosen paper size.
    /// <see cref="CreateOptions.MonospaceText"/> keeps each line as the file had it.</summary>
    public static byte[] FromPlainText(string text, CreateOptions? o = null)
    {
        o ??= new CreateOptions();
        return Typesetter.Render(PlainTextReader.Read(text, o.MonospaceText), o.Typeset(plain: true));
    }
    /// <summary>RTF source → PDF.</summary>
    public static byte[] FromRtf(string rtf, CreateOptions? o = null) => FromParagraphs(RtfReader.Read(rtf), o);
    /// <summary>WordprocessingML (.docx) bytes → PDF.</summary>
    public static byte[] FromDocx(byte[] docx, CreateOptions? o = null) => FromParagraphs(DocxReader.Read(docx), o);
    /// <summary>HTML source → PDF.</summary>
    public static byte[] FromHtml(string html, CreateOptions? o = null) => FromParagraphs(HtmlReader.Read(html), o);

    /// <summary>Typesets reader output under the chosen page options.</summary>
    public static byte[] FromParagraphs(IReadOnlyList<RichParagraph> paras, CreateOptions? o = null)
    {
        o ??= new CreateOptions();
        return Typesetter.Render(paras, o.Typeset(plain: false));
    }

    /// <summary>A PDF of <paramref name="pages"/> empty pages of the given paper size.</summary>
    public static byte[] Blank(PaperSize paper = PaperSize.Letter, int pages = 1)
    {
        var (pw, ph) = TypesetOptions.Size(paper);
        var w = new PdfWriter();
        // Zero or negative counts still yield one page, so the output is always a valid document.
        var pageObjs = Enumerable.Range(0, Math.Max(1, pages))
            .Select(_ => new PdfDict(("MediaBox", new PdfArray(0, 0, pw, ph)), ("Resources", new PdfDict()))).ToList();
        return PdfWriter.Pages(w, pageObjs);
    }

    /// <summary>Combines several files (each converted first) into one PDF, keeping
    /// bookmarks when available. Files in the list order.</summary>
    public static byte[] Combine(IEnumerable<string> paths, CreateOptions? o = null, bool keepBookmarks = true) =>
        Combine(paths.Select(p => (Path.GetFileName(p), File.ReadAllBytes(p))), o, keepBookmarks);

    /// <summary>As <see cref="Combine(IEnumerable{string},CreateOptions?,bool)"/>, from in-memory
    /// documents (zip entries among them).</summary>
    public static byte[] Combine(IEnumerable<(string Name, byte[] Data)> files, CreateOptions? o = null, bool keepBookmarks = true)
    {
        PdfSharpBridge.EnsureFonts();
        using var merged = new PdfSharp.Pdf.PdfDocument();
        merged.Info.Creator = "Branetec";
        int total = 0;
        foreach (var (name, data) in files)
        {
            byte[] pdf = FromBytes(data, name, o);
            PdfSharp.Pdf.PdfDocument src;
            try { src = PdfSharpBridge.OpenImport(pdf); }
            catch { src = PdfSharpBridge.OpenImport(PdfSharpBridge.TryRebuild(pdf, null) ?? throw new CreateException($"Branetec can't read {name}.", null)); }
            using (src)
            {
                // The map sends each source page to its copy in the merged document, so bookmarks
                // point at the merged pages and not the closed source.
                var map = new Dictionary<PdfSharp.Pdf.PdfPage, PdfSharp.Pdf.PdfPage>();
                foreach (PdfSharp.Pdf.PdfPage page in src.Pages) { map[page] = merged.AddPage(page); total++; }
                if (keepBookmarks)
                    try { CopyOutlines(src.Outlines, merged.Outlines, map); } catch { /* best effort */ }
            }
        }
        // Inputs that all convert to zero pages are rejected rather than saved as an empty PDF.
        if (total == 0) throw new CreateException("There are no pages to combine.", null);
        // The reader opens with the bookmark panel showing, but only when some bookmark survived.
        if (merged.Outlines.Count > 0) merged.PageMode = PdfSharp.Pdf.PdfPageMode.UseOutlines;
        return PdfSharpBridge.Save(merged);
    }

    private static void CopyOutlines(PdfSharp.Pdf.PdfOutlineCollection from, PdfSharp.Pdf.PdfOutlineCollection to,
        Dictionary<PdfSharp.Pdf.PdfPage, PdfSharp.Pdf.PdfPage> map)
    {
        foreach (PdfSharp.Pdf.PdfOutline o in from)
        {
            PdfSharp.Pdf.PdfOutline copy;
            if (o.DestinationPage != null && map.TryGetValue(o.DestinationPage, out PdfSharp.Pdf.PdfPage? dest))
                copy = to.Add(o.Title, dest);
            else if (o.HasChildren) copy = to.Add(o.Title, map.Values.First());
            else continue;
            // Children are nested under the copy, which keeps the source hierarchy.
            if (o.HasChildren) CopyOutlines(o.Outlines, copy.Outlines, map);
        }
    }
}
