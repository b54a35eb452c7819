using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.CompilerServices;
using ZalleTor;

namespace Branetec;

/// <summary>
/// Turns a page rasterization (BGRA premultiplied) into WPF bitmaps off the UI
/// thread.
/// </summary>
public static class Renderer
{
    /// <summary>
    /// Night mode inverts the colour channels of the given bytes in place; the
    /// result is frozen for cross-thread display.
    /// </summary>
    public static BitmapSource ToBitmap(byte[] bgra, int w, int h, bool night = false)
    {
        // Only the B, G and R bytes are inverted, against their premultiplied alpha; alpha is left
        // as is, so transparent pixels stay transparent.
        if (night)
        {
            for (int i = 0; i < bgra.Length; i += 4)
            { bgra[i] = (byte)(bgra[i + 3] - bgra[i]); bgra[i + 1] = (byte)(bgra[i + 3] - bgra[i + 1]); bgra[i + 2] = (byte)(bgra[i + 3] - bgra[i + 2]); }
        }
        var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32, null, bgra, w * 4);
        // Freezing lets a bitmap built on a worker thread be used on the UI thread.
        bmp.Freeze();
        return bmp;
    }

    public static Task<BitmapSource?> RenderAsync(ZDocument doc, int page, int w, int h, bool night, CancellationToken ct = default)
    {
        return Task.Run<BitmapSource?>(() =>
        {
            // A cancelled request yields null rather than an exception, as does any render
            // failure, so callers check for null.
            if (ct.IsCancellationRequested) return null;
            try { return ToBitmap(doc.Pdfium.Render(page, w, h, annotations: true), w, h, night); }
            catch { return null; }
        });
    }

    public static Task<BitmapSource?> RenderRegionAsync(ZDocument doc, int page, double scale,
        double x, double y, int w, int h, bool night, CancellationToken ct = default)
    {
        return Task.Run<BitmapSource?>(() =>
        {
            if (ct.IsCancellationRequested) return null;
            try { return ToBitmap(doc.Pdfium.RenderRegion(page, scale, x, y, w, h, true), w, h, night); }
            catch { return null; }
        });
    }

    /// <summary>Thumbnail cache per document, keyed by page index and width.</summary>
    private static readonly ConditionalWeakTable<ZDocument, Dictionary<(int Page, int Width), BitmapSource>> thumbs = new();

    public static async Task<BitmapSource?> ThumbAsync(ZDocument doc, int page, int width)
    {
        // Caches are tied to the document's lifetime and dropped when it is collected.
        var cache = thumbs.GetOrCreateValue(doc);
        // Lookup and insert are locked separately, so two callers may both render the same
        // thumbnail; the later one overwrites.
        lock (cache)
            if (cache.TryGetValue((page, width), out var hit)) return hit;

        if (page >= doc.PageCount) return null;
        var g = doc.Geometry(page);
        // Height keeps the page aspect and is at least 1 px.
        int h = Math.Max(1, (int)(width * g.Height / g.Width));
        var bmp = await RenderAsync(doc, page, width, h, false);
        if (bmp != null) lock (cache) cache[(page, width)] = bmp;
        return bmp;
    }
}
