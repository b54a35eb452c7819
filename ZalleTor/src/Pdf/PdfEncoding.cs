using System.Text;

namespace ZalleTor.Pdf;

// Strings in PDFs are bytes. Text strings may be UTF-16BE or UTF-8 with a BOM, otherwise
// PDFDocEncoding. They are decoded to a C# string and re-encoded on the way out.
public static class PdfEncoding
{
    static readonly Encoding latin1 = Encoding.Latin1;

    // PDFDocEncoding 0x80-0xA0 differs from WinAnsi. These are the ones that come up.
    static readonly char[] high =
    {
        '•','†','‡','…','—','–','ƒ','⁄','‹','›','−','‰','„','“','”','‘','’',
        '‚','™','ﬁ','ﬂ','Ł','Œ','Š','Ÿ','Ž','ı','ł','œ','š','ž','�','€',
    };
    // 0x18-0x1F
    static readonly char[] low = { '˘', 'ˇ', 'ˆ', '˙', '˝', '˛', '˚', '˜' };

    public static string Latin1(byte[] b) => latin1.GetString(b);
    public static string Latin1(ReadOnlySpan<byte> b) => latin1.GetString(b);
    public static byte[] Latin1(string s) => latin1.GetBytes(s);

    /// <summary>
    /// A PDF text string may be UTF-16BE with a BOM, or UTF-8 with a BOM, or PDFDocEncoding.
    /// </summary>
    public static string DecodeText(byte[] b)
    {
        // A BOM at the start selects the decoding and is stripped; bytes that follow are decoded
        // with no further check.
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF)
            return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
        // Little-endian BOM is accepted on read, but EncodeText never produces it.
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE)
            return Encoding.Unicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
            return Encoding.UTF8.GetString(b, 3, b.Length - 3);

        var sb = new StringBuilder(b.Length);
        foreach (var x in b)
        {
            // Bytes 0x80–0xA0 index high directly, so that table must keep exactly 33 entries in
            // code order.
            if (x >= 0x80 && x <= 0xA0) sb.Append(high[x - 0x80]);
            else if (x >= 0x18 && x <= 0x1F) sb.Append(low[x - 0x18]);
            else sb.Append((char)x);
        }
        return sb.ToString();
    }

    public static byte[] EncodeText(string s)
    {
        var bytes = new List<byte>(s.Length);
        foreach (var ch in s)
        {
            if (ch < 0x80)
            {
                // Other control characters below 32 fall through and, missing from high, force the
                // UTF-16 path.
                if (ch >= 32 || ch == '\n' || ch == '\r' || ch == '\t') { bytes.Add((byte)ch); continue; }
            }
            if (ch >= 0xA1 && ch <= 0xFF) { bytes.Add((byte)ch); continue; }
            int h = Array.IndexOf(high, ch);
            // The replacement char sits in high as a placeholder and is excluded so it cannot be
            // written as a PDFDocEncoding byte.
            if (h >= 0 && ch != '�') { bytes.Add((byte)(0x80 + h)); continue; }

            // Not representable: fall back to UTF-16BE text string.
            var utf16 = new List<byte> { 0xFE, 0xFF };
            // The whole string is re-encoded, not just the rest, so the output is never a mix;
            // bytes collected so far are discarded.
            utf16.AddRange(Encoding.BigEndianUnicode.GetBytes(s));
            return utf16.ToArray();
        }
        return bytes.ToArray();
    }

    // WinAnsi — the 14 standard fonts live in this encoding. Characters outside it cannot
    // be drawn without embedding a font, so callers need to know which ones.
    static readonly char[] winAnsiHigh =
    {
        '€','\0','‚','ƒ','„','…','†','‡','ˆ','‰','Š','‹','Œ','\0','Ž','\0',
        '\0','‘','’','“','”','•','–','—','˜','™','š','›','œ','\0','ž','Ÿ',
    };

    public static byte? WinAnsi(char ch)
    {
        // DEL (127) is excluded; it has no glyph in WinAnsi.
        if (ch >= 32 && ch < 127) return (byte)ch;
        if (ch >= 0xA0 && ch <= 0xFF) return (byte)ch;
        // Unassigned slots hold '\0', so a '\0' input matches the first one and yields a byte
        // rather than null.
        int i = Array.IndexOf(winAnsiHigh, ch);
        return i < 0 ? null : (byte)(0x80 + i);
    }

    /// <summary>
    /// Line breaks are allowed through because callers split lines before drawing, although WinAnsi
    /// returns null for them.
    /// </summary>
    public static bool FitsWinAnsi(string s) => s.All(c => c is '\n' or '\r' || WinAnsi(c) != null);
}
