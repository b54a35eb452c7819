using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ZalleTor.Pdf;

namespace ZalleTor.Convert;

/// <summary>An indirect-object PDF writer. Object 0 is the free-list head; ids are allocated
/// sequentially, reserved ids can be filled in later, and the file gets a classic xref table and a trailer.</summary>
public sealed class PdfWriter
{
    /// <summary>
    /// Slot 0 stays empty so each object id equals its list index; id 0 is the free-list head
    /// written by hand in the xref table.
    /// </summary>
    readonly List<PdfObj?> objs = new() { null };

    /// <summary>Reserves an object id now and fills it in later (needed when an object references a sibling defined afterward).</summary>
    public PdfRef Reserve() { objs.Add(null); return new(objs.Count - 1); }

    public void Set(PdfRef r, PdfObj o) => objs[r.Num] = o;
    public PdfRef Add(PdfObj o) { objs.Add(o); return new(objs.Count - 1); }

    /// <summary>Adds the pages under a page tree with a catalog and an info dictionary and returns the finished file.</summary>
    public static byte[] Pages(PdfWriter w, IReadOnlyList<PdfDict> pages)
    {
        // The page tree id is reserved first so every page can carry a /Parent reference to it
        // before the tree dictionary exists.
        PdfRef pagesRef = w.Reserve();
        var kids = new List<PdfObj>();
        foreach (PdfDict p in pages)
        {
            p["Type"] = new PdfName("Page"); p["Parent"] = pagesRef;
            kids.Add(w.Add(p));
        }
        w.Set(pagesRef, new PdfDict(
            new("Type", new PdfName("Pages")), new("Kids", new PdfArray(kids)), new("Count", new PdfNum(kids.Count))));
        PdfRef catalog = w.Add(new PdfDict(new("Type", new PdfName("Catalog")), new("Pages", pagesRef)));
        PdfRef info = w.Add(new PdfDict(
            new("Producer", PdfString.Text("Branetec")), new("CreationDate", PdfString.Text(PdfDate(DateTime.Now)))));
        return w.ToBytes(catalog, info);
    }

    /// <summary>Formats a local time as a PDF date string with its UTC offset.</summary>
    public static string PdfDate(DateTime t)
    {
        TimeSpan off = TimeZoneInfo.Local.GetUtcOffset(t);
        string sign = off < TimeSpan.Zero ? "-" : "+";
        // Hours and minutes are taken as absolute values because the sign is written separately.
        // For example, an offset of -03:30 gives "-03'30'", and UTC+5:30 gives "+05'30'".
        return $"D:{t:yyyyMMddHHmmss}{sign}{Math.Abs(off.Hours):00}'{Math.Abs(off.Minutes):00}'";
    }

    /// <summary>Writes the indirect object table and returns the finished file.</summary>
    public byte[] ToBytes(PdfRef root, PdfRef? info = null)
    {
        using var ms = new MemoryStream();
        // The second line is a comment with high bytes, which marks the file as binary to transfer
        // tools.
        ms.Write("%PDF-1.7\n%âãÏÓ\n"u8);
        var offsets = new long[objs.Count];
        for (int i = 1; i < objs.Count; i++)
        {
            // A reserved id that was never filled is written as null. This keeps the xref table
            // contiguous from 1 to Count-1.
            PdfObj o = objs[i] ?? PdfNull.Instance;
            // The offset is taken before the "N 0 obj" header, because that header is where the
            // xref entry must point.
            offsets[i] = ms.Position;
            var sb = new StringBuilder().Append(i).Append(" 0 obj\n");
            if (o is PdfStream st)
            {
                // /Length is set from the raw bytes just before writing, so it always matches the
                // data emitted below, whatever the dictionary held before.
                st.Dict["Length"] = new PdfNum(st.Raw.Length);
                st.Dict.Write(sb);
                sb.Append("\nstream\n");
                ms.Write(PdfEncoding.Latin1(sb.ToString()));
                ms.Write(st.Raw);
                ms.Write("\nendstream\nendobj\n"u8);
            }
            else
            {
                o.Write(sb); sb.Append("\nendobj\n"); ms.Write(PdfEncoding.Latin1(sb.ToString()));
            }
        }
        long xref = ms.Position;
        // The subsection covers every id starting at 0. Object 0 is the free head with generation
        // 65535.
        var xs = new StringBuilder("xref\n0 ").Append(objs.Count).Append("\n0000000000 65535 f \n");
        // Each xref entry must be exactly 20 bytes, so the offset is zero-padded to ten digits and
        // the line ends in " n \n".
        for (int i = 1; i < objs.Count; i++) xs.Append(offsets[i].ToString("D10")).Append(" 00000 n \n");
        var tr = new PdfDict(new("Size", new PdfNum(objs.Count)), new("Root", root));
        if (info != null) tr["Info"] = info;
        // A new file uses the same identifier for both halves of /ID.
        byte[] id = Guid.NewGuid().ToByteArray();
        tr["ID"] = new PdfArray(new PdfObj[] { new PdfString(id, true), new PdfString(id, true) });
        xs.Append("trailer\n"); tr.Write(xs);
        xs.Append("\nstartxref\n").Append(xref).Append("\n%%EOF\n");
        ms.Write(PdfEncoding.Latin1(xs.ToString()));
        return ms.ToArray();
    }
}

