using ZalleTor.Pdfium;
namespace ZalleTor.Convert;
/// Output geometry for one recognised line.
public sealed class TextLine
{
    public double X => Words.Min(w => w.X); public double Y => Words.Min(w => w.Y);
    public double Right => Words.Max(w => w.Right); public double Bottom => Words.Max(w => w.Bottom);
    public double Height => Bottom - Y; public double FontSize => Words.Count > 0 ? Words.Max(w => w.FontSize) : 0;
    /// <summary>
    /// Bold when more than half of the line's characters, not words, come from bold words.
    /// </summary>
    public bool Bold => Words.Count > 0 && Words.Sum(w => w.Bold ? w.Text.Length : 0) * 2 > Words.Sum(w => w.Text.Length);
    public string Text => string.Join(" ", Words.Select(w => w.Text));
    public List<WordBox> Words { get; } = [];
}
public sealed class TextParagraph
{
    public List<TextLine> Lines { get; } = [];
    public int HeadingLevel { get; set; }
    public double FontSize => Lines.Count > 0 ? Lines.Max(l => l.FontSize) : 0;
    public bool Bold => Lines.Count > 0 && Lines.All(l => l.Bold);
    /// Words in reading order with lines rejoined, dropping a trailing hyphen when the next line continues the
    /// same word, so "cli-" + "ent" becomes "client".
    public IEnumerable<WordBox> Words()
    {
        int from = 0;
        for (int i = 0; i < Lines.Count; i++)
        {
            List<WordBox> w = Lines[i].Words;
            int first = from; from = 0;
            for (int j = first; j < w.Count; j++)
            {
                WordBox x = w[j];
                // The next line must keep at least one other word, so joining never leaves it
                // empty, and must start lowercase, so "Jean-" before "Paul" keeps its hyphen.
                if (j == w.Count - 1 && i < Lines.Count - 1 && x.Text.Length > 1 && x.Text.EndsWith('-')
                    && Lines[i + 1].Words.Count > 1 && char.IsLower(Lines[i + 1].Words[0].Text[0]))
                {
                    x = x with { Text = x.Text[..^1] + Lines[i + 1].Words[0].Text };
                    // Skips the first word of the next line, which was already merged into this
                    // one.
                    from = 1;
                }
                yield return x;
            }
        }
    }
    public string Text => string.Join(" ", Words().Select(w => w.Text));
}
/// <summary>
/// Groups PDFium text characters into words, lines and paragraphs.
/// </summary>
public static class TextLayout
{
    public static bool IsBold(TextChar c)
    {
        if (c.FontWeight >= 600) return true;
        string f = c.FontName.ToLowerInvariant();
        return f.Contains("bold") || f.Contains("black") || f.Contains("heavy") || f.Contains("semibold") || f.Contains("demi");
    }
    public static bool IsItalic(TextChar c) { string f = c.FontName.ToLowerInvariant(); return f.Contains("italic") || f.Contains("oblique"); }

    static bool IsSpace(TextChar c) => c.Generated || char.IsWhiteSpace(c.Ch) || c.Ch == 0;

    public static List<WordBox> Words(ZDocument doc, int page) => Words(doc.Text(page), doc.Geometry(page));

