/*
 * Converts between PDF pages, raw BGRA pixel buffers and encoded image bytes, with PDFium doing
 * the rendering and the WinRT BitmapEncoder and BitmapDecoder handling PNG, JPEG and TIFF.
 * Rasterize turns a page's point size into pixels and wraps the buffer PDFium fills in a
 * RasterImage. The encode methods write into an in-memory stream that ReadAll copies out, and
 * Decode goes the other way through ToStream. Each public method that awaits WinRT work blocks on
 * it through Run, while Resample and JpegInfo work on plain byte arrays.
 */
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using ZalleTor.Pdfium;

namespace ZalleTor.Convert;

/// <summary>
/// Page rasterisation and image encoding. PDFium renders; WinRT's built-in encoders produce
/// PNG/JPEG/TIFF — OS codecs, no third-party image library.
/// </summary>
public static class Raster
{
    // -- PDF → pixels ----------------------------------------------------------
    public static RasterImage Rasterize(ZDocument doc, int page, double dpi, bool annotations = true, bool grayscale = false)
    {
        // The page size comes in points and is converted at the requested dpi, so PDFium fills a
        // buffer of exactly w by h pixels.
        var g = doc.Geometry(page);
        var (w, h) = PixelSize(g.Width, g.Height, dpi);
        var bgra = doc.Pdfium.Render(page, w, h, annotations, grayscale: grayscale);
        // The same dpi is recorded on both axes, and the encoders later write it into the file.
        return new RasterImage(w, h, bgra, dpi, dpi);
    }

    /// <summary>
    /// There are 72 points per inch, so a 612×792 page at 150 dpi gives 1275×1650. Each side is
    /// rounded and clamped to at least 1, so a tiny page or a low dpi still yields a non-empty
    /// bitmap.
    /// </summary>
    public static (int W, int H) PixelSize(double widthPt, double heightPt, double dpi) =>
        (Math.Max(1, (int)Math.Round(widthPt * dpi / 72.0)), Math.Max(1, (int)Math.Round(heightPt * dpi / 72.0)));

    // -- pixels → bytes --------------------------------------------------------
    public static byte[] Encode(RasterImage img, ImageFormat format, double quality = 0.9) =>
        Run(() => EncodeAsync([img], format, quality));

    /// <summary>
    /// Each page becomes one frame of a multi-page TIFF. The quality argument has no effect here
    /// because the TIFF branch uses TiffOptions, and an empty sequence throws in EncodeAsync.
    /// </summary>
    public static byte[] EncodeTiff(IEnumerable<RasterImage> pages) =>
        Run(() => EncodeAsync([.. pages], ImageFormat.Tiff, 1.0));