/// <summary>Builders for image XObjects, the invisible-text font and the invisible-text content stream.</summary>
public static class PdfBuild
{
    /// <summary>Embeds a bitmap, as DeviceGray when every pixel is gray, and keeps the alpha channel through an SMask
    /// that is added through <paramref name="add"/> and registered under <c>Dict["SMask"]</c>.</summary>
    public static PdfStream ImageXObject(RasterImage img, Func<PdfObj, PdfRef> add)
    {
        int n = img.Width * img.Height;
        byte[] b = img.Bgra;
        bool gray = true;
        // The scan stops at the first pixel whose channels differ, so a colour image usually exits
        // early.
        for (int i = 0; i < n && gray; i++)
        { int o = i * 4; gray = b[o] == b[o + 1] && b[o + 1] == b[o + 2]; }
        byte[] data = new byte[n * (gray ? 1 : 3)];
        for (int i = 0; i < n; i++)
        {
            int o = i * 4;
            // In BGRA, index 2 is red. For a gray image any channel will do; for colour the bytes
            // are reordered from BGR to RGB.
            if (gray) data[i] = b[o + 2];
            else { data[i * 3] = b[o + 2]; data[i * 3 + 1] = b[o + 1]; data[i * 3 + 2] = b[o]; }
        }
        var dict = new PdfDict(
            new("Type", new PdfName("XObject")), new("Subtype", new PdfName("Image")),
            new("Width", new PdfNum(img.Width)), new("Height", new PdfNum(img.Height)),
            new("ColorSpace", new PdfName(gray ? "DeviceGray" : "DeviceRGB")),
            new("BitsPerComponent", new PdfNum(8)));
        if (img.HasAlpha)
        {
            byte[] alpha = new byte[n];
            for (int i = 0; i < n; i++) alpha[i] = b[i * 4 + 3];
            var ad = new PdfDict(
                new("Type", new PdfName("XObject")), new("Subtype", new PdfName("Image")),
                new("Width", new PdfNum(img.Width)), new("Height", new PdfNum(img.Height)),
                new("ColorSpace", new PdfName("DeviceGray")), new("BitsPerComponent", new PdfNum(8)));
            // The alpha mask becomes its own indirect object before the image stream is returned,
            // so the reference is valid when the image is written.
            dict["SMask"] = add(PdfStream.Compressed(alpha, ad));
        }
        return PdfStream.Compressed(data, dict);
    }

    /// <summary>Embeds JPEG bytes through <c>DCTDecode</c>; four-component data is treated as inverted CMYK.</summary>
    public static PdfStream JpegXObject(byte[] jpeg, int width, int height, int components)
    {
        var d = new PdfDict(
            new("Type", new PdfName("XObject")), new("Subtype", new PdfName("Image")),
            new("Width", new PdfNum(width)), new("Height", new PdfNum(height)),
            new("ColorSpace", new PdfName(components == 4 ? "DeviceCMYK" : components == 1 ? "DeviceGray" : "DeviceRGB")),
            new("BitsPerComponent", new PdfNum(8)), new("Filter", new PdfName("DCTDecode")));
        if (components == 4)
            d["Decode"] = new PdfArray(1, 0, 1, 0, 1, 0, 1, 0);
        return new PdfStream(d, jpeg);
    }

