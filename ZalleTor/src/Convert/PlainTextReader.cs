using System.Text;

namespace ZalleTor.Convert;

/// <summary>Plain text files (.txt, .md, .csv, .log, ...) of unknown encoding → paragraphs.</summary>
public static class PlainTextReader
{
    // Windows code pages (1252 and the other ANSI ones) need the code-pages provider on .NET.
    static PlainTextReader() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    static readonly UTF8Encoding strictUtf8 = new(false, true);

    /// <summary>
    /// A byte-order mark decides (UTF-8, UTF-16 LE or BE); without one, bytes that are valid
    /// UTF-8 are read as UTF-8 and anything else as Windows-1252.
    /// </summary>
    public static string Decode(byte[] data)
    {
        if (data is [0xEF, 0xBB, 0xBF, ..]) return Encoding.UTF8.GetString(data, 3, data.Length - 3);
        if (data is [0xFF, 0xFE, ..]) return Encoding.Unicode.GetString(data, 2, data.Length - 2);
        if (data is [0xFE, 0xFF, ..]) return Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2);
        try { return strictUtf8.GetString(data); }
        catch (DecoderFallbackException) { return Codepage(1252).GetString(data); }
    }

    /// <summary>
    /// One paragraph per line of the file, so line breaks and blank lines stay where the file
    /// has them (plain text is typeset with no paragraph spacing). Monospace paragraphs are set
    /// in the fixed-pitch font and keep their leading spaces.
    /// </summary>
    public static List<RichParagraph> Read(string text, bool monospace)
    {
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        // A final line break ends the last line rather than starting an empty one.
        int n = lines.Length > 1 && lines[^1].Length == 0 ? lines.Length - 1 : lines.Length;
        var paras = new List<RichParagraph>(n);
        for (int i = 0; i < n; i++)
            paras.Add(new RichParagraph(lines[i]) { Monospace = monospace });
        return paras;
    }

    /// <summary>
    /// The encoding of a Windows code page number (RTF \ansicpg); Windows-1252 when the number
    /// names none.
    /// </summary>
    public static Encoding Codepage(int codepage)
    {
        try { return Encoding.GetEncoding(codepage); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException)
        {
            return Encoding.GetEncoding(1252);
        }
    }
}
