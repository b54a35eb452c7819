namespace ZalleTor.Convert;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalleTor.Pdf;
using ZalleTor.Pdfium;

/// <summary>
/// Three levels, in increasing order of what they're allowed to change.
/// Low and Medium only ever touch images — recompressed as JPEG, and at
/// Medium downsampled to what a screen can show — and leave text, vectors
/// and every object alongside them as they are.
///
/// High rasterises every page and is therefore lossy in ways the other two
/// are not: comments and form fields become part of the page picture. The
/// result keeps a searchable text layer drawn as invisible text, and only
/// link annotations survive.
/// </summary>
public static class Compressor
{
    /// <summary>
    /// Medium downsamples only images drawn at under 0.8 of TargetDpi, so an image is never shrunk
    /// for a gain of less than a fifth.
    /// </summary>
    const double JpegQuality = 0.75, TargetDpi = 150, HighDpi = 110, HighQuality = 0.55;

    public static string Detail(CompressLevel l) => l switch
    {
        CompressLevel.Low => "Recompress images as JPEG. Text and vectors untouched.",
        CompressLevel.Medium => "JPEG plus downsample images for screen.",
        _ => "Smallest files: every page becomes a picture at 110 dpi. "
           + "Text stays searchable, but comments and form fields become part of the picture and can no longer be edited or filled.",
    };

    public static CompressResult Compress(ZDocument doc, CompressLevel level, IProgress<double>? progress = null)
    {
        var before = doc.Bytes.LongLength;
        byte[] outBytes;
        try
        {
            outBytes = level == CompressLevel.High
                ? Rasterize(doc, progress)
                : Recompress(doc, level == CompressLevel.Medium, progress);
        }
        catch { outBytes = doc.Bytes; }

        // Never report success while producing a bigger file.
        progress?.Report(1);
        // When neither level shrinks the file, including the case where the pass threw and the
        // input bytes were kept, the original bytes are returned with both sizes equal and the
        // success flag false.
        return outBytes.Length >= before
            ? new(doc.Bytes, before, before, false)
            : new(outBytes, before, outBytes.LongLength, true);
    }

    /// <summary>Image-only pass: re-decode, optionally downsample, re-encode as JPEG.</summary>
    static byte[] Recompress(ZDocument doc, bool downsample, IProgress<double>? progress)
    {
        var f = doc.File;
        var upd = new PdfUpdate(f);
        // Sizes are gathered before any rewriting, from the untouched file, and an image missing
        // from the map is recompressed at its own size.
        var sizes = downsample ? DrawnSizes(f) : [];
        var nums = f.ObjectNumbers.ToList();
        // SMask images are resampled together with the image they belong to,
        // so the main loop leaves them alone.
        var smasks = new HashSet<int>();
        foreach (var n in nums)
            if (f.Get(n) is PdfStream s && s.Dict.NameOf("Subtype") == "Image" && s.Dict["SMask"] is PdfRef mr)
                smasks.Add(mr.Num);
        for (int i = 0; i < nums.Count; i++)
        {
            if (i % 16 == 0) progress?.Report(i / (double)Math.Max(1, nums.Count) * 0.95);
            var num = nums[i];
            if (f.Get(num) is not PdfStream s) continue;
            var t = s.Dict.NameOf("Type");
            if (t is "XRef" or "ObjStm" or "Metadata") continue;   // a Metadata stream is XMP, not an image

            if (s.Dict.NameOf("Subtype") == "Image")
            {
                // Mask images are never re-encoded as JPEG by themselves; their pixels must keep
                // matching the image that references them.
                if (smasks.Contains(num)) continue;
                try { RecompressImage(upd, f, num, s, sizes.TryGetValue(num, out var v) ? v : null); }
                catch { /* undecodable image — leave it untouched */ }
            }
            else if (s.Dict["Filter"] == null && s.Raw.Length > 64)
            {
                // Uncompressed streams (content, ToUnicode): deflate them.
                var z = PdfStream.Compressed(s.Raw, s.Dict.Clone());
                // The deflated copy is kept only when it is actually smaller.
                if (z.Raw.Length < s.Raw.Length) upd.Set(num, z);
            }
        }
        return upd.ToBytes(forceRewrite: true);
    }

