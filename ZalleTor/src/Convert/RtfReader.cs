using System.Text;

namespace ZalleTor.Convert;

/// <summary>
/// Minimal RTF reader: extracts paragraphs with bold/italic/underline, font
/// size, alignment, page breaks and tables flattened to tab-separated text.
/// Word's rich RTF (the clipboard fragment of a table/list: codepage
/// declaration, explicit font numbers, unicode \u escapes) comes through as
/// readable paragraphs instead of raw control words.
/// </summary>
public static class RtfReader
{
    private sealed class State
    {
        public bool Bold, Italic, Underline;
        public int FontSize = 24;       // half-points; RTF default is 12pt
        public int Font = -1;           // current \fN; -1 = default font
        public int Uc = 1;              // bytes to skip after a \u escape
        public bool Skip;                       // inside an ignorable destination
        public string Dest;                     // known destination being collected
        /// <summary>
        /// The copy is shallow. This is enough because every field is a value type or an immutable
        /// string.
        /// </summary>
        public State Copy() => (State)MemberwiseClone();
    }

    // Destinations (\*\dest and plain \dest groups) that never contain
    // document text — colour tables, pictures, embedded OLE object data…
    private static readonly HashSet<string> SkipDest = new(StringComparer.Ordinal)
    {
        "colortbl", "stylesheet", "info", "pict", "header", "footer",
        "headerl", "headerr", "headerf", "footerl", "footerr", "footerf",
        "footnote", "listtable", "listoverridetable", "rsidtbl", "generator",
        "xmlnstbl", "themedata", "colorschememapping", "latentstyles",
        "datastore", "object", "fldinst", "filetbl", "revtbl", "annotation",
        "atnid", "atnauthor", "bkmkstart", "bkmkend", "nonshppict", "shp",
        "shpinst", "sp", "userprops", "docvar", "mmathPr", "operator",
        "author", "title", "company", "pgdsctbl"
    };

