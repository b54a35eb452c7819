using ZalleTor.Pdf;
using ZalleTor.Pdfium;

namespace ZalleTor;

/// <summary>A loaded document: the bytes + the object-level model, with the rasteriser +
/// extractor attached lazily (they wrap a native handle and aren't needed for admin work).</summary>
public sealed class ZDocument : IDisposable
{
    public byte[] Bytes { get; }
    public ZDocument(byte[] bytes) { Bytes = bytes; }

    private PdfFile? file;
    public PdfFile File => file ??= new PdfFile(Bytes);

    private PdfiumDocument? pdfium;
    public PdfiumDocument Pdfium => pdfium ??= WithBoxes(PdfiumDocument.Open(Bytes));

    /// <summary>Supplies MediaBox/CropBox that a page inherits from the page tree, so the
    /// rasteriser reports the same dimensions as the object model.</summary>
    private PdfiumDocument WithBoxes(PdfiumDocument p)
    {
        p.InheritedBoxes = i =>
        {
            var f = File;
            if (i < 0 || i >= f.Pages.Count) return (null, null);
            var o = f.Pages[i];
            double[]? Box(string k) => f.Inherited(o, k) is PdfArray ? f.PageBox(o, k) : null;
            return (Box("MediaBox"), Box("CropBox"));
        };
        return p;
    }

    public int PageCount => Pdfium.PageCount;
    public PageGeometry Geometry(int page) => Pdfium.Geometry(page);
    public TextChar[] Text(int page) => Pdfium.Text(page);
    public string PageString(int page) => Pdfium.PageString(page);

    /// <summary>Document of replacement bytes (for passing a tool's output back to the UI).</summary>
    public ZDocument With(byte[] bytes) => new(bytes);

    /// <summary>Object number of the i-th page.</summary>
    public int PageObject(int index) => File.Pages[index];

    /// <summary>Open with the password prompt's semantics: an empty user password still opens,
    /// the ACTUAL password used is returned (so subsequent writes keep opening in strict readers),
    /// and the output is always decrypted so every tool has a plain object model to work on.</summary>
    public static (ZDocument doc, SecurityInfo sec) Open(byte[] bytes, string? password = null)
    {
        PdfFile f;
        try { f = new PdfFile(bytes); }
        catch
        {
            // Branetec's reader is the strict one; a file it can't parse gets one rebuild pass
            // before we concede the file is unreadable.
            var rebuilt = PdfSharpBridge.TryRebuild(bytes, password);
            if (rebuilt == null)
            {   // let the native reader report its own failure first; otherwise the file is damaged
                using var native = PdfiumDocument.Open(bytes, password);
                throw new PdfOpenException("This PDF is damaged.");
            }
            return Open(rebuilt);
        }
        if (!f.IsEncrypted)
        {
            var d0 = new ZDocument(bytes) { file = f }; _ = d0.Pdfium;    // surface "password required" before edits
            return (d0, SecurityInfo.None);
        }
        // Only the standard security handler is decrypted here; anything else goes
        // through the rebuild pass.
        var se = StandardSecurity.From(f);
        if (se == null || se.Unsupported)
        {
            var decoded = PdfSharpBridge.TryRebuild(bytes, password);
            if (decoded == null)
                throw new PdfOpenException("This PDF uses a security handler Branetec can't open.");
            return (new ZDocument(decoded),
                    new SecurityInfo(true, true, Permissions.All, 0, password, null));
        }
        if (!se.Authenticate(password ?? ""))
            throw new PdfPasswordException();
        bool hasUserPassword = !TryEmpty(new PdfFile(bytes));
        string effective = hasUserPassword ? (se.IsOwner ? se.RecoveredUserPassword ?? password! : password!) : "";
        var info = new SecurityInfo(true, se.IsOwner, se.Permissions, se.R, effective,
                                    se.IsOwner ? password : null)
        {   // opened with the owner password while the user password couldn't be recovered
            OpenPasswordUnknown = hasUserPassword && se.IsOwner && se.RecoveredUserPassword == null,
        };
        var d = new ZDocument(StandardSecurity.DecryptFile(f, se));
        _ = d.Pdfium;
        return (d, info);
    }
    private static bool TryEmpty(PdfFile f)
    { var s = StandardSecurity.From(f); return s != null && !s.Unsupported && s.Authenticate(""); }

    /// <summary>True when the file is encrypted and the empty user password doesn't open it.</summary>
    public static bool NeedsPassword(byte[] bytes)
    {
        try
        {
            var f = new PdfFile(bytes);
            return f.IsEncrypted && !(StandardSecurity.From(f) is { } s && s.Authenticate(""));
        }
        catch { return false; }
    }

    public void Dispose() { pdfium?.Dispose(); pdfium = null; }
}
