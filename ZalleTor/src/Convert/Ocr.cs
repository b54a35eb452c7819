using BitmapPixelFormat = Windows.Graphics.Imaging.BitmapPixelFormat;
using OcrEngine = Windows.Media.Ocr.OcrEngine;

namespace ZalleTor.Convert;

/// <summary>Thrown when Windows has no text recognition language installed.</summary>
public class OcrUnavailableException : Exception
{
    /// <summary>The standard no-OCR-data-installed message.</summary>
    public OcrUnavailableException()
        : base("No text recognition language is installed. Add one in Settings > Time & language > Language & region (Optional features: Optical character recognition).") { }
}

/// <summary>OCR through Windows.Media.Ocr: the language's recognition data comes with Windows, no bundled models.</summary>
public static class Ocr
{
    /// <summary>The language tags Windows can recognize.</summary>
    public static IReadOnlyList<string> AvailableLanguages =>
        Windows.Media.Ocr.OcrEngine.AvailableRecognizerLanguages.Select(l => l.LanguageTag).ToList();

    /// <summary>True where some recognition language is installed.</summary>
    public static bool IsAvailable => Engine(null) != null;

    /// <summary>An engine for the given language, else for the user's profile languages, else English or any installed language.</summary>
    static Windows.Media.Ocr.OcrEngine? Engine(string? language)
    {
        if (!string.IsNullOrEmpty(language))
        {
            var l = new Windows.Globalization.Language(language);
            if (Windows.Media.Ocr.OcrEngine.IsLanguageSupported(l))
                return Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(l);
        }
        // then the user's profile languages
        var userEngine = Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages();
        if (userEngine != null) return userEngine;
        // English as the fallback, else any installed language
        var langs = Windows.Media.Ocr.OcrEngine.AvailableRecognizerLanguages;
        var fallback = langs.FirstOrDefault(l => l.LanguageTag.StartsWith("en", StringComparison.OrdinalIgnoreCase)) ?? langs.FirstOrDefault();
        return fallback == null ? null : Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(fallback);
    }

    /// <summary>Rasterization dpi per accuracy mode: 300 for Accurate, 200 otherwise.</summary>
    public static double Dpi(OcrAccuracy a) => a == OcrAccuracy.Accurate ? 300 : 200;

    /// <summary>The page's recognized words in PDF points - the same boxes the invisible text layer gets.</summary>
    public static IReadOnlyList<TextRun> RecognizeWords(ZDocument doc, int page, OcrAccuracy accuracy = OcrAccuracy.Accurate, string? language = null) =>
        Raster.Run(() => RecognizeWordsAsync(doc, page, accuracy, language));
    public static async Task<IReadOnlyList<TextRun>> RecognizeWordsAsync(ZDocument doc, int page, OcrAccuracy accuracy = OcrAccuracy.Accurate, string? language = null) =>
        await RecognizeWith(Engine(language) ?? throw new OcrUnavailableException(), doc, page, Dpi(accuracy));

