// Stand-in, off Windows, for the Windows.Graphics.Imaging members that ZalleTor's Raster.cs and Ocr.cs call:
// encoding (PNG, JPEG, multi-page TIFF) and decoding (PNG, JPEG, GIF, BMP, TIFF, WebP) handed to Magick.NET.
using ImageMagick;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging;

public enum BitmapPixelFormat
{
    Gray8 = 62,
    Bgra8 = 87,
}

public enum BitmapAlphaMode
{
    Premultiplied = 0,
    Straight = 1,
    Ignore = 2,
}

public enum ExifOrientationMode
{
    RespectExifOrientation = 1,
}

public enum ColorManagementMode
{
    ColorManageToSRgb = 1,
}

public sealed class BitmapTypedValue(object value, PropertyType type)
{
    public object Value => value;
    public PropertyType Type => type;
}

/// <summary>The identity transform: no scaling, cropping, flipping or rotation.</summary>
public sealed class BitmapTransform { }

public sealed class BitmapPropertySet : Dictionary<string, BitmapTypedValue> { }

public sealed class BitmapCodecInformation
{
    internal BitmapCodecInformation(Guid codecId) => CodecId = codecId;
    public Guid CodecId { get; }
}

/// <summary>Pixel buffers to and from ImageMagick images.</summary>
static class Pixels
{
    static string Map(BitmapPixelFormat f) => f == BitmapPixelFormat.Gray8 ? "I" : "BGRA";

    /// <summary>An image from BGRA8 or Gray8 pixels; alpha is kept only when straight.</summary>
    public static MagickImage ToImage(BitmapPixelFormat format, BitmapAlphaMode alpha, uint width, uint height, byte[] pixels)
    {
        var img = new MagickImage();
        img.ReadPixels(pixels, new PixelReadSettings(width, height, StorageType.Char, Map(format)));
        if (format == BitmapPixelFormat.Gray8) img.ColorType = ColorType.Grayscale;
        else img.ColorType = alpha == BitmapAlphaMode.Straight ? ColorType.TrueColorAlpha : ColorType.TrueColor;
        // and written so: colour pixels that happen to be gray still make a 3-component JPEG
        img.Settings.ColorType = img.ColorType;
        return img;
    }

    public static byte[] FromImage(MagickImage img, BitmapPixelFormat format) =>
        img.GetPixels().ToByteArray(Map(format)) ?? throw new InvalidOperationException("The image has no pixels.");
}

public sealed class BitmapEncoder
{
    public static Guid PngEncoderId { get; } = new("1b7cfaf4-713f-473c-bbcd-6137425faeaf");
    public static Guid JpegEncoderId { get; } = new("19e4a5aa-5662-4fc5-a0c0-1758028e1057");
    public static Guid TiffEncoderId { get; } = new("163bcc30-e2e9-4f0b-961d-a3e9fdb788a3");

    readonly Guid id;
    readonly IRandomAccessStream stream;
    readonly Dictionary<string, object> options;
    readonly MagickImageCollection frames = [];
    bool frameOpen = true;

    BitmapEncoder(Guid id, IRandomAccessStream stream, IEnumerable<KeyValuePair<string, BitmapTypedValue>> options)
    {
        this.id = id;
        this.stream = stream;
        this.options = options.ToDictionary(kv => kv.Key, kv => kv.Value.Value);
    }

    public static Task<BitmapEncoder> CreateAsync(Guid encoderId, IRandomAccessStream stream) =>
        CreateAsync(encoderId, stream, []);

    public static Task<BitmapEncoder> CreateAsync(Guid encoderId, IRandomAccessStream stream,
        IEnumerable<KeyValuePair<string, BitmapTypedValue>> encodingOptions)
    {
        if (encoderId != PngEncoderId && encoderId != JpegEncoderId && encoderId != TiffEncoderId)
            throw new ArgumentException("Unknown encoder id.", nameof(encoderId));
        return Task.FromResult(new BitmapEncoder(encoderId, stream, encodingOptions));
    }