    /// <summary>
    /// Words in reading order. A space, or a character that jumps away from the previous one vertically or
    /// horizontally, ends the current word.
    /// </summary>
    public static List<WordBox> Words(TextChar[] chars, PageGeometry g)
    {
        List<WordBox> boxes = [];
        int start = -1; double prevRight = 0, size = 0, lineY = 0;
        // The loop runs one past the end so the final word is emitted by the same break path as a
        // space.
        for (int i = 0; i <= chars.Length; i++)
        {
            bool brk = i == chars.Length || IsSpace(chars[i]);
            if (!brk && start >= 0 && chars[i].HasBox && size > 0)
            {
                var (x, y, w, h) = g.RectToDisplay(chars[i].L, chars[i].B, chars[i].R, chars[i].T);
                // A vertical drift of more than 0.6 of the font size, a horizontal gap of more
                // than 0.6 of it, or a jump back left by more than twice it splits the word even
                // without a space between.
                if (Math.Abs(y + h / 2 - lineY) > size * 0.6 || x - prevRight > size * 0.6 || x < prevRight - size * 2) { Emit(chars, start, i, g, boxes); start = -1; }
            }
            if (brk) { if (start >= 0) Emit(chars, start, i, g, boxes); start = -1; continue; }
            if (start < 0) start = i;
            // Only characters with a box update the reference position, so boxless characters
            // inside a word never reset it.
            if (chars[i].HasBox) { var (x, y, w, h) = g.RectToDisplay(chars[i].L, chars[i].B, chars[i].R, chars[i].T); prevRight = x + w; lineY = y + h / 2; size = Math.Max(h, Size(chars[i])); }
        }
        return boxes;
    }

    /// <summary>
    /// Without a reported font size, the glyph height divided by 1.15 stands in for it, never below
    /// 1.
    /// </summary>
    static double Size(TextChar c) => c.FontSize > 0 ? c.FontSize : Math.Max(1, (c.T - c.B) / 1.15);

    static void Emit(TextChar[] chars, int s, int e, PageGeometry g, List<WordBox> outp)
    {
        // PDFium reports a hyphen that ends a line as U+0002; it is given back as '-'.
        string text = new(chars[s..e].Select(c => c.Ch == '\u0002' ? '-' : c.Ch).ToArray());
        double l = double.MaxValue, b = double.MaxValue, r = double.MinValue, t = double.MinValue;
        int bold = 0, italic = 0, n = 0; double size = 0; string font = "";
        for (int i = s; i < e; i++)
        {
            TextChar c = chars[i];
            if (!c.HasBox) continue;
            n++; l = Math.Min(l, c.L); b = Math.Min(b, c.B); r = Math.Max(r, c.R); t = Math.Max(t, c.T);
            if (IsBold(c)) bold++; if (IsItalic(c)) italic++; size = Math.Max(size, Size(c)); if (font.Length == 0) font = c.FontName;
        }
        // A word whose characters all lack a box, or that is only whitespace, is dropped rather
        // than given an empty rectangle.
        if (n == 0 || string.IsNullOrWhiteSpace(text)) return;
        var (x, y, w, h) = g.RectToDisplay(l, b, r, t);
        // Size is rounded to the nearest half point, so 11.3 becomes 11.5, which lets the
        // body-size histogram group near-equal sizes; bold and italic need a strict majority of
        // boxed characters.
        outp.Add(new WordBox(text, l, b, r, t, x, y, w, h, Math.Round(size * 2) / 2, bold * 2 > n, italic * 2 > n, font, s));
    }

    public static List<TextLine> Lines(ZDocument doc, int page) => Lines(Words(doc, page));

