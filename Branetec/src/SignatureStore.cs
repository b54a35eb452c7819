using System.IO;
using System.Windows.Media.Imaging;

namespace Branetec;

/// <summary>Disk-backed reusable signature library. Pure logic — no PdfSharp, no UI deps beyond bitmap load.</summary>
public static class SignatureStore
{
    static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Branetec", "Signatures");

    /// <summary>All saved signatures, newest first by file creation time. The timestamp is also baked
    /// into the filename for human-readability.</summary>
    public static List<string> Items()
    {
        // Any failure while listing or reading creation times yields an empty list rather than an
        // exception.
        try
        {
            return Directory.Exists(Dir)
                ? Directory.GetFiles(Dir, "*.png").OrderByDescending(File.GetCreationTime).ToList()
                : new();
        }
        catch
        {
            return new();
        }
    }

    public static void Add(byte[] png)
    {
        Directory.CreateDirectory(Dir);
        // The name has millisecond resolution, so two saves in the same second keep both files.
        File.WriteAllBytes(Path.Combine(Dir, $"signature-{DateTime.Now:yyyyMMdd-HHmmss-fff}.png"), png);
    }

    public static void Delete(string path)
    {
        try { File.Delete(path); } catch { /* already gone — the library re-listing will drop it */ }
    }

    public static BitmapSource Bitmap(string path)
    {
        var b = new BitmapImage();
        b.BeginInit();
        b.CacheOption = BitmapCacheOption.OnLoad;   // load + close the file immediately — supports later delete
        b.UriSource = new Uri(path);
        b.EndInit();
        // Frozen so the bitmap can be used from threads other than the one that loaded it.
        b.Freeze();
        return b;
    }

    /// <summary>Preview rectangle that fits 160 px wide while preserving the stroke's aspect — no Stretch
    /// distortion, no empty padding; the card is exactly the image's height.</summary>
    public static (double Width, double Height) Size(string path)
    {
        var b = Bitmap(path);
        // Height scales with the width: a 640x200 image gives 160 x 50. Math.Max guards a zero
        // pixel width against dividing by zero.
        return (160, 160.0 * b.PixelHeight / Math.Max(1, b.PixelWidth));
    }
}
