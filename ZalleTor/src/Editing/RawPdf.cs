/*
 * Assembles a whole PDF file in memory: a header, each body wrapped as a numbered object, a
 * cross-reference table of their byte offsets, and a trailer. Object numbers follow the order of
 * the bodies, and the trailer's Root always names object 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalleTor.Pdf;

namespace ZalleTor.Editing;

/// <summary>Assembles a PDF from raw object bodies with a correct xref table. Object
/// numbers follow the order of the bodies, starting at 1; object 1 is the catalog.</summary>
public static class RawPdf
{
    public static byte[] Build(params string[] bodies) =>
        Build(bodies.Select(PdfEncoding.Latin1).ToArray());

    public static byte[] Build(IReadOnlyList<byte[]> bodies)
    {
        using var ms = new MemoryStream();
        void W(string s) => ms.Write(PdfEncoding.Latin1(s));
        W("%PDF-1.4\n%âãÏÓ\n");
        var offs = new List<long>();
        for (var i = 0; i < bodies.Count; i++)
        {
            // Each xref entry must point at the byte where its "N 0 obj" line begins, so the
            // offset is taken before writing it.
            offs.Add(ms.Position);
            W($"{i + 1} 0 obj\n");
            ms.Write(bodies[i]);
            W("\nendobj\n");
        }
        var xref = ms.Position;
        var x = new System.Text.StringBuilder();
        // Entry 0 is the free-list head and Size counts it, so three bodies give Size 4.
        x.Append($"xref\n0 {bodies.Count + 1}\n0000000000 65535 f \n");
        // D10 pads an offset of 15 to 0000000015, so with the trailing space and newline every
        // entry is 20 bytes.
        foreach (var o in offs) x.Append(o.ToString("D10") + " 00000 n \n");
        x.Append($"trailer\n<< /Size {bodies.Count + 1} /Root 1 0 R >>\n" +
                 $"startxref\n{xref}\n%%EOF\n");
        W(x.ToString());
        return ms.ToArray();
    }

    /// <summary>
    /// /Length is the byte count of data, not counting the newlines around it.
    /// </summary>
    public static byte[] Stream(string dict, byte[] data) =>
        PdfEncoding.Latin1($"<< {dict} /Length {data.Length} >>\nstream\n")
            .Concat(data).Concat(PdfEncoding.Latin1("\nendstream")).ToArray();

    public static byte[] Stream(string dict, string data) =>
        Stream(dict, PdfEncoding.Latin1(data));
}