    /// <summary>
    /// Word-to-line grouping: a word joins the current line when it overlaps it vertically, otherwise a recent
    /// line (one of the last three) overlapping the same band with the word to its right takes it, for
    /// two-column layouts.
    /// </summary>
    public static List<TextLine> Lines(List<WordBox> words)
    {
        List<TextLine> lines = [];
        TextLine? cur = null;
        foreach (WordBox w in words)
        {
            if (cur != null && SameLine(cur, w)) { cur.Words.Add(w); continue; }
            // Only lines other than the current one that the word sits to the right of, allowing 1
            // point of overlap, can take it back.
            TextLine? back = lines.Count > 0 && cur != null ? lines.LastOrDefault(l => l != cur && SameLine(l, w) && w.X >= l.Right - 1) : null;
            // Reaching further back than the last three lines would pull words into distant
            // unrelated lines.
            if (back != null && lines.IndexOf(back) >= lines.Count - 3) { back.Words.Add(w); continue; }
            cur = new TextLine(); cur.Words.Add(w); lines.Add(cur);
        }
        // Words added out of order by the two-column rule are put back left to right.
        foreach (TextLine l in lines) l.Words.Sort((a, b) => a.X.CompareTo(b.X));
        return lines;
    }
    static bool SameLine(TextLine line, WordBox w)
    {
        double top = line.Y, bottom = line.Bottom, overlap = Math.Min(bottom, w.Bottom) - Math.Max(top, w.Y), shorter = Math.Min(bottom - top, w.H);
        // Vertical overlap must cover at least half the shorter of the two heights.
        if (shorter <= 0 || overlap < shorter * 0.5) return false;
        // A word more than a font size, at least 2 points, left of the last word starts a new
        // line, as after a wrap.
        var prev = line.Words.Last(); return w.X >= prev.X - Math.Max(2, prev.FontSize);
    }
    /// <summary>The most common font size, weighted by the characters set at it, is the body text.</summary>
    public static double BodySize(ZDocument doc, IEnumerable<int> pages)
    {
        Dictionary<double, int> h = [];
        foreach (int p in pages) foreach (WordBox w in Words(doc, p)) h[w.FontSize] = h.GetValueOrDefault(w.FontSize) + w.Text.Length;
        // A page set with no words gives 12.
        return h.Count == 0 ? 12 : h.OrderByDescending(kv => kv.Value).First().Key;
    }

    public static List<TextParagraph> Paragraphs(ZDocument doc, int page, double bodySize) => Paragraphs(Lines(doc, page), bodySize);

    /// <summary>
    /// Line-to-paragraph grouping. A line continues the current paragraph when the vertical gap to the
    /// previous line is not much more than that line's own height, the font size and boldness match, it does
    /// not start with a list marker, and its left edge has not jumped.
    /// </summary>
    public static List<TextParagraph> Paragraphs(List<TextLine> lines, double bodySize)
    {
        List<TextParagraph> paras = [];
        TextParagraph? cur = null; TextLine? prev = null;
        foreach (TextLine l in lines)
        {
            bool join = cur != null && prev != null;
            if (join)
            {
                double gap = l.Y - prev!.Bottom, line = Math.Max(1, Math.Min(prev.Height, l.Height));
                // A gap of more than 0.9 of the smaller line height breaks the paragraph, as does
                // a line more than two heights above the previous one, as in a column change.
                if (gap > line * 0.9 || gap < -line * 2) join = false;
                else if (Math.Abs(l.FontSize - prev.FontSize) > Math.Max(1, prev.FontSize * 0.15)) join = false;
                else if (l.Bold != prev.Bold) join = false;
                else if (StartsList(l)) join = false;
                else if (Math.Abs(l.X - prev.X) > prev.FontSize * 4 && l.X > prev.X) join = false;
            }
            if (!join) { cur = new TextParagraph(); paras.Add(cur); }
            cur!.Lines.Add(l); prev = l;
        }
        foreach (TextParagraph p in paras)
        {
            double ratio = bodySize > 0 ? p.FontSize / bodySize : 1;
            int n = p.Lines.Sum(l => l.Text.Length);
            // At 1.6 times the body size or more with under 200 characters a paragraph is level 1;
            // at 1.2 times with under 300 it is level 2; longer text stays body text however
            // large.
            p.HeadingLevel = ratio >= 1.6 && n < 200 ? 1 : ratio >= 1.2 && n < 300 ? 2 : 0;
        }
        return paras;
    }
    static bool StartsList(TextLine l)
    {
        if (l.Words.Count == 0) return false;
        string t = l.Words[0].Text;
        if (t is "*" or "-" or "–" or "•" or "■" or "▪" or "●" or "◦") return true;
        // Numbered markers like "1." or "12)" count, at most three digits; a lone "." is excluded
        // by the length check.
        return t.Length <= 4 && (t.EndsWith('.') || t.EndsWith(')')) && t[..^1].All(char.IsDigit) && t.Length > 1;
    }
}
