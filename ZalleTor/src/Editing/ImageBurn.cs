using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ZalleTor.Pdf;
using ZalleTor.Pdfium;

namespace ZalleTor.Editing;

/// <summary>Decodes an image stream to raw pixels through pdfium, burns marks into them
/// and re-encodes the result.
///
/// To decode, the image (without /SMask, /Mask, /Alternates and /OC) is copied into a
/// one-page document of its own with a unit-square media box, drawn once on that page,
/// and pdfium's bitmap of that image object is read back.</summary>
public static class ImageBurn
{
    private const int FPDF_PAGEOBJ_IMAGE = 3;

    [DllImport("pdfium")]
    private static extern nint FPDFImageObj_GetBitmap(nint imageObject);

    [DllImport("pdfium")]
    private static extern nint FPDFBitmap_GetBuffer(nint bitmap);

    [DllImport("pdfium")]
    private static extern int FPDFBitmap_GetWidth(nint bitmap);

    [DllImport("pdfium")]
    private static extern int FPDFBitmap_GetHeight(nint bitmap);

    [DllImport("pdfium")]
    private static extern int FPDFBitmap_GetStride(nint bitmap);

    [DllImport("pdfium")]
    private static extern int FPDFBitmap_GetFormat(nint bitmap);

    /// <summary>Returns null if pdfium cannot surface the image (a filter it does not
    /// have, a colour space it cannot resolve, a truncated stream).</summary>
    public static ImagePixels? Decode(PdfFile src, PdfStream image)
    {
        byte[] rendered;
        try
        {
            // The media box [0 0 1 1] matches the unit square an image fills under an identity
            // matrix, so the page draws the image at its own pixel size.
            var doc = new PdfUpdate(RawPdf.Build(
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 1 1] >>"));
            // The clone is edited, so the source image dictionary keeps its masks and other
            // entries.
            var d = image.Dict.Clone();
            d.Remove("SMask");
            d.Remove("Mask");
            d.Remove("Alternates");
            d.Remove("OC");
            // A fresh reference map per call means each decode copies the image's referenced
            // objects anew.
            var xobj = (PdfStream)Graft.CopyInto(doc, src, new PdfStream(d, image.Raw), new Dictionary<int, int>());
            var imRef = doc.Add(xobj);
            var content = doc.Add(PdfStream.Plain(PdfEncoding.Latin1("q 1 0 0 1 0 0 cm /Im Do Q")));
            var page = (PdfDict)doc.Editable(3);
            // The name Im must match the operand of the Do operator in the content stream.
            page["Resources"] = new PdfDict(new[] { ("XObject", (PdfObj)new PdfDict(new[] { ("Im", (PdfObj)imRef) })) });
            page["Contents"] = content;
            doc.Set(3, page);
            rendered = doc.ToBytes();
        }
        catch { return null; }

        PdfiumDocument.Init();
        // Every pdfium call here runs under the shared lock, so the lock is held until the bitmap
        // is copied out.
        lock (PdfiumDocument.Lock)
        {
            // The buffer stays allocated until the document is closed, since pdfium reads the
            // loaded document from this memory.
            var mem = Marshal.AllocHGlobal(rendered.Length);
            Marshal.Copy(rendered, 0, mem, rendered.Length);
            var raw = Native.FPDF_LoadMemDocument64(mem, (nuint)rendered.Length, null);
            try
            {
                if (raw == 0) return null;
                var pg = Native.FPDF_LoadPage(raw, 0);
                if (pg == 0) return null;
                try
                {
                    var n = Native.FPDFPage_CountObjects(pg);
                    for (var i = 0; i < n; i++)
                    {
                        var obj = Native.FPDFPage_GetObject(pg, i);
                        if (Native.FPDFPageObj_GetType(obj) != FPDF_PAGEOBJ_IMAGE) continue;
                        var bmp = FPDFImageObj_GetBitmap(obj);
                        // Only the first image object is examined; its bitmap is destroyed after
                        // it is copied.
                        if (bmp == 0) return null;
                        try { return Read(bmp); }
                        finally { Native.FPDFBitmap_Destroy(bmp); }
                    }
                    return null;
                }
                finally { Native.FPDF_ClosePage(pg); }
            }
            finally
            {
                if (raw != 0) Native.FPDF_CloseDocument(raw);
                Marshal.FreeHGlobal(mem);
            }
        }
    }

    private static ImagePixels? Read(nint bmp)
    {
        var w = FPDFBitmap_GetWidth(bmp);
        var h = FPDFBitmap_GetHeight(bmp);
        var stride = FPDFBitmap_GetStride(bmp);
        var format = FPDFBitmap_GetFormat(bmp);
        var buf = FPDFBitmap_GetBuffer(bmp);
        if (w <= 0 || h <= 0 || buf == 0) return null;

        // pdfium bitmap formats: 1 = gray, 2 = BGR, 3 = BGRx, 4 = BGRA
        var ch = format switch { 1 => 1, 2 => 3, 3 => 4, 4 => 4, _ => 0 };
        if (ch == 0) return null;

        // Each row holds stride bytes, which may exceed width times channels, so offsets use
        // stride and not the width.
        var rows = new byte[stride * h];
        Marshal.Copy(buf, rows, 0, rows.Length);

        // BGRx and BGRA both become three-byte RGB, so the fourth byte is dropped.
        var outCh = ch == 1 ? 1 : 3;
        var data = new byte[w * h * outCh];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var s = y * stride + x * ch;
                var d = (y * w + x) * outCh;
                if (outCh == 1) { data[d] = rows[s]; continue; }
                // pdfium orders bytes as B, G, R, so they are swapped into R, G, B.
                data[d] = rows[s + 2]; data[d + 1] = rows[s + 1]; data[d + 2] = rows[s];
            }
        return new ImagePixels(w, h, outCh, data);
    }