    /// <summary>
    /// Number of 8-bit colour components for the colour spaces that can be
    /// handed to a JPEG encoder as gray or RGB, or 0 when the image must be
    /// left alone.
    /// </summary>
    static int Components(PdfFile f, PdfDict d)
    {
        // A Decode array or an image mask changes how the samples are read, so neither can be
        // turned into plain gray or RGB pixels.
        if (d["ImageMask"]?.ToString() == "true" || d["Decode"] != null) return 0;
        if ((f.Num(d["BitsPerComponent"]) ?? 8) != 8) return 0;
        switch (f.Resolve(d["ColorSpace"]))
        {
            case PdfName n: return n.Value switch { "DeviceRGB" or "CalRGB" => 3, "DeviceGray" or "CalGray" => 1, _ => 0 };
            // An ICC profile is trusted by its N entry alone: 1 or 3 channels pass, while 4 (CMYK)
            // or a missing N gives 0.
            case PdfArray { Count: >= 2 } a when a[0].Name == "ICCBased" && f.Dict(a[1]) is { } icc:
                return (int)(f.Num(icc["N"]) ?? 0) switch
                {
                    1 => 1,
                    3 => 3,
                    _ => 0,
                };
            case PdfArray { Count: >= 1 } a when a[0].Name == "CalRGB": return 3;
            case PdfArray { Count: >= 1 } a when a[0].Name == "CalGray": return 1;
            default: return 0;
        }
    }

    static void RecompressImage(PdfUpdate u, PdfFile f, int num, PdfStream s, (double W, double H)? drawn)
    {
        var d = s.Dict;
        int w = (int)(f.Num(d["Width"]) ?? 0), h = (int)(f.Num(d["Height"]) ?? 0);
        int comps = Components(f, d);
        if (w <= 0 || h <= 0 || comps == 0) return;

        var filter = f.Resolve(d["Filter"]) switch
        {
            PdfName n => [n.Value],
            PdfArray a => a.Items.Select(i => i.Name ?? "").ToArray(),
            _ => [],
        };
        // Only a lone DCT filter counts as JPEG; a chain such as Flate then DCT goes through the
        // generic decoder or is skipped.
        bool isDct = filter.Length == 1 && filter[0] is "DCTDecode" or "DCT";
        if (!isDct && !Filters.CanDecode(s)) return;

        RasterImage img;
        if (isDct)
        {
            var info = Raster.JpegInfo(s.Raw);
            // A JPEG whose component count differs from the colour space, such as CMYK data under
            // a 3-component ICC space, is left alone.
            if (info == null || info.Value.Components != comps) return;
            // Re-decode to pixels and re-encode; strips metadata, recompresses.
            img = Raster.Decode(s.Raw, 1)[0];
            if (img.Width != w || img.Height != h) return;
        }
        else
        {
            var raw = Filters.Decode(s, f);
            // Short data cannot fill the pixel grid, so the image is left alone rather than
            // padded.
            if (raw.Length < w * h * comps) return;
            var bgra = new byte[w * h * 4];
            for (int p = 0; p < w * h; p++)
            {
                int q = p * 4;
                // PDF samples are RGB, while the buffer is BGRA with alpha always 255; gray is
                // copied into all three channels.
                if (comps == 1) bgra[q] = bgra[q + 1] = bgra[q + 2] = raw[p];
                else { bgra[q] = raw[p * 3 + 2]; bgra[q + 1] = raw[p * 3 + 1]; bgra[q + 2] = raw[p * 3]; }
                bgra[q + 3] = 255;
            }
            img = new(w, h, bgra, 72, 72);
        }

        int tw = w, th = h;
        if (drawn is { W: > 0, H: > 0 } dr)
        {
            // Scale is the ratio of the pixels needed at 150 dpi to the pixels present, using the
            // larger axis. For example, 3000 px drawn 288 pt wide needs 600 px, a scale of 0.2,
            // giving 600 px.
            double scale = Math.Max(dr.W / 72.0 * TargetDpi / w, dr.H / 72.0 * TargetDpi / h);
            if (scale < 0.8)
            {
                // Clamped to 1 so a tiny drawn size never yields a zero dimension.
                tw = Math.Max(1, (int)Math.Round(w * scale));
                th = Math.Max(1, (int)Math.Round(h * scale));
                img = new(tw, th, Raster.Resample(img.Bgra, w, h, 4, tw, th), 72, 72);
            }
        }

        // An existing JPEG that keeps its size is only worth re-encoding when it's large.
        bool resized = tw != w || th != h;
        // A same-size JPEG under 100,000 bytes is kept, because re-encoding it gains little and
        // loses quality again.
        if (isDct && !resized && s.Raw.Length < 100_000) return;
        byte[] jpeg;
        if (comps == 1)
        {
            var gray = new byte[tw * th];
            // Gray pixels sit in every channel, so the blue byte of each quad is enough.
            for (int i = 0; i < gray.Length; i++) gray[i] = img.Bgra[i * 4];
            jpeg = Raster.EncodeGrayJpeg(tw, th, gray, JpegQuality);
            // If the writer didn't produce a one-component JPEG, keep the existing stream.
            if (Raster.JpegInfo(jpeg) is not { Components: 1 }) return;
        }
        else
            jpeg = Raster.Encode(new RasterImage(tw, th, img.Bgra, 72, 72), ImageFormat.Jpeg, JpegQuality);
        // The rewrite needs at least a 10% saving, for example under 90,000 bytes to replace a
        // 100,000-byte stream.
        if (jpeg.Length >= s.Raw.Length * 0.9) return;   // not worth rewriting

        var nd = d.Clone();
        nd["Width"] = new PdfNum(tw);
        nd["Height"] = new PdfNum(th);
        // Downsampled or not, the new stream is 8-bit JPEG, so the size and depth entries must
        // describe it.
        nd["BitsPerComponent"] = new PdfNum(8);
        nd["Filter"] = new PdfName("DCTDecode");
        nd.Remove("DecodeParms");   // would describe the old, discarded filter
        nd.Remove("Length");
        u.Set(num, new PdfStream(nd, jpeg));

        // An image with an 8-bit SMask gets its mask resampled to the new size too.
        if (resized && d["SMask"] is PdfRef mr && f.Get(mr.Num) is PdfStream m
            && Filters.CanDecode(m)
            && (int?)f.Num(m.Dict["Width"]) is > 0 and var mw
            && (int?)f.Num(m.Dict["Height"]) is > 0 and var mh
            && (f.Num(m.Dict["BitsPerComponent"]) ?? 8) == 8)
        {
            var alpha = Filters.Decode(m, f);
            // The mask is only ever shrunk to the image's new size, never enlarged.
            if (alpha.Length >= mw * mh && (mw > tw || mh > th))
            {
                var alpha2 = Raster.Resample(alpha, mw, mh, 1, tw, th);
                var md = m.Dict.Clone();
                md["Width"] = new PdfNum(tw);
                md["Height"] = new PdfNum(th);
                md.Remove("Length");
                u.Set(mr.Num, PdfStream.Compressed(alpha2, md));
            }
        }
    }

