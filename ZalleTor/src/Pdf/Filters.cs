/*
 * Decodes PDF stream filter chains and zlib-compresses new streams. Decode reads Filter and
 * DecodeParms into parallel lists, resolving them through the file when one is given. It then
 * applies each filter in order, feeding one stage's output into the next. Flate and LZW output
 * also passes through the PNG predictor step, using that stage's parameters. The chain stops at
 * the first image codec or unknown name and returns what it has decoded so far; CanDecode lets
 * callers spot the image-codec case beforehand.
 */
using System.IO.Compression;

namespace ZalleTor.Pdf;

public static class Filters
{
    /// <summary>zlib-compress (used when emitting new content streams/object streams).</summary>
    public static byte[] FlateEncode(byte[] data)
    {
        using var o = new MemoryStream();
        // leaveOpen keeps the MemoryStream readable after the zlib stream is disposed; disposal
        // writes the final compressed block, so ToArray must come after this block.
        using (var z = new ZLibStream(o, CompressionLevel.Optimal, leaveOpen: true))
            z.Write(data);
        return o.ToArray();
    }

    /// <summary>zlib inflate, tolerant of raw-deflate bodies and damaged tails (keep what decoded).</summary>
    public static byte[] FlateDecode(byte[] data)
    {
        // A pass that throws still returns whatever it decoded before the damage, and only a pass
        // with no output moves on to the next. The exception is raised only when both passes
        // produce nothing.
        foreach (var raw in new[] { false, true })
        {
            using var o = new MemoryStream();
            try
            {
                // First with the zlib framing, then as a raw deflate body after the 2-byte header.
                using (Stream s = raw
                    ? new DeflateStream(new MemoryStream(data, Math.Min(2, data.Length), Math.Max(0, data.Length - 2)), CompressionMode.Decompress)
                    : new ZLibStream(new MemoryStream(data), CompressionMode.Decompress))
                {
                    var buf = new byte[1 << 16]; int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0) o.Write(buf, 0, n);
                    return o.ToArray();
                }
            }
            catch { if (o.Length > 0) return o.ToArray(); continue; }
        }
        throw new PdfParseException("bad flate data");
    }

    /// <summary>Run the stream's filter chain. Image filters are returned un-decoded (pass through).</summary>
    public static byte[] Decode(PdfStream s, PdfFile? file = null)
    {
        var names = new List<string>();
        var parms = new List<PdfDict?>();
        var fo = file?.Resolve(s.Dict["Filter"], 0) ?? s.Dict["Filter"];
        var po = file?.Resolve(s.Dict["DecodeParms"], 0) ?? s.Dict["DecodeParms"];
        // A single filter name takes DecodeParms as one dictionary. For an array of filters, index
        // i of Filter pairs with index i of DecodeParms, and a missing or non-dictionary entry
        // becomes null, meaning default parameters.
        if (fo is PdfName single) { names.Add(single.Value); parms.Add(file?.Resolve(po, 0) as PdfDict ?? po as PdfDict); }
        else if (fo is PdfArray arr)
            for (int i = 0; i < arr.Count; i++)
            {
                names.Add(arr[i].Name ?? "");
                var pi = po is PdfArray pa && i < pa.Count ? pa[i] : null;
                parms.Add(file?.Resolve(pi, 0) as PdfDict ?? pi as PdfDict);
            }

        var d = s.Raw;
        for (int i = 0; i < names.Count; i++)
        {
            switch (names[i])
            {
                case "Crypt": break;   // Identity Crypt filter; payload is already decrypted
                case "FlateDecode": case "Fl": d = Predict(FlateDecode(d), parms[i]); break;
                case "LZWDecode": case "LZW": d = Predict(LzwDecode(d, (int?)parms[i]?.NumOf("EarlyChange") ?? 1), parms[i]); break;
                case "AHx": case "ASCIIHexDecode": d = AsciiHex(d); break;
                case "A85": case "ASCII85Decode": d = Ascii85(d); break;
                case "RL": case "RunLengthDecode": d = RunLength(d); break;
                // Image codecs and unknown filters: return what has been decoded so far.
                default: return d;
            }
        }
        return d;
    }

    public static readonly HashSet<string> ImageCodecs = new() { "DCTDecode", "DCT", "JPXDecode", "JBIG2Decode", "CCITTFaxDecode", "CCF" };
    public static bool CanDecode(PdfStream s)
    {
        var f = s.Dict["Filter"];
        // Names are read without resolving references; the result is true when none is an image
        // codec, including when there is no Filter.
        var names = f is PdfName n ? new[] { n.Value } : f is PdfArray a ? a.Items.Select(i => i.Name ?? "").ToArray() : Array.Empty<string>();
        return names.All(x => !ImageCodecs.Contains(x));
    }

    /// <summary>PNG predictors (PDF 32000 §7.4.4.4). Without these, xref/object streams and
    /// most image streams decode to garbage - so this is as load-bearing as the inflate itself.</summary>
    private static byte[] Predict(byte[] data, PdfDict? p)
    {
        int pred = (int?)p?.NumOf("Predictor") ?? 1;
        if (pred < 10) return data;                       // TIFF/none: left as is
        int colors = (int?)p?.NumOf("Colors") ?? 1;
        int bpc = (int?)p?.NumOf("BitsPerComponent") ?? 8;
        int cols = (int?)p?.NumOf("Columns") ?? 1;
        // Three 8-bit colours across 100 columns give bpp 3 and rowBytes 300, so each encoded row
        // is 301 bytes; one 1-bit colour across 10 columns gives bpp 1 and rowBytes 2.
        int bpp = Math.Max(1, colors * bpc / 8);          // bytes per pixel (min 1 for sub-byte)
        int rowBytes = (colors * bpc * cols + 7) / 8;
        var outp = new List<byte>(data.Length);
        var prev = new byte[rowBytes];
        int pos = 0;
        while (pos < data.Length)
        {
            int f = data[pos++];
            // A truncated last row is zero-padded and still emitted at full width; the first row
            // is predicted from an all-zero previous row.
            var row = new byte[rowBytes];
            int n = Math.Min(rowBytes, data.Length - pos);
            Array.Copy(data, pos, row, 0, n);
            pos += rowBytes;                               // tolerate short final rows
            for (int i = 0; i < rowBytes; i++)
            {
                int left = i < bpp ? 0 : row[i - bpp];
                int up = prev[i];
                int upLeft = i < bpp ? 0 : prev[i - bpp];
                // Type 0 or any unknown value leaves the row as is; 1 adds the left byte, 2 the
                // byte above, 3 their floor average and 4 the Paeth choice, with sums wrapping to
                // a byte.
                row[i] = f switch
                {
                    1 => (byte)(row[i] + left),
                    2 => (byte)(row[i] + up),
                    3 => (byte)(row[i] + ((left + up) >> 1)),
                    4 => (byte)(row[i] + Paeth(left, up, upLeft)),
                    _ => row[i]
                };
            }
            outp.AddRange(row);
            prev = row;
        }
        return outp.ToArray();
    }

    private static int Paeth(int a, int b, int c)
    {
        // Picks whichever of left, up and upper-left is closest to left+up−upLeft, with ties going
        // to left, then up; a=10, b=20, c=5 gives p=25 and distances 15, 5 and 20, so 20 is
        // chosen.
        int p = a + b - c, da = Math.Abs(p - a), db = Math.Abs(p - b), dc = Math.Abs(p - c);
        return da <= db && da <= dc ? a : db <= dc ? b : c;
    }

    private static byte[] AsciiHex(byte[] d)
    {
        // Non-hex bytes such as whitespace are skipped and '>' ends the data; an odd final digit
        // becomes a high nibble, so a lone "A" gives 0xA0.
        var o = new List<byte>(); int hi = -1;
        foreach (var b in d)
        {
            if (b == (byte)'>') break;
            if (!Lexer.IsHex(b)) continue;
            if (hi < 0) hi = Lexer.HexVal(b); else { o.Add((byte)(hi * 16 + Lexer.HexVal(b))); hi = -1; }
        }
        if (hi >= 0) o.Add((byte)(hi * 16));
        return o.ToArray();
    }

    private static byte[] Ascii85(byte[] d)
    {
        var o = new List<byte>(); var grp = new int[5]; int n = 0;
        int i = 0;
        // Each group of five characters, each offset by 33, forms a base-85 number written as four
        // big-endian bytes; 'z' at a group start stands for four zero bytes.
        if (d.Length > 1 && d[0] == (byte)'<' && d[1] == (byte)'~') i = 2;
        for (; i < d.Length; i++)
        {
            byte b = d[i];
            if (b == (byte)'~') break;
            if (Lexer.IsSpace(b)) continue;
            if (b == (byte)'z' && n == 0) { o.AddRange(new byte[4]); continue; }
            grp[n++] = b - 33;
            if (n == 5)
            {
                long v = 0; for (int k = 0; k < 5; k++) v = v * 85 + grp[k];
                o.Add((byte)(v >> 24)); o.Add((byte)(v >> 16)); o.Add((byte)(v >> 8)); o.Add((byte)v);
                n = 0;
            }
        }
        // A partial last group of n characters is padded with digit 84 and yields n−1 bytes, so a
        // single leftover character yields nothing.
        if (n > 1)
        {
            for (int k = n; k < 5; k++) grp[k] = 84;
            long v = 0; for (int k = 0; k < 5; k++) v = v * 85 + grp[k];
            for (int k = 0; k < n - 1; k++) o.Add((byte)(v >> (24 - 8 * k)));
        }
        return o.ToArray();
    }

    private static byte[] RunLength(byte[] d)
    {
        var o = new List<byte>(); int i = 0;
        while (i < d.Length)
        {
            // Length 0–127 copies the next len+1 bytes, 129–255 repeats the next byte 257−len
            // times (253 gives 4 copies) and 128 ends the data.
            int len = d[i++];
            if (len == 128) break;
            if (len < 128) { for (int k = 0; k <= len && i < d.Length; k++) o.Add(d[i++]); }
            else if (i < d.Length) { byte b = d[i++]; for (int k = 0; k < 257 - len; k++) o.Add(b); }
        }
        return o.ToArray();
    }

    private static byte[] LzwDecode(byte[] d, int early)
    {
        var o = new List<byte>();
        var dict = new List<byte[]>();
        // Entries 256 and 257 are empty placeholders for the clear and end codes, so learned
        // strings start at 258.
        void Reset() { dict.Clear(); for (int i = 0; i < 256; i++) dict.Add(new[] { (byte)i }); dict.Add(Array.Empty<byte>()); dict.Add(Array.Empty<byte>()); }
        Reset();
        int width = 9; int bitPos = 0; byte[]? prev = null;
        int total = d.Length * 8;
        while (bitPos + width <= total)
        {
            int code = 0;
            for (int j = 0; j < width; j++) code = (code << 1) | (d[(bitPos + j) >> 3] >> (7 - ((bitPos + j) & 7))) & 1;
            bitPos += width;
            if (code == 256) { Reset(); width = 9; prev = null; continue; }
            if (code == 257) break;
            byte[] entry;
            // A code beyond the dictionary decodes as the previous string plus that string's first
            // byte.
            if (code < dict.Count) entry = dict[code];
            else
            {
                if (prev == null) break;
                entry = new byte[prev.Length + 1]; prev.CopyTo(entry, 0); entry[^1] = prev[0];
            }
            o.AddRange(entry);
            if (prev != null) { var ne = new byte[prev.Length + 1]; prev.CopyTo(ne, 0); ne[^1] = entry[0]; dict.Add(ne); }
            prev = entry;
            // With EarlyChange 1, the width steps to 10 once the dictionary holds 511 entries
            // instead of 512, and likewise at 1023 and 2047; it never exceeds 12.
            int size = dict.Count + early;
            if (size >= 512 && width == 9) width = 10; else if (size >= 1024 && width == 10) width = 11; else if (size >= 2048 && width == 11) width = 12;
        }
        return o.ToArray();
    }
}
