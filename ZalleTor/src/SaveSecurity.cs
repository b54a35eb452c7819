using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;
using ZalleTor.Pdf;

namespace ZalleTor;

/// <summary>Save-time encryption settings. Empty passwords are allowed (permissions-only
/// protection); both empty means no encryption. AES-256 is the default; set Aes256 to false for AES-128.</summary>
public sealed record SaveSecurity(string UserPassword, string OwnerPassword, Permissions Permissions, bool Aes256 = true)
{
    /// <summary>
    /// Either password being non-empty turns encryption on, so an owner password alone still gives
    /// a document that opens freely but carries permission flags.
    /// </summary>
    public bool IsEncrypted => UserPassword.Length > 0 || OwnerPassword.Length > 0;
}

public static class PdfSharpBridge
{
    /// <summary>
    /// One lock guards both the one-time font resolver setup and every Draw call, so drawing never
    /// overlaps with resolver assignment or with another Draw.
    /// </summary>
    static readonly object fontLock = new();
    static bool fontsReady;

    public static void EnsureFonts()
    {
        lock (fontLock)
        {
            if (fontsReady) return;
            // The resolver is global to PdfSharp and is assigned at most once per process through
            // the fontsReady flag.
            PdfSharp.Fonts.GlobalFontSettings.FontResolver = WindowsFonts.Instance;
            fontsReady = true;
        }
    }

    /// <summary>Renders draw into a fresh one-page document and returns its bytes. Serialized behind the font lock.</summary>
    public static byte[] Draw(double width, double height, Action<PdfSharp.Drawing.XGraphics> draw)
    {
        EnsureFonts();
        lock (fontLock)
        {
            using var doc = new PdfSharp.Pdf.PdfDocument();
            doc.Options.CompressContentStreams = true;
            var page = doc.AddPage();
            // Width and height are clamped to at least one point, so a zero or negative size still
            // yields a valid page.
            page.Width = PdfSharp.Drawing.XUnit.FromPoint(Math.Max(1, width));
            page.Height = PdfSharp.Drawing.XUnit.FromPoint(Math.Max(1, height));
            using (var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(page)) draw(gfx);
            using var ms = new MemoryStream();
            doc.Save(ms, false);
            return ms.ToArray();
        }
    }

    /// <summary>Applies save-time encryption to a document's bytes. Empty <see cref="SaveSecurity"/> is a no-op.</summary>
    public static byte[] Encrypt(byte[] bytes, SaveSecurity s)
    {
        if (!s.IsEncrypted) return bytes;
        using var doc = OpenModify(bytes);
        var ss = doc.SecuritySettings;
        ss.UserPassword = s.UserPassword;
        // An empty owner password falls back to the user password, so the owner password is never
        // left blank while a user password is set.
        ss.OwnerPassword = s.OwnerPassword.Length > 0 ? s.OwnerPassword : s.UserPassword;
        var p = s.Permissions;
        ss.PermitPrint = p.Printing;
        // Full-quality printing is only granted together with printing itself.
        ss.PermitFullQualityPrint = p.Printing && p.HighQualityPrinting;
        ss.PermitModifyDocument = p.Editing;
        ss.PermitExtractContent = p.Copying;
        ss.PermitAnnotations = p.Commenting;
        ss.PermitFormsFill = p.FormFilling;
        ss.PermitAssembleDocument = p.Assembly;
        if (s.Aes256) doc.SecurityHandler.SetEncryptionToV5(true);
        else doc.SecurityHandler.SetEncryptionToV4UsingAES(true);
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return ms.ToArray();
    }

    /// <summary>Rewrites the document without its encryption. Null when still unreadable.</summary>
    public static byte[]? TryRebuild(byte[] bytes, string? password)
    {
        try
        {
            using var ms = new MemoryStream(bytes);
            // A null password opens without credentials; any failure, including a wrong password,
            // lands in the catch and yields null.
            using var doc = password == null ? PdfReader.Open(ms, PdfDocumentOpenMode.Modify) : PdfReader.Open(ms, password, PdfDocumentOpenMode.Modify);
            doc.SecurityHandler.SetEncryptionToNoneAndResetPasswords();
            using var output = new MemoryStream();
            doc.Save(output, false);
            return output.ToArray();
        }
        catch { return null; }
    }

    /// <summary>Opens for editing. A hybrid-reference PDF is normalized first, and a failed open retries once on the normalized bytes.</summary>
    public static PdfSharp.Pdf.PdfDocument OpenModify(byte[] bytes) => Open(bytes, PdfDocumentOpenMode.Modify);
    /// <summary>Opens an import-edition document; same hybrid-reference guard as <see cref="OpenModify"/>.</summary>
    public static PdfSharp.Pdf.PdfDocument OpenImport(byte[] bytes) => Open(bytes, PdfDocumentOpenMode.Import);
    static PdfSharp.Pdf.PdfDocument Open(byte[] bytes, PdfDocumentOpenMode mode)
    {
        // A hybrid-reference PDF fails PdfSharp's reader; normalize it, and retry once on the normalized bytes when opening fails.
        if (IsHybridReference(bytes) && Normalized(bytes) is { } n) bytes = n;
        // The reader gets the possibly normalized bytes; a hybrid file that normalized
        // successfully is read straight from the rewrite.
        try { return PdfReader.Open(new MemoryStream(bytes), mode); }
        catch (Exception original)
        {
            // When normalization yields nothing, the original exception is rethrown unchanged.
            if (Normalized(bytes) is not { } n2) throw;
            // If the retry also fails, the first exception is rethrown so the caller sees why the
            // given bytes failed, not the rewrite.
            try { return PdfReader.Open(new MemoryStream(n2), mode); }
            catch { throw original; }
        }
    }

    /// <summary>True when the bytes carry an xref-stream cross-reference section (the hybrid-reference form PdfSharp can't read).</summary>
    public static bool IsHybridReference(byte[] bytes) => bytes.AsSpan().IndexOf("/XRefStm"u8) >= 0;

    /// <summary>A full rewrite of the document without hybrid cross-references. Null when the document
    /// is encrypted or can't be read.</summary>
    public static byte[]? Normalized(byte[] bytes)
    {
        try
        {
            var f = new PdfFile(bytes);
            // Encrypted files are left alone because a full rewrite here would not carry their
            // encryption through.
            if (f.IsEncrypted) return null;
            return new PdfUpdate(f).ToBytes(forceRewrite: true);
        }
        catch { return null; }
    }

    /// <summary>Saves the document in full into memory and returns its bytes.</summary>
    public static byte[] Save(PdfSharp.Pdf.PdfDocument doc)
    {
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return ms.ToArray();
    }

    /// <summary>0xAARRGGBB packed color as XColor.</summary>
    public static PdfSharp.Drawing.XColor Color(uint argb) => PdfSharp.Drawing.XColor.FromArgb((int)(argb >> 24), (int)(argb >> 16 & 0xFF), (int)(argb >> 8 & 0xFF), (int)(argb & 0xFF));
}