    /// <summary>Largest on-page size each image XObject is drawn at, across
    /// all pages, recursing into forms (with a guard against recursion).
    /// Downsampling to a single page's scale would ruin an image that's
    /// reused larger on later pages.</summary>
    public static Dictionary<int, (double W, double H)> DrawnSizes(PdfFile f)
    {
        var result = new Dictionary<int, (double, double)>();
        foreach (var p in f.Pages)
            try { Walk(f, f.PageContent(p), f.PageResources(p), [1, 0, 0, 1, 0, 0], result, 0, []); }
            catch { }
        return result;

        static double[] Mul(double[] m, double[] n) =>
        [m[0] * n[0] + m[1] * n[2], m[0] * n[1] + m[1] * n[3], m[2] * n[0] + m[3] * n[2],
         m[2] * n[1] + m[3] * n[3], m[4] * n[0] + m[5] * n[2] + n[4], m[4] * n[1] + m[5] * n[3] + n[5]];

        static void Walk(PdfFile f, byte[] content, PdfDict res, double[] ctm,
            Dictionary<int, (double, double)> outp, int depth, HashSet<int> forms)
        {
            // The depth cap and the forms set both stop self-referencing forms from recursing
            // without end.
            if (depth > 8) return;
            var stack = new Stack<double[]>();
            var args = new List<double>();
            string? name = null;
            var lx = new Lexer(content, 0);
            for (;;)
            {
                var t = lx.NextOperandOrOperator();
                if (t == null) break;
                var tok = t.Value;
                if (tok.Kind == TokKind.Number) args.Add(tok.Number ?? 0);
                else if (tok.Kind == TokKind.Name) name = tok.Text;
                else if (tok.Kind == TokKind.Op)
                {
                    switch (tok.Text)
                    {
                        case "q": stack.Push(ctm); break;
                        case "Q": if (stack.Count > 0) ctm = stack.Pop(); break;
                        case "cm":
                            // Only the last six operands form the matrix, and new transforms are
                            // applied before the current CTM.
                            if (args.Count >= 6) ctm = Mul([.. args.Skip(args.Count - 6)], ctm);
                            break;
                        // Inline image data can contain bytes that would look like operators, so
                        // it is skipped whole.
                        case "BI": lx.SkipInlineImage(); break;
                        case "Do" when name != null:
                            var x = (f.Dict(res["XObject"]) is { } xd ? xd[name] : null) as PdfRef;
                            if (x != null && f.Get(x.Num) is PdfStream s)
                            {
                                string st = s.Dict.NameOf("Subtype");
                                if (st == "Image")
                                {
                                    // The length of each transformed unit axis is the drawn width
                                    // and height in points, so rotation and shear do not reduce
                                    // the size.
                                    double bx = Math.Sqrt(ctm[0] * ctm[0] + ctm[1] * ctm[1]);
                                    double by = Math.Sqrt(ctm[2] * ctm[2] + ctm[3] * ctm[3]);
                                    var cur = outp.GetValueOrDefault(x.Num);
                                    outp[x.Num] = (Math.Max(cur.Item1, bx), Math.Max(cur.Item2, by));
                                }
                                else if (st == "Form" && forms.Add(x.Num))
                                {
                                    var m = f.Array(s.Dict["Matrix"])?.Items.Select(i => f.Num(i) ?? 0).ToArray();
                                    // A form's own Matrix is applied before the CTM at which it is
                                    // drawn.
                                    double[] m6 = m is { Length: 6 } ? Mul(m, ctm) : ctm;
                                    var fres = f.Dict(s.Dict["Resources"]) ?? res;
                                    Walk(f, f.Decode(s), fres, m6, outp, depth + 1, forms);
                                    // The form is removed from the set after its walk, so the same
                                    // form used twice side by side is measured both times.
                                    forms.Remove(x.Num);
                                }
                            }
                            break;
                    }
                    args.Clear(); name = null;
                }
            }
        }
    }