    /// <summary>Sets the current frame's pixels.</summary>
    public void SetPixelData(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode, uint width, uint height,
        double dpiX, double dpiY, byte[] pixels)
    {
        if (!frameOpen) throw new InvalidOperationException("The frame already has its pixels.");
        // Premultiplied pixels lose their alpha here, where the Windows encoder keeps it.
        var img = Pixels.ToImage(pixelFormat, alphaMode, width, height, pixels);
        img.Density = new Density(dpiX, dpiY, DensityUnit.PixelsPerInch);
        if (id == PngEncoderId)
        {
            // 8-bit RGB(A) or gray, as the pixels came, rather than a palette ImageMagick might choose
            img.Settings.SetDefine(MagickFormat.Png, "bit-depth", "8");
            img.Settings.SetDefine(MagickFormat.Png, "color-type",
                pixelFormat == BitmapPixelFormat.Gray8 ? "0" : alphaMode == BitmapAlphaMode.Straight ? "6" : "2");
        }
        else if (id == JpegEncoderId)
        {
            if (options.TryGetValue("ImageQuality", out var q)) img.Quality = (uint)Math.Clamp(Math.Round((float)q * 100), 1, 100);
        }
        else if (options.TryGetValue("TiffCompressionMethod", out var c) && (byte)c == 4)
            img.Settings.Compression = CompressionMethod.LZW;
        frames.Add(img);
        frameOpen = false;
    }

    public Task GoToNextFrameAsync()
    {
        if (id != TiffEncoderId) throw new InvalidOperationException("Only TIFF holds several frames.");
        frameOpen = true;
        return Task.CompletedTask;
    }

    /// <summary>Writes the frames to the stream at its position.</summary>
    public Task FlushAsync()
    {
        if (frames.Count == 0) throw new InvalidOperationException("No frame has pixels.");
        var format = id == PngEncoderId ? MagickFormat.Png : id == JpegEncoderId ? MagickFormat.Jpeg : MagickFormat.Tiff;
        // Only InMemoryRandomAccessStream works here; Windows encoders write to any stream.
        var data = ((InMemoryRandomAccessStream)stream).Data;
        if (format == MagickFormat.Tiff) frames.Write(data, format);
        else frames[0].Write(data, format);
        frames.Dispose();
        return Task.CompletedTask;
    }
}

public sealed class BitmapDecoder
{
    public static Guid GifDecoderId { get; } = new("381dda3c-9ce9-4834-a23e-1f98f8fc52be");

    // The decoder ids of the formats read here, after the Windows codecs; others read with an empty id.
    static readonly Dictionary<MagickFormat, Guid> Codecs = new()
    {
        [MagickFormat.Png] = new("389ea17b-5078-4cde-b6ef-25c15175c751"),
        [MagickFormat.Jpeg] = new("9456a480-e88b-43ea-9e73-0b2d9b71b1ca"),
        [MagickFormat.Gif] = GifDecoderId,
        [MagickFormat.Bmp] = new("6b462062-7cbf-400d-9fdb-813dd10f2778"),
        [MagickFormat.Tiff] = new("b54e85d9-fe23-499f-8b88-6acea713752b"),
        [MagickFormat.WebP] = new("7693e886-51c9-4070-8419-9f70738ec8fa"),
    };

    readonly MagickImageCollection images;

    BitmapDecoder(MagickImageCollection images)
    {
        this.images = images;
        DecoderInformation = new BitmapCodecInformation(Codecs.GetValueOrDefault(images[0].Format));
    }

    public BitmapCodecInformation DecoderInformation { get; }
    public uint FrameCount => (uint)images.Count;