    /// <summary>8-bit grayscale → baseline JPEG (1-channel). Falls back to the BGRA path
    /// when the codec rejects grayscale input.</summary>
    public static byte[] EncodeGrayJpeg(int width, int height, byte[] gray, double quality)
    {
        // Any exception from the Gray8 attempt, including the codec rejecting that format, leads
        // to the BGRA fallback below.
        try
        {
            return Run(async () =>
            {
                var stream = new InMemoryRandomAccessStream();
                var enc = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, stream, Quality(quality));
                // Resolution is fixed at 72 dpi, and gray is expected to hold width*height bytes,
                // one per pixel.
                enc.SetPixelData(BitmapPixelFormat.Gray8, BitmapAlphaMode.Ignore, (uint)width, (uint)height, 72, 72, gray);
                await enc.FlushAsync();
                return await ReadAll(stream);
            });
        }
        catch
        {
            // codec unavailable → fall back through the RGBA path
            var bgra = new byte[width * height * 4];
            // Each gray byte is copied into B, G and R with opaque alpha. The loop stops at the
            // shorter buffer, so if gray is short the remaining pixels stay zero.
            for (int s = 0, d = 0; s < gray.Length && d + 3 < bgra.Length; s++, d += 4)
            {
                bgra[d] = bgra[d + 1] = bgra[d + 2] = gray[s];
                bgra[d + 3] = 255;
            }
            // The JPEG path always ignores alpha, so the 255 values written above carry no weight.
            return Encode(new RasterImage(width, height, bgra, 72, 72), ImageFormat.Jpeg, quality);
        }
    }

    /// <summary>
    /// The quality is clamped to 0.01..1.0 and passed as a Single "ImageQuality" option: 0.9 stays
    /// 0.9, 0 becomes 0.01 and 1.5 becomes 1.0.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, BitmapTypedValue>> Quality(double q) =>
        [new("ImageQuality", new BitmapTypedValue((float)Math.Clamp(q, 0.01, 1.0), Windows.Foundation.PropertyType.Single))];

    private static async Task<byte[]> EncodeAsync(IReadOnlyList<RasterImage> imgs, ImageFormat format, double quality)
    {
        // An empty list is rejected before any stream or encoder is created.
        if (imgs.Count == 0) throw new ArgumentException("No images to encode.");
        var stream = new InMemoryRandomAccessStream();
        // Only JPEG uses the quality value and only TIFF gets the compression option; every other
        // format falls through to PNG with default settings.
        BitmapEncoder enc = format switch
        {
            ImageFormat.Jpeg => await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, stream, Quality(quality)),
            ImageFormat.Tiff => await BitmapEncoder.CreateAsync(BitmapEncoder.TiffEncoderId, stream, TiffOptions()),
            _ => await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream),
        };
        for (int i = 0; i < imgs.Count; i++)
        {
            var img = imgs[i];
            // The encoder starts on its first frame, so a new frame is opened only for the second
            // image onward. Of the public callers here, only EncodeTiff passes more than one
            // image.
            if (i > 0) await enc.GoToNextFrameAsync();
            // JPEG has no alpha channel, so alpha is always ignored there; other formats keep
            // straight alpha only when the image reports it has some.
            var alpha = format != ImageFormat.Jpeg && img.HasAlpha ? BitmapAlphaMode.Straight : BitmapAlphaMode.Ignore;
            enc.SetPixelData(BitmapPixelFormat.Bgra8, alpha, (uint)img.Width, (uint)img.Height, img.DpiX, img.DpiY, img.Bgra);
        }
        // The encoded bytes are complete in the stream only after the flush, so it must come
        // before ReadAll.
        await enc.FlushAsync();
        return await ReadAll(stream);
    }

    private static IEnumerable<KeyValuePair<string, BitmapTypedValue>> TiffOptions() =>
        [new("TiffCompressionMethod", new BitmapTypedValue((byte)4, Windows.Foundation.PropertyType.UInt8))]; // 4 = LZW

    /// <summary>
    /// Reads the whole stream from offset 0, whatever the current seek position is, using Size as
    /// the byte count.
    /// </summary>
    private static async Task<byte[]> ReadAll(IRandomAccessStream stream)
    {
        var size = (uint)stream.Size;
        var reader = new DataReader(stream.GetInputStreamAt(0));
        await reader.LoadAsync(size);
        var data = new byte[size];
        reader.ReadBytes(data);
        return data;
    }

    // -- bytes → pixels --------------------------------------------------------
    private static async Task<IRandomAccessStream> ToStream(byte[] data)
    {
        var stream = new InMemoryRandomAccessStream();
        var w = new DataWriter(stream.GetOutputStreamAt(0));
        w.WriteBytes(data);
        await w.StoreAsync();
        await w.FlushAsync();
        // Detaching keeps the writer from closing the underlying stream, which is returned to the
        // decoder.
        w.DetachStream();
        // The stream is rewound so the decoder reads from the first byte written.
        stream.Seek(0);
        return stream;
    }

    /// <summary>Decode an image (or a multi-frame TIFF/GIF) into BGRA pixel buffers.</summary>
    public static IReadOnlyList<RasterImage> Decode(byte[] data, int maxFrames = 1000) =>
        Run(() => DecodeAsync(data, maxFrames));

    private static async Task<IReadOnlyList<RasterImage>> DecodeAsync(byte[] data, int maxFrames)
    {
        var dec = await BitmapDecoder.CreateAsync(await ToStream(data));
        var outp = new List<RasterImage>();
        // The frame count is capped by maxFrames, and any value of 0 or less counts as 1; a 5-page
        // TIFF with maxFrames 3 yields 3 images.
        uint n = Math.Min(dec.FrameCount, (uint)Math.Max(1, maxFrames));
        if (dec.DecoderInformation?.CodecId == BitmapDecoder.GifDecoderId) n = 1; // animated GIF → first frame
        for (uint i = 0; i < n; i++)
        {
            var frame = await dec.GetFrameAsync(i);
            // Pixels come back as straight-alpha BGRA, rotated according to EXIF and converted to
            // sRGB. That is why the size below uses the oriented dimensions: a 4000×3000 JPEG
            // tagged as rotated 90° becomes 3000×4000.
            var px = await frame.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight,
                new BitmapTransform(), ExifOrientationMode.RespectExifOrientation,
                ColorManagementMode.ColorManageToSRgb);
            outp.Add(new RasterImage((int)frame.OrientedPixelWidth, (int)frame.OrientedPixelHeight,
                px.DetachPixelData(), frame.DpiX, frame.DpiY));
        }
        return outp;
    }

    /// <summary>EXIF orientation of the first frame, 1..8 (1 = normal).</summary>
    public static int JpegOrientation(byte[] data)
    {
        // Anything that fails, such as data that is not an image or has no readable frame, reports
        // 1.
        try
        {
            return Run(async () =>
            {
                var dec = await BitmapDecoder.CreateAsync(await ToStream(data));
                var frame = await dec.GetFrameAsync(0);
                var props = await frame.BitmapProperties.GetPropertiesAsync(["System.Photo.Orientation"]);
                // Only a ushort value is accepted; a missing tag or any other type reports 1.
                if (props.TryGetValue("System.Photo.Orientation", out var v) && v.Value is ushort o) return o;
                return 1;
            });
        }
        catch { return 1; }
    }

    /// <summary>Area-average (box filter) resampler for BGRA/gray — desktop-grade downscaling.</summary>
    public static byte[] Resample(byte[] src, int w, int h, int channels, int nw, int nh)
    {
        nw = Math.Max(1, nw); nh = Math.Max(1, nh);
        var dst = new byte[nw * nh * channels];
        var acc = new double[channels];
        // These are the source pixels covered by one output pixel on each axis; they are below 1
        // when upscaling.
        double sx = (double)w / nw, sy = (double)h / nh;
        for (int y = 0; y < nh; y++)
        {
            // Rows y0 to y1-1 feed output row y, and there is always at least one. With h=10 and
            // nh=4, sy=2.5, so y=0 takes rows 0..2 and y=1 takes rows 2..4; boxes share boundary
            // rows without weighting.
            int y0 = (int)(y * sy), y1 = Math.Max(y0 + 1, Math.Min(h, (int)Math.Ceiling((y + 1) * sy)));
            for (int x = 0; x < nw; x++)
            {
                int x0 = (int)(x * sx), x1 = Math.Max(x0 + 1, Math.Min(w, (int)Math.Ceiling((x + 1) * sx)));
                Array.Clear(acc);
                int cnt = 0;
                for (int yy = y0; yy < y1; yy++)
                {
                    int row = yy * w;
                    for (int xx = x0; xx < x1; xx++)
                    {
                        // The source is row-major and interleaved, with channels bytes per pixel
                        // and no row padding.
                        int p = (row + xx) * channels;
                        for (int c = 0; c < channels; c++) acc[c] += src[p + c];
                        cnt++;
                    }
                }
                int d = (y * nw + x) * channels;
                // The box always holds at least one pixel, so cnt is at least 1; each channel is
                // the rounded mean.
                for (int c = 0; c < channels; c++) dst[d + c] = (byte)Math.Round(acc[c] / Math.Max(1, cnt));
            }
        }
        return dst;
    }

    /// <summary>Runs async WinRT work synchronously on the thread pool.</summary>
    internal static T Run<T>(Func<Task<T>> work) => Task.Run(work).GetAwaiter().GetResult();

    /// <summary>JPEG SOF segment → (W,H,components). null = not a JPEG or no SOF before the scan.</summary>
    public static (int Width, int Height, int Components)? JpegInfo(byte[] d)
    {
        // The data must start with the SOI marker FF D8.
        if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return null;
        int p = 2;
        while (p + 4 < d.Length)
        {
            // Non-marker bytes are skipped one at a time until the next FF.
            if (d[p] != 0xFF) { p++; continue; }
            byte m = d[p + 1];
            if (m == 0xFF) { p++; continue; }            // fill byte
            // SOI, TEM and RST0-7 have no length field, so only the two marker bytes are skipped.
            if (m == 0xD8 || m == 0x01 || (m >= 0xD0 && m <= 0xD7)) { p += 2; continue; }
            // The big-endian length counts its own two bytes but not the marker, which is why the
            // step below adds 2.
            int len = (d[p + 2] << 8) | d[p + 3];
            // The C0..CF markers are SOF variants except C4 (DHT), C8 (JPG) and CC (DAC).
            if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC && p + 9 < d.Length)
            {
                // After the length come a precision byte, height, width and component count; FF C0
                // 00 11 08 01 E0 02 80 03 gives width 640, height 480 and 3 components.
                int h = (d[p + 5] << 8) | d[p + 6], w = (d[p + 7] << 8) | d[p + 8], comp = d[p + 9];
                return (w, h, comp);
            }
            if (m == 0xDA || m == 0xD9) return null;      // SOS/EOI before SOF
            p += 2 + len;
        }
        return null;
    }
}