    /// <summary>
    /// Replaces every page with a JPEG picture of itself plus an invisible
    /// text layer, keeping only link annotations.
    /// </summary>
    static byte[] Rasterize(ZDocument doc, IProgress<double>? progress)
    {
        var upd = new PdfUpdate(doc.File);
        // The font the invisible text layer is drawn in.
        var font = PdfBuild.GlyphLessFont(upd.Add);
        for (int i = 0; i < doc.PageCount; i++)
        {
            if (progress != null) progress.Report(i / (double)Math.Max(1, doc.PageCount) * 0.95);
            var g = doc.Geometry(i);
            var img = Raster.Rasterize(doc, i, HighDpi, grayscale: true);
            var jpeg = Raster.Encode(img, ImageFormat.Jpeg, HighQuality);
            // The page is rendered in grayscale yet embedded as 3 components, so the encoder's
            // output is assumed to be RGB.
            var ximg = upd.Add(PdfBuild.JpegXObject(jpeg, img.Width, img.Height, 3));

            var runs = TextLayout.Words(doc, i).Select(w => new TextRun(w.Text, w.X, w.Y, w.W, w.H));
            // The image is scaled from unit space to the page size and then placed by the display
            // matrix, so rotated or offset pages stay aligned.
            var content = $"q\n{PdfBuild.DisplayMatrix(g)} cm\n" +
                $"{ContentText.F(g.Width)} 0 0 {ContentText.F(g.Height)} 0 0 cm\n/ZIm Do\nQ\n" +
                PdfBuild.InvisibleText(runs, g, "ZF");

            // Keep only the link annotations; drop thumbnails, markup, and
            // anything that would still reference the source page's now-
            // orphaned objects.
            var pageNum = doc.PageObject(i);
            var page = (PdfDict)upd.Editable(pageNum);
            page["Resources"] = new PdfDict(
                ("XObject", new PdfDict(("ZIm", ximg))),
                ("Font", new PdfDict(("ZF", font))));
            page["Contents"] = upd.Add(PdfStream.Compressed(PdfEncoding.Latin1(content)));
            var annots = (upd.Resolve(page["Annots"]) as PdfArray)?.Items
                .Where(a => upd.Dict(a)?.NameOf("Subtype") == "Link").ToList() ?? [];
            if (annots.Count > 0) page["Annots"] = new PdfArray(annots); else page.Remove("Annots");
            foreach (var k in new[] { "Thumb", "PieceInfo", "StructParents", "Group", "Tabs" })
                page.Remove(k);
            upd.Set(pageNum, page);
        }

        // Resources inherited from the page tree would still reference the
        // source pages' objects; drop them from every ancestor.
        var seenAnc = new HashSet<int>();
        for (int i = 0; i < doc.PageCount; i++)
        {
            var cur = doc.File.Dict(new PdfRef(doc.PageObject(i), 0))?["Parent"];
            // The depth cap and the visited set stop parent cycles; shared ancestors are visited
            // once.
            for (int depth = 0; depth < 32 && cur is PdfRef anc && seenAnc.Add(anc.Num); depth++)
            {
                cur = doc.File.Dict(anc)?["Parent"];
            }
        }
        foreach (var num in seenAnc)
            if (upd.Get(num) is PdfDict ad && ad.Has("Resources"))
            { var e = (PdfDict)upd.Editable(num); e.Remove("Resources"); upd.Set(num, e); }
        var cat = upd.EditableCatalog();
        // With forms flattened and the tags discarded, these catalog entries would point at
        // content that no longer matches.
        foreach (var k in new[] { "AcroForm", "StructTreeRoot", "MarkInfo" }) cat.Remove(k);
        upd.Set(upd.File.Root, cat);

        return upd.ToBytes(forceRewrite: true);
    }
}