    /// <summary>Reads every frame of the image from the stream's position on.</summary>
    public static Task<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
    {
        // Only in-memory streams are read here; Windows decoders accept any random-access stream.
        var data = ((InMemoryRandomAccessStream)stream).Data;
        var bytes = data.ToArray()[(int)data.Position..];
        return Task.FromResult(new BitmapDecoder(new MagickImageCollection(bytes)));
    }

    public Task<BitmapFrame> GetFrameAsync(uint frameIndex) =>
        Task.FromResult(new BitmapFrame((MagickImage)images[(int)frameIndex]));
}

public sealed class BitmapFrame
{
    readonly MagickImage image;

    internal BitmapFrame(MagickImage image)
    {
        this.image = image;
        BitmapProperties = new BitmapPropertiesView(image);
    }

    // Orientations 5..8 turn the picture a quarter, which swaps its sides.
    bool Turned => image.Orientation is Orientation.LeftTop or Orientation.RightTop
        or Orientation.RightBottom or Orientation.LeftBottom;
    public uint OrientedPixelWidth => Turned ? image.Height : image.Width;
    public uint OrientedPixelHeight => Turned ? image.Width : image.Height;

    // An image with no resolution reads as 96 dpi, as on Windows.
    double Dpi(double v) => v <= 0 ? 96 : image.Density.Units == DensityUnit.PixelsPerCentimeter ? v * 2.54 : v;
    public double DpiX => Dpi(image.Density.X);
    public double DpiY => Dpi(image.Density.Y);

    public BitmapPropertiesView BitmapProperties { get; }

    public Task<PixelDataProvider> GetPixelDataAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode,
        BitmapTransform transform, ExifOrientationMode exifOrientationMode, ColorManagementMode colorManagementMode)
    {
        using var img = (MagickImage)image.Clone();
        if (exifOrientationMode == ExifOrientationMode.RespectExifOrientation) img.AutoOrient();
        if (colorManagementMode == ColorManagementMode.ColorManageToSRgb && img.ColorSpace != ColorSpace.sRGB)
            img.ColorSpace = ColorSpace.sRGB;
        // alphaMode is ignored here, while Windows returns premultiplied pixels when asked.
        return Task.FromResult(new PixelDataProvider(Pixels.FromImage(img, pixelFormat)));
    }
}

public sealed class PixelDataProvider
{
    readonly byte[] pixels;
    internal PixelDataProvider(byte[] pixels) => this.pixels = pixels;
    public byte[] DetachPixelData() => pixels;
}

public sealed class BitmapPropertiesView
{
    readonly MagickImage image;
    internal BitmapPropertiesView(MagickImage image) => this.image = image;

    /// <summary>The asked properties the image has; only System.Photo.Orientation is known.</summary>
    public Task<BitmapPropertySet> GetPropertiesAsync(IEnumerable<string> propertiesToRetrieve)
    {
        var set = new BitmapPropertySet();
        foreach (var name in propertiesToRetrieve)
            if (name == "System.Photo.Orientation" && image.Orientation != Orientation.Undefined)
                set[name] = new BitmapTypedValue((ushort)image.Orientation, PropertyType.UInt16);
        return Task.FromResult(set);
    }
}

public sealed class SoftwareBitmap : IDisposable
{
    internal BitmapPixelFormat Format { get; }
    internal BitmapAlphaMode Alpha { get; }
    internal int Width { get; }
    internal int Height { get; }
    internal byte[] Pixels { get; }

    SoftwareBitmap(BitmapPixelFormat format, BitmapAlphaMode alpha, int width, int height, byte[] pixels)
    {
        Format = format; Alpha = alpha; Width = width; Height = height; Pixels = pixels;
    }

    public static SoftwareBitmap CreateCopyFromBuffer(IBuffer source, BitmapPixelFormat format, int width, int height, BitmapAlphaMode alpha) =>
        new(format, alpha, width, height, [.. ((ByteBuffer)source).Bytes]);

    /// <summary>
    /// Releases nothing here; on Windows Dispose frees the bitmap's buffer.
    /// </summary>
    public void Dispose() { }
}