    public static List<RichParagraph> Read(string rtf)
    {
        var paras = new List<RichParagraph>();
        var cur = new RichParagraph();
        var sb = new StringBuilder();
        var st = new State();
        var groups = new Stack<State>();
        var fonts = new Dictionary<int, string>();  // \f index -> font name
        var fontName = new StringBuilder();
        int tblFont = -1;
        var enc = PlainTextReader.Codepage(1252);   // ANSI code page (from \ansicpg)
        var bytes = new List<byte>();               // pending \'hh hex bytes
        int skipBytes = 0;                          // \''-escaped bytes still to skip after \uN
        bool pendingPage = false;
        bool skipDestFlag = false;                  // last control symbol was \*

        // State the pending text/bytes belong to: a run only breaks when bold,
        // italic, underline, size or font *change* — not at every group end.
        var styleAtText = st.Copy();

        void FlushBytes()
        {
            if (bytes.Count == 0) return;
            AddText(enc.GetString(bytes.ToArray()));
            bytes.Clear();
        }

        void AddText(string s)
        {
            if (st.Skip) return;
            if (st.Dest == "fonttbl") { fontName.Append(s); return; }
            // Close the open run when the text style changes mid-way —
            // otherwise the buffered run is emitted later with the *new* style
            // (`{bold}x{plain}`), making fonts and heading weight vanish.
            if (sb.Length > 0 && !SameStyle(styleAtText, st)) FlushRun();
            // The style is captured when a run starts; a later change in style flushes the run
            // through the check above.
            if (sb.Length == 0) styleAtText = st.Copy();
            sb.Append(s);
        }

        // Close the open text run under the style that was current while it
        // was collected, so a `{bold}x{plain}` style switch before the flush
        // still keeps its own style.
        void FlushRun()
        {
            if (sb.Length == 0) return;
            // An unknown or unset font number gives a null font name, which means the default
            // font.
            string font = styleAtText.Font >= 0 && fonts.TryGetValue(styleAtText.Font, out var n) ? n : null;
            cur.Runs.Add(new RichRun(sb.ToString(), styleAtText.Bold,
                styleAtText.Italic, styleAtText.Underline, styleAtText.FontSize / 2.0, font));
            sb.Clear();
        }

        void EndPara()
        {
            FlushBytes();
            FlushRun();
            if (pendingPage) { cur.PageBreakBefore = true; pendingPage = false; }
            paras.Add(cur);
            cur = new RichParagraph();
        }

        int i = 0;
        while (i < rtf.Length)
        {
            char c = rtf[i];
            if (c == '{')
            {
                FlushBytes();
                groups.Push(st.Copy());
                i++;
            }
            else if (c == '}')
            {
                FlushBytes();
                // Commit a collected font name into the font table.
                if (st.Dest == "fonttbl" && tblFont >= 0 && fontName.Length > 0)
                {
                    // Font-table entries end with ';'. The name is only committed at the closing
                    // brace of the entry group, so text split across several pieces still makes
                    // one name.
                    fonts[tblFont] = fontName.ToString().TrimEnd(';').Trim();
                    fontName.Clear();
                    tblFont = -1;
                }
                // A group close only ends the run when the restored outer style differs from the
                // text's style, so `{\b x}{\b y}` stays one run.
                if (sb.Length > 0 && groups.Count > 0 && !SameStyle(styleAtText, groups.Peek()))
                    FlushRun();
                // An unbalanced '}' resets the state to the defaults instead of throwing an error.
                st = groups.Count > 0 ? groups.Pop() : new State();
                i++;
            }
            else if (c == '\\' && i + 1 < rtf.Length)
            {
                char n = rtf[i + 1];
                if (n == '\'' && i + 3 < rtf.Length)
                {
                    // A \uN char's replacement is its fallback \'hh bytes —
                    // skip them, don't render them.
                    if (skipBytes > 0) { skipBytes--; i += 4; continue; }
                    // Each \'hh escape is four characters (backslash, quote, two hex digits), so
                    // the scanner advances by four even when the hex fails to parse; the byte is
                    // dropped then rather than kept as text.
                    if (byte.TryParse(rtf.AsSpan(i + 2, 2), System.Globalization.NumberStyles.HexNumber,
                        null, out var hb) && !st.Skip)
                        bytes.Add(hb);
                    i += 4;
                    continue;
                }
                if (!char.IsAsciiLetter(n))   // control symbols: \\ \{ \} \~ \_ \*
                {
                    FlushBytes();
                    i += 2;
                    switch (n)
                    {
                        case '\\': case '{': case '}': AddText(n.ToString()); break;
                        case '~': AddText("\u00A0"); break;   // nonbreaking space
                        case '_': AddText("\u2011"); break;   // nonbreaking hyphen
                        case '*': skipDestFlag = true; break;
                        // A backslash followed by a line break acts as \par in RTF. A raw line
                        // break on its own is ignored.
                        case '\n' or '\r': if (!st.Skip) EndPara(); break;
                    }
                    continue;
                }

                int start = i + 1, j = start;
                while (j < rtf.Length && char.IsAsciiLetter(rtf[j])) j++;
                string word = rtf[start..j];
                int? param = null;
                int numEnd = j;
                if (j < rtf.Length && (rtf[j] == '-' || char.IsAsciiDigit(rtf[j])))
                {
                    j++;
                    while (j < rtf.Length && char.IsAsciiDigit(rtf[j])) j++;
                    if (int.TryParse(rtf.AsSpan(numEnd, j - numEnd), out var pv)) param = pv;
                }
                if (j < rtf.Length && rtf[j] == ' ') j++;       // one delimiter space
                i = j;

                if (word != "u") FlushBytes();
                if (skipDestFlag)
                {
                    skipDestFlag = false;
                    // \* makes a group ignorable unless it's a known text dest
                    if (word is not "pntext" and not "fldrslt") { st.Skip = true; continue; }
                }

                switch (word)
                {
                    case "ansicpg":
                        if (param != null) enc = PlainTextReader.Codepage(param.Value);
                        break;
                    case "fonttbl":
                        st.Dest = "fonttbl";   // group may open without a '*'
                        break;
                    case "f":
                        if (st.Dest == "fonttbl") { tblFont = param ?? -1; fontName.Clear(); }
                        else st.Font = param ?? -1;
                        break;
                    // A bare \b turns bold on because its parameter is null, and null != 0; \b0
                    // turns it off.
                    case "b": st.Bold = param != 0; break;
                    case "i": st.Italic = param != 0; break;
                    case "ul": st.Underline = param != 0; break;
                    case "ulnone": st.Underline = false; break;
                    case "fs": st.FontSize = param ?? 24; break;
                    // \plain keeps the current font number, since only the font's weight and size
                    // are reset here.
                    case "plain": st.Bold = st.Italic = st.Underline = false; st.FontSize = 24; break;
                    case "par":
                    case "sect":
                        // Paragraph marks inside a destination such as the font table must not
                        // create paragraphs.
                        if (!st.Skip && st.Dest == null) EndPara();
                        break;
                    case "line":
                        AddText("\n");
                        break;
                    case "tab":
                    case "cell":
                        AddText("\t");
                        break;
                    case "row":
                        if (!st.Skip && st.Dest == null) EndPara();
                        break;
                    case "page":
                        FlushBytes();
                        // A page break only ends the current paragraph when it already has
                        // content. The break is then put on the next paragraph, so two page breaks
                        // in a row mark a single paragraph.
                        if (!cur.IsEmpty || sb.Length > 0) EndPara();
                        pendingPage = true;
                        break;
                    case "qc": cur.Align = RichAlign.Center; break;
                    case "qr": cur.Align = RichAlign.Right; break;
                    case "ql":
                    case "qj": cur.Align = RichAlign.Left; break;
                    // \pard sets only the alignment back to Left; it does not reset bold, size or
                    // any other character formatting.
                    case "pard": cur.Align = RichAlign.Left; break;
                    case "u" when param != null:
                    {
                        FlushBytes();
                        int v = param.Value; if (v < 0) v += 65536;
                        AddText(((char)v).ToString());
                        skipBytes = st.Uc;
                        break;
                    }
                    case "uc": st.Uc = param ?? 1; break;
                    case "bin":                          // raw binary payload follows
                        // \binN is followed by N raw bytes. Jumping past them keeps binary data
                        // from being read as text or braces, and a negative N is treated as 0.
                        i += Math.Max(0, param ?? 0);
                        break;
                    case "emdash": AddText("—"); break;
                    case "endash": AddText("–"); break;
                    case "bullet": AddText("•"); break;
                    case "lquote": AddText("‘"); break;
                    case "rquote": AddText("’"); break;
                    case "ldblquote": AddText("“"); break;
                    case "rdblquote": AddText("”"); break;
                    default:
                        if (SkipDest.Contains(word)) st.Skip = true;
                        break;
                }
            }
            else if (c == '\r' || c == '\n')   // raw newlines in RTF source are ignored
            {
                i++;
            }
            else
            {
                if (skipBytes > 0) { skipBytes--; i++; continue; }   // \uN fallback char
                if (!st.Skip)
                {
                    // Characters above 0x7F are handled as single code-page bytes, so they are
                    // decoded with the \ansicpg encoding together with any neighbouring \'hh
                    // bytes. Values above 255 are clamped to 255.
                    if (c > 0x7F) bytes.Add((byte)Math.Min(255, (int)c));  // decoded with \ansicpg
                    else { FlushBytes(); AddText(c.ToString()); }
                }
                i++;
            }
        }
        FlushBytes();
        FlushRun();
        // Text after the last \par becomes a final paragraph even without a closing paragraph
        // mark.
        if (!cur.IsEmpty) paras.Add(cur);
        // Drop trailing empty paragraphs
        while (paras.Count > 0 && paras[^1].IsEmpty && !paras[^1].PageBreakBefore) paras.RemoveAt(paras.Count - 1);
        return paras;
    }

    private static bool SameStyle(State a, State b) => a.Bold == b.Bold && a.Italic == b.Italic
        && a.Underline == b.Underline && a.FontSize == b.FontSize
        && a.Font == b.Font;
}