    /// <summary>The shared face with no glyphs ("GlyphLessFont"): a Type 0/Identity-H font with no /FontFile,
    /// so a viewer draws nothing and text extraction goes through the /ToUnicode CMap.</summary>
    public static PdfRef GlyphLessFont(Func<PdfObj, PdfRef> add)
    {
        var cmap = new StringBuilder()
            .Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n")
            .Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n")
            .Append("/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n")
            .Append("1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
        for (int h = 0; h < 256; h += 100)               // plane 0 only, at most 100 ranges per beginbfrange block
        {
            // The 256 high bytes split into blocks of 100, 100 and 56.
            int cnt = Math.Min(100, 256 - h);
            cmap.Append(cnt).Append(" beginbfrange\n");
            for (int k = h; k < h + cnt; k++)
                cmap.Append($"<{k:X2}00> <{k:X2}FF> <{k:X2}00>\n");
            cmap.Append("endbfrange\n");
        }
        cmap.Append("endcmap\nCMapName currentdict /CMapResource defineresource pop\nend\nend\n");
        PdfRef toUni = add(PdfStream.Compressed(Encoding.ASCII.GetBytes(cmap.ToString())));
        PdfRef fd = add(new PdfDict(                      // /Flags 5 is FixedPitch+Symbolic; /StemV is mandatory in the descriptor
            new("Type", new PdfName("FontDescriptor")), new("FontName", new PdfName("GlyphLessFont")),
            new("Flags", new PdfNum(5)), new("FontBBox", new PdfArray(0, -200, 500, 800)), new("ItalicAngle", new PdfNum(0)),
            new("Ascent", new PdfNum(800)), new("Descent", new PdfNum(-200)), new("CapHeight", new PdfNum(800)),
            new("StemV", new PdfNum(80))));
        PdfRef cid = add(new PdfDict(
            new("Type", new PdfName("Font")), new("Subtype", new PdfName("CIDFontType2")),
            new("BaseFont", new PdfName("GlyphLessFont")),
            new("CIDSystemInfo", new PdfDict(new("Registry", PdfString.Text("Adobe")),
                new("Ordering", PdfString.Text("Identity")), new("Supplement", new PdfNum(0)))),
            new("FontDescriptor", fd), new("DW", new PdfNum(500)),
            new("CIDToGIDMap", new PdfName("Identity"))));  // charCodes are Unicode scalars: no glyph needed for any of them
        return add(new PdfDict(
            new("Type", new PdfName("Font")), new("Subtype", new PdfName("Type0")),
            new("BaseFont", new PdfName("GlyphLessFont")), new("Encoding", new PdfName("Identity-H")),
            new("DescendantFonts", new PdfArray(new PdfObj[] { cid })), new("ToUnicode", toUni)));
    }

    /// <summary>The page-space matrix that maps top-left-origin view coordinates onto the page through the
    /// page geometry, written as the six operands of a <c>cm</c> operator.</summary>
    public static string DisplayMatrix(Pdfium.PageGeometry g)
    {
        (double ox, double oy) = g.ToPage(0, g.Height);
        (double ex, double ey) = g.ToPage(1, g.Height);
        (double fx, double fy) = g.ToPage(0, g.Height - 1);
        // The first four operands are the page-space images of one view unit in x and in y (down).
        // The last two are where the view origin lands.
        return $"{MatrixNumber(ex - ox)} {MatrixNumber(ey - oy)} {MatrixNumber(fx - ox)} {MatrixNumber(fy - oy)} {MatrixNumber(ox)} {MatrixNumber(oy)}";
    }

    /// <summary>A content stream of invisible text (render mode 3), each run sized to its box height and
    /// scaled horizontally to its box width.</summary>
    public static string InvisibleText(IEnumerable<TextRun> runs, Pdfium.PageGeometry g, string fontRes)
    {
        var sb = new StringBuilder("q\n").Append(DisplayMatrix(g)).Append(" cm\nBT\n3 Tr\n");
        foreach (TextRun r in runs)
        {
            string text = r.Text.Trim();
            // Empty or degenerate boxes are skipped. This also keeps the nominal width below from
            // ever being zero.
            if (text.Length == 0 || r.W <= 0 || r.H <= 0) continue;
            double size = r.H;
            // Every glyph advances half the font size. For example, 10 characters at size 12 give
            // 60 units; a 90-unit box then needs Tz 150.
            double nominal = text.Length * 0.5 * size;               //  glyph-less face, default 500/1000 advance
            // The clamp keeps horizontal scaling within 1%–10000% for extreme box shapes.
            double h = Math.Clamp(100 * r.W / nominal, 1, 10000);
            double x = r.X;
            // This flips the top-left box coordinates to a bottom-up baseline, then raises it by
            // 0.2 of the height to match the face's 200/1000 descent.
            double y = g.Height - (r.Y + r.H) + r.H * 0.2;
            sb.Append('/').Append(PdfName.Escape(fontRes)).Append(' ').Append(TextNumber(size)).Append(" Tf ")
              .Append(TextNumber(h)).Append(" Tz 1 0 0 1 ").Append(TextNumber(x)).Append(' ').Append(TextNumber(y)).Append(" Tm <");
            // The trailing space makes extractors separate one run's last word from the next run.
            string u = text + " ";
            // Each UTF-16 code unit is written as four hex digits, matching the two-byte
            // Identity-H codes. A surrogate pair becomes two codes.
            for (int k = 0; k < u.Length; k++) sb.Append(((int)u[k]).ToString("X4"));
            sb.Append("> Tj\n");
        }
        return sb.Append("ET\nQ\n").ToString();
    }

    internal static string MatrixNumber(double v) => ContentText.F(v);
    internal static string TextNumber(double v) => ContentText.F(v);
}

/// <summary>A raster in BGRA byte order, row-major from the top left, tight stride, with its resolution.</summary>
public sealed record RasterImage(int Width, int Height, byte[] Bgra, double DpiX = 72, double DpiY = 72)
{
    /// <summary>Whether any alpha byte is below 255; an opaque image embeds with no /SMask.</summary>
    public bool HasAlpha
    {
        get
        {
            // The loop starts at offset 3 and steps 4, which visits only the alpha byte of each
            // pixel.
            for (int i = 3; i < Bgra.Length; i += 4) if (Bgra[i] != 255) return true;
            return false;
        }
    }
}