    /// <summary>The page's recognized words, scaled from image pixels to PDF points, ready to emit as a text layer.</summary>
    static async Task<IReadOnlyList<TextRun>> RecognizeWith(OcrEngine engine, ZDocument doc, int page, double dpi)
    {
        var geo = doc.Geometry(page);
        // the largest dpi for which both sides stay inside Windows.Media.Ocr's image size cap
        double cap = OcrEngine.MaxImageDimension;
        // The dpi is capped so the page's longer side stays within the engine's pixel limit. With
        // a cap of 10000 px and a 792 pt page, the result is 10000*72/792, about 909 dpi.
        dpi = Math.Min(dpi, cap * 72 / Math.Max(geo.Width, geo.Height));
        var img = Raster.Rasterize(doc, page, dpi);
        var w = new Windows.Storage.Streams.DataWriter();
        w.WriteBytes(img.Bgra);
        using var bmp = Windows.Graphics.Imaging.SoftwareBitmap.CreateCopyFromBuffer(w.DetachBuffer(),
            BitmapPixelFormat.Bgra8, img.Width, img.Height,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
        var result = await engine.RecognizeAsync(bmp).AsTask();
        double unit = 72.0 / dpi; // image pixels -> PDF points
        var runs = new List<TextRun>();
        foreach (var line in result.Lines)
        {
            if (line.Words.Count == 0) continue;
            // Every word in a line gets the line's common top and bottom, so boxes are uniform in
            // height and selection follows the line rather than each glyph.
            double top = line.Words.Min(w => w.BoundingRect.Y), bottom = line.Words.Max(w => w.BoundingRect.Y + w.BoundingRect.Height);
            foreach (var word in line.Words)
            {
                var r = word.BoundingRect;
                // degenerate zero-width OCR words (empty strings, dropped boxes) would add invisible but
                // findable text, so only real recognized words survive the layer
                if (string.IsNullOrWhiteSpace(word.Text) || r.Width <= 0) continue;
                runs.Add(new TextRun(word.Text,
                    r.X * unit, top * unit, r.Width * unit, Math.Max(1, bottom - top) * unit));
            }
        }
        return runs;
    }

    /// <summary>Adds an invisible text layer to the given pages (by default only those without text) and returns the
    /// updated file's bytes, or the original bytes when nothing was recognized.</summary>
    public static byte[] Recognize(ZDocument doc, IEnumerable<int> pages, bool skipPagesWithText = true, IProgress<double>? progress = null, OcrAccuracy accuracy = OcrAccuracy.Accurate, string? language = null) =>
        Raster.Run(() => RecognizeAsync(doc, pages, skipPagesWithText, progress, accuracy, language));

    public static async Task<byte[]> RecognizeAsync(ZDocument doc, IEnumerable<int> pages, bool skipPagesWithText = true,
        IProgress<double>? progress = null, OcrAccuracy accuracy = OcrAccuracy.Accurate, string? language = null, CancellationToken cancel = default)
    {
        var engine = Engine(language) ?? throw new OcrUnavailableException();
        // Out-of-range and duplicate page numbers are discarded, and pages are processed in
        // ascending order.
        var targets = pages.Where(p => p >= 0 && p < doc.PageCount).Distinct().Order().ToList();
        var layers = new Dictionary<int, IReadOnlyList<TextRun>>();
        for (int n = 0; n < targets.Count; n++)
        {
            cancel.ThrowIfCancellationRequested();
            // Progress reports the fraction completed before each page and ends at exactly 1; an
            // empty list avoids dividing by zero.
            progress?.Report(n / (double)Math.Max(1, targets.Count));
            int p = targets[n];
            if (skipPagesWithText && !NeedsOcr(doc, p)) continue;
            var runs = await RecognizeWith(engine, doc, p, Dpi(accuracy));
            if (runs.Count > 0) layers[p] = runs;
        }
        progress?.Report(1);
        // When no page produced words, the unchanged bytes are returned and no incremental update
        // is written.
        return layers.Count == 0 ? doc.Bytes : AddTextLayer(doc, layers);
    }

    /// <summary>True where a page has no real text layer - a rasterized scan.</summary>
    public static bool NeedsOcr(ZDocument doc, int page) =>
        doc.PageString(page).Count(c => !char.IsWhiteSpace(c) && c != '\0') < 3;

    /// <summary>Adds an invisible glyph-less text layer to the given pages.</summary>
    public static byte[] AddTextLayer(ZDocument doc, IReadOnlyDictionary<int, IReadOnlyList<TextRun>> layers)
    {
        var up = new Pdf.PdfUpdate(doc.File);
        Pdf.PdfRef? font = null;
        foreach (var (page, runs) in layers.OrderBy(kv => kv.Key))
        {
            if (runs.Count == 0) continue;
            // One glyph-less font object is shared by every page, and it is created only when some
            // page has words.
            font ??= PdfBuild.GlyphLessFont(up.Add);
            int pi = doc.PageObject(page);
            // the page's editable resources and a font name not yet used there, so a page that already
            // carries an earlier layer keeps that layer's font
            var res = up.EditableResources(pi);
            var fonts = up.Dict(res["Font"])?.Clone() ?? new Pdf.PdfDict();
            // The resource name is chosen to avoid any font already on the page: ZOcr, then ZOcr1,
            // ZOcr2 and so on.
            string name = "ZOcr"; for (int k = 1; fonts.Has(name); k++) name = "ZOcr" + k;
            fonts[name] = font;
            res["Font"] = fonts;
            var pd = (Pdf.PdfDict)up.Get(pi);
            // The existing content is wrapped in q...Q so any graphics state it leaves behind is
            // restored before the invisible text is drawn with the page's default coordinates.
            var contents = new List<Pdf.PdfObj> { up.Add(Pdf.PdfStream.Plain("q\n"u8.ToArray())) };
            var existing = pd["Contents"];
            // Contents may be a single stream or an array of streams; both forms are flattened
            // between the q and Q streams.
            if (up.Resolve(existing) is Pdf.PdfArray arr) contents.AddRange(arr.Items);
            else if (existing != null) contents.Add(existing);
            string ops = "Q\n" + PdfBuild.InvisibleText(runs, doc.Geometry(page), name);
            contents.Add(up.Add(Pdf.PdfStream.Compressed(Pdf.PdfEncoding.Latin1(ops))));
            pd["Contents"] = new Pdf.PdfArray(contents);
            up.Set(pi, pd);
        }
        return up.ToBytes();
    }

    /// <summary>Extract a document's text page by page, OCR'ing the image-only pages.</summary>
    public static string FullText(ZDocument doc)
    {
        var engine = Engine(null);
        var parts = new List<string>();
        for (int i = 0; i < doc.PageCount; i++)
            parts.Add(engine != null && NeedsOcr(doc, i) ? string.Join(" ", Raster.Run(() => RecognizeWith(engine, doc, i, 150)).Select(r => r.Text)) : doc.PageString(i));
        return string.Join("\n\n", parts);
    }
}
