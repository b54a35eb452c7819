/*
 * Reads PDF syntax from a byte array and turns it into tokens and PdfObj values. Lexer holds the
 * buffer and a cursor Pos that every method reads and advances. Next produces raw tokens with
 * their byte spans, and the higher-level readers call it in a loop, rewinding Pos when a
 * look-ahead for an indirect reference fails. String tokens carry empty Text, so their bytes are
 * recovered from the span by DecodeString. Because Lexer is a mutable struct, each copy keeps its
 * own Pos.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace ZalleTor.Pdf;

public enum TokKind { Number, Name, String, Array, Dict, Delim, Keyword, Op }

public readonly struct Token
{
    /// <summary>
    /// Start and End are offsets into the lexer buffer, with End exclusive. Text is empty for
    /// String, Array and Dict tokens.
    /// </summary>
    public readonly TokKind Kind; public readonly string Text; public readonly int Start, End;
    public Token(TokKind k, string t, int s, int e) { Kind = k; Text = t; Start = s; End = e; }
    /// <summary>
    /// Parses Text again on each access and is null for any kind other than Number.
    /// </summary>
    public double? Number => Kind == TokKind.Number && double.TryParse(Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
    public int Length => End - Start;
    public override string ToString() => $"{Kind}:{Text}";
}

public class PdfParseException : Exception { public PdfParseException(string m) : base(m) { } }

/// <summary>
/// PDF tokenizer producing <see cref="Token"/> values that carry the byte span of each token.
/// </summary>
public struct Lexer
{
    public readonly byte[] B;
    /// <summary>
    /// Index of the next unread byte, shared by all methods. Every reader leaves it just past what
    /// it consumed.
    /// </summary>
    public int Pos;
    public Lexer(byte[] b, int at = 0) { B = b; Pos = at; }

    public static bool IsSpace(byte c) => c is 0 or 9 or 10 or 12 or 13 or 32;
    public static bool IsDelim(byte c) => c == 40 || c == 41 || c == 60 || c == 62 || c == 91 || c == 93 || c == 123 || c == 125 || c == 47 || c == 37;

    public void SkipSpace()
    {
        while (Pos < B.Length)
        {
            // A comment runs to the end of the line and counts as whitespace. The line-end byte
            // itself is skipped on the next loop pass.
            if (IsSpace(B[Pos])) Pos++;
            else if (B[Pos] == '%') { while (Pos < B.Length && B[Pos] != 10 && B[Pos] != 13) Pos++; }
            else break;
        }
    }

    public Token? Next()
    {
        SkipSpace();
        if (Pos >= B.Length) return null;
        int start = Pos;
        byte c = B[Pos];

        if (c == '(')
        {
            // Depth counts nested parentheses, so balanced inner pairs stay inside the string. For
            // example, "(a(b)c)" goes through depth 1, 2, 1, 0 and ends after the last ')'.
            int depth = 0;
            while (Pos < B.Length)
            {
                byte k = B[Pos];
                // A backslash skips the next byte, so an escaped parenthesis never changes depth.
                // A backslash as the final byte can push Pos one past the end, which the clamp
                // below corrects.
                if (k == '\\') { Pos += 2; continue; }
                if (k == '(') depth++;
                if (k == ')') { depth--; if (depth == 0) { Pos++; break; } }
                Pos++;
            }
            if (Pos > B.Length) Pos = B.Length;
            return new Token(TokKind.String, "", start, Pos);
        }
        if (c == '<')
        {
            // A single '<' starts a hex string that runs through the next '>'. If there is no '>',
            // it ends at the buffer end.
            if (Pos + 1 < B.Length && B[Pos + 1] == '<') { Pos += 2; return new Token(TokKind.Delim, "<<", start, Pos); }
            while (Pos < B.Length && B[Pos] != '>') Pos++;
            Pos = Math.Min(Pos + 1, B.Length);
            return new Token(TokKind.String, "", start, Pos);
        }
        if (c == '>')
        {
            if (Pos + 1 < B.Length && B[Pos + 1] == '>') { Pos += 2; return new Token(TokKind.Delim, ">>", start, Pos); }
            Pos++; return new Token(TokKind.Delim, ">", start, Pos);
        }
        if (c is (byte)'[' or (byte)']' or (byte)'{' or (byte)'}')
        { Pos++; return new Token(TokKind.Delim, ((char)c).ToString(), start, Pos); }
        if (c == '/')
        {
            Pos++;
            while (Pos < B.Length && !IsSpace(B[Pos]) && !IsDelim(B[Pos])) Pos++;
            // The name's text leaves out the leading slash and has its #xx escapes decoded.
            return new Token(TokKind.Name, DecodeName(start + 1, Pos), start, Pos);
        }
        while (Pos < B.Length && !IsSpace(B[Pos]) && !IsDelim(B[Pos])) Pos++;
        // Forces progress on a lone ')' or other delimiter that no branch above handles. Such a
        // byte becomes a one-byte Keyword, so Next cannot loop forever.
        if (Pos == start) Pos++;
        var txt = PdfEncoding.Latin1(B.AsSpan(start, Pos - start));
        // The token needs only digits, signs and dots and must also parse as a double. So "-.5" is
        // a Number, while "1e5" and "+-" become Keywords.
        bool num = txt.Length > 0 && txt.All(ch => (ch >= '0' && ch <= '9') || ch == '+' || ch == '-' || ch == '.');
        return new Token(num && double.TryParse(txt, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? TokKind.Number : TokKind.Keyword, txt, start, Pos);
    }

    private string DecodeName(int s, int e)
    {
        var bytes = new List<byte>(e - s);
        for (int i = s; i < e; i++)
        {
            // "#" followed by two hex digits becomes one byte; for example "A#20B" gives "A B".
            // Any other '#' is kept as it is.
            if (B[i] == '#' && i + 2 < e && IsHex(B[i + 1]) && IsHex(B[i + 2]))
            {
                bytes.Add((byte)(HexVal(B[i + 1]) * 16 + HexVal(B[i + 2]))); i += 2;
            }
            else bytes.Add(B[i]);
        }
        var arr = bytes.ToArray();
        // The strict UTF-8 decoder throws on invalid sequences, and the fallback then reads the
        // bytes as Latin-1.
        try { return new UTF8Encoding(false, true).GetString(arr); } catch { return PdfEncoding.Latin1(arr); }
    }
    public static bool IsHex(byte c) => c is >= (byte)'0' and <= (byte)'9' || c is >= (byte)'a' and <= (byte)'f' || c is >= (byte)'A' and <= (byte)'F';
    /// <summary>
    /// Assumes IsHex already holds. OR-ing with 32 lowercases a letter, so 'B' gives 11.
    /// </summary>
    public static int HexVal(byte c) => c <= '9' ? c - '0' : (c | 32) - 'a' + 10;

    /// <summary>Reads the next object; structure (array/dict) is parsed to its matching close.</summary>
    public Token? NextOperandOrOperator()
    {
        var t = Next(); if (t == null) return null;
        // Array and Dict tokens span from the opening delimiter to just after its matching close,
        // and Pos is left there.
        if (t.Value.Kind == TokKind.Delim && t.Value.Text == "[") return new Token(TokKind.Array, "", t.Value.Start, Closing("[", "]"));
        if (t.Value.Kind == TokKind.Delim && t.Value.Text == "<<") return new Token(TokKind.Dict, "", t.Value.Start, Closing("<<", ">>"));
        // Any keyword other than true, false or null is reported as an operator.
        if (t.Value.Kind == TokKind.Keyword && t.Value.Text is not "true" and not "false" and not "null")
            return new Token(TokKind.Op, t.Value.Text, t.Value.Start, t.Value.End);
        return t;
    }

    /// <summary>
    /// Only this open/close pair is counted. Strings are consumed whole by Next, so delimiters
    /// inside them are ignored. At end of input it returns the buffer length.
    /// </summary>
    private int Closing(string open, string close)
    {
        int depth = 1;
        while (depth > 0)
        {
            var t = Next(); if (t == null) break;
            if (t.Value.Kind == TokKind.Delim && t.Value.Text == open) depth++;
            if (t.Value.Kind == TokKind.Delim && t.Value.Text == close) depth--;
        }
        return Pos;
    }

    /// <summary>Inline image: <c>BI keys… ID\n<data>EI</c> — skip past EI safely (handles binary).</summary>
    public void SkipInlineImage()
    {
        Token? t;
        while (true)
        {
            t = Next(); if (t == null) return;
            if (t.Value.Kind == TokKind.Keyword && t.Value.Text == "ID") break;
        }
        // Assumes exactly one whitespace byte separates ID from the image data.
        Pos++; // one whitespace after ID
        while (Pos + 2 < B.Length)
        {
            // EI must have whitespace before it and whitespace or a delimiter after it. This
            // lowers the chance of matching the two bytes inside binary image data.
            if (B[Pos] == 'E' && B[Pos + 1] == 'I' && IsSpace(B[Pos - 1]) && (Pos + 2 >= B.Length || IsSpace(B[Pos + 2]) || IsDelim(B[Pos + 2]))) { Pos += 2; return; }
            Pos++;
        }
        Pos = B.Length;
    }

    /// <summary>Skips one complete object value (returns its span).</summary>
    public (int Start, int End) SkipValue()
    {
        var t = Next() ?? throw new PdfParseException("eof");
        int from = t.Start;
        if (t.Kind == TokKind.Delim && t.Text == "<<") return (from, Closing("<<", ">>"));
        if (t.Kind == TokKind.Delim && t.Text == "[") return (from, Closing("[", "]"));
        if (t.Kind == TokKind.Number)
        {
            // Looks ahead for "n g R". If the pattern is not found, Pos is rewound so only the
            // first number is skipped.
            int save = Pos; var t2 = Next(); if (t2 != null && t2.Value.Kind == TokKind.Number)
            { var t3 = Next(); if (t3?.Text == "R" && t3.Value.Kind == TokKind.Keyword) return (from, t3.Value.End); }
            Pos = save;
        }
        return (t.Start, t.End);
    }

    public PdfObj ParseObject()
    {
        if (!RuntimeHelpers.TryEnsureSufficientExecutionStack()) throw new PdfParseException("nesting too deep");
        var t = Next() ?? throw new PdfParseException("eof");
        switch (t.Kind)
        {
            case TokKind.Number:
                int save = Pos; var t2 = Next();
                // The object number must have no dot, and both numbers are truncated to int. For
                // example, "12 0 R" gives PdfRef(12, 0), while "12 0 obj" rewinds and gives PdfNum
                // 12.
                if (t2 != null && t2.Value.Kind == TokKind.Number && !t.Text.Contains('.'))
                { var t3 = Next(); if (t3 != null && t3.Value.Kind == TokKind.Keyword && t3.Value.Text == "R") return new PdfRef((int)t.Number!.Value, (int)t2.Value.Number!.Value); }
                Pos = save; return new PdfNum(t.Number!.Value);
            case TokKind.Name: return new PdfName(t.Text);
            // A leading '<' marks the string as hex.
            case TokKind.String: return new PdfString(DecodeString(B, t.Start, t.End), B[t.Start] == '<');
            case TokKind.Delim when t.Text == "<<":
                // Rewinds to the "<<" because ParseDict reads that token itself.
                Pos = t.Start; return ParseDict();
            case TokKind.Delim when t.Text == "[":
                var arr = new List<PdfObj>();
                // The ']' is checked on the raw byte, not with Next, so that it is not consumed as
                // a token before ParseObject sees the next element.
                while (true) { SkipSpace(); if (Pos >= B.Length) throw new PdfParseException("unterminated array"); if (B[Pos] == ']') { Pos++; break; } arr.Add(ParseObject()); }
                return new PdfArray(arr);
            case TokKind.Delim:
                throw new PdfParseException("unexpected " + t.Text);
            default:
                // Covers keywords and operators; anything except true or false becomes the null
                // object.
                return t.Text switch { "true" => new PdfBool(true), "false" => new PdfBool(false), _ => PdfNull.Instance };
        }
    }

    public PdfDict ParseDict()
    {
        var d0 = Next(); if (d0?.Text != "<<") throw new PdfParseException("expected <<");
        var dict = new PdfDict();
        while (true)
        {
            var k = Next(); if (k == null) throw new PdfParseException("unterminated dict");
            if (k.Value.Text == ">>" && k.Value.Kind == TokKind.Delim) return dict;
            // Stray keywords between entries are skipped. Strings, numbers or other delimiters in
            // key position throw.
            if (k.Value.Kind != TokKind.Name) { if (k.Value.Kind == TokKind.Keyword) continue; throw new PdfParseException("dict key " + k.Value.Text); }
            SkipSpace();
            // tolerate null-valued/missing entries
            if (Pos < B.Length && B[Pos] == '>' && Pos + 1 < B.Length && B[Pos + 1] == '>') { dict[k.Value.Text] = PdfNull.Instance; continue; }
            dict[k.Value.Text] = ParseObject();
        }
    }

    /// <summary>Decodes a PDF string token (literal with escapes, or hex) to raw bytes.</summary>
    public static byte[] DecodeString(byte[] t, int s, int e)
    {
        // An empty span decodes to no bytes.
        if (s >= e) return Array.Empty<byte>();
        var o = new List<byte>();
        if (t[s] == '<')
        {
            int nib = -1;
            // Non-hex bytes such as whitespace are ignored, and scanning stops at the first '>'.
            for (int i = s + 1; i < e && t[i] != '>'; i++)
                if (IsHex(t[i]))
                {
                    if (nib < 0) nib = HexVal(t[i]);
                    else { o.Add((byte)(nib * 16 + HexVal(t[i]))); nib = -1; }
                }
            // An odd digit count is padded with a zero nibble, so "<ABC>" gives AB C0.
            if (nib >= 0) o.Add((byte)(nib * 16));
            return o.ToArray();
        }
        int stop = e - 1; // ')'
        int i2 = s + 1;
        // Walks the bytes between the parentheses and resolves escapes into raw bytes.
        while (i2 < stop)
        {
            byte c = t[i2];
            if (c == '\\')
            {
                i2++;
                if (i2 >= stop) break;
                byte d = t[i2];
                switch (d)
                {
                    case (byte)'n': o.Add(10); i2++; continue;
                    case (byte)'r': o.Add(13); i2++; continue;
                    case (byte)'t': o.Add(9); i2++; continue;
                    case (byte)'b': o.Add(8); i2++; continue;
                    case (byte)'f': o.Add(12); i2++; continue;
                    // A backslash before a line end is a line continuation and adds no byte. For
                    // CR, a following LF is swallowed as well.
                    case (byte)'\n': i2++; continue;
                    case (byte)'\r': i2++; if (i2 < stop && t[i2] == '\n') i2++; continue;
                }
                if (d is >= (byte)'0' and <= (byte)'7')
                {
                    int v = 0;
                    // Reads up to three octal digits. Masking with 0xFF keeps overflow in one
                    // byte, so \777 (511) becomes 255.
                    for (int g = 0; g < 3 && i2 < stop && t[i2] is >= (byte)'0' and <= (byte)'7'; g++, i2++) v = v * 8 + (t[i2] - '0');
                    o.Add((byte)(v & 0xFF));
                }
                else { o.Add(d); i2++; }
                continue;
            }
            o.Add(c); i2++;
        }
        return o.ToArray();
    }
}