    // ---- burning + re-encoding ---------------------------------------------

    /// <summary>Burns every mark into the pixels for each placement of the image,
    /// painting marked pixels with `value`. Returns how many pixel bytes changed.
    ///
    /// Each mark is mapped into the image's unit square through the inverse of the
    /// placement's matrix to bound the pixel range; each pixel centre in that range is then
    /// mapped back to the page and tested against the mark.</summary>
    public static int Burn(ImagePixels img, IEnumerable<Affine> placements,
        IReadOnlyList<PageRect> marks, byte value = 0)
    {
        var changed = 0;
        foreach (var p in placements)
        {
            // A singular placement inverts to identity, so the pixel range it bounds may be wrong,
            // but each pixel is still tested exactly below.
            var inv = p.Inverse();
            foreach (var m in marks)
            {
                var b = inv.MapRect(m.L, m.B, m.R, m.T);
                // The extra pixel of margin on each side covers rounding at the edges; the exact
                // test below removes any extras. For b.L = 0.25 and width 100, x0 = 24.
                var x0 = Math.Max(0, (int)Math.Floor(b.L * img.Width) - 1);
                var x1 = Math.Min(img.Width - 1, (int)Math.Ceiling(b.R * img.Width) + 1);
                // Row 0 is the top, while unit-square y points up, so y is flipped: b.T = 0.9 with
                // height 50 gives yT = 4.
                var yT = Math.Max(0, (int)Math.Floor((1 - b.T) * img.Height) - 1);
                var yB = Math.Min(img.Height - 1, (int)Math.Ceiling((1 - b.B) * img.Height) + 1);

                for (var iy = yT; iy <= yB; iy++)
                    for (var ix = x0; ix <= x1; ix++)
                    {
                        // pixel centre → image unit-square → page
                        var (px, py) = p.Apply((ix + 0.5) / img.Width, 1 - (iy + 0.5) / img.Height);
                        // Only pixels whose centre lies inside the mark are painted, so a mark
                        // covering part of a pixel leaves it untouched.
                        if (!m.Contains(px, py)) continue;
                        var o = (iy * img.Width + ix) * img.Channels;
                        for (var c = 0; c < img.Channels; c++)
                        {
                            // Only bytes that actually change are counted, so burning an area
                            // again adds nothing.
                            if (img.Data[o + c] != value) changed++;
                            img.Data[o + c] = value;
                        }
                    }
            }
        }
        return changed;
    }

    /// <summary>Re-encodes as a compressed image stream: geometry, colour space and bits
    /// taken from the pixels; /SMask from `smask` or else the original; /Mask kept when it
    /// is a reference; /Interpolate and /Intent kept.</summary>
    public static PdfStream Write(ImagePixels img, PdfDict original, PdfObj? smask = null)
    {
        var d = new PdfDict(new[]
        {
            ("Type", (PdfObj)new PdfName("XObject")),
            ("Subtype", new PdfName("Image")),
            ("Width", new PdfNum(img.Width)),
            ("Height", new PdfNum(img.Height)),
            ("ColorSpace", new PdfName(img.Channels == 1 ? "DeviceGray" : "DeviceRGB")),
            ("BitsPerComponent", new PdfNum(8)),
        });
        if (smask != null) d["SMask"] = smask;
        else if (original["SMask"] is { } sm) d["SMask"] = sm;
        // A /Mask given as an array is colour-key masking keyed to the old sample values, so only
        // a referenced stencil is carried over.
        if (original["Mask"] is PdfRef mk) d["Mask"] = mk;
        foreach (var k in new[] { "Interpolate", "Intent" })
            if (original[k] is { } v) d[k] = v;
        // The output is always 8 bits per component, whatever the original depth or filter was.
        return PdfStream.Compressed(img.Data, d);
    }
}
