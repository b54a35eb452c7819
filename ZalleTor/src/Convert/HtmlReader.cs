/*
 * Turns an HTML string into a list of RichParagraph values by scanning it once with a single
 * tokenizing regex. Tags adjust nesting counters for bold, italic, underline, preformatted and
 * hidden content. Block tags flush the current paragraph through split, text tokens are appended
 * as styled runs through text, and the title is kept apart for an empty document. The local
 * functions share and mutate the same state, so each token sees the counters and list stack left
 * by earlier tokens.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace ZalleTor.Convert;

/// <summary>Turn an HTML document into rich paragraphs (headings, bold spans), dependency-free: scripts/styles are skipped,
/// block tags become paragraph breaks, and list items get their markers.</summary>
public static class HtmlReader
{
    /// <summary>
    /// Tags that end the current paragraph; "title" is listed but is handled before this set is
    /// checked.
    /// </summary>
    static readonly HashSet<string> Blocks = new(StringComparer.OrdinalIgnoreCase)
    {
        "p", "div", "section", "article", "header", "footer", "main", "nav", "aside", "blockquote", "address",
        "figure", "figcaption", "h1", "h2", "h3", "h4", "h5", "h6", "li", "ul", "ol", "dl", "dt", "dd", "table",
        "tr", "pre", "hr", "form", "fieldset", "body", "html", "title",
    };
    /// <summary>
    /// Content inside these tags is dropped, tracked by the hidden nesting counter rather than a
    /// flag so nested hidden tags balance.
    /// </summary>
    static readonly HashSet<string> Hidden = new(StringComparer.OrdinalIgnoreCase)
    { "script", "style", "head", "noscript", "template", "svg", "iframe", "object", "canvas", "select", "button" };

    public static List<RichParagraph> Read(string html)
    {
        var paras = new List<RichParagraph>();
        var cur = new RichParagraph();
        int bold = 0, italic = 0, underline = 0, pre = 0, hidden = 0;
        var lists = new Stack<(bool ordered, int n)>();
        string? title = null;
        bool inTitle = false, needCell = false;

        void split()
        {
            // Preformatted paragraphs keep their edge whitespace; elsewhere the edges are trimmed
            // and runs left empty are removed.
            if (!cur.Monospace && cur.Runs.Count > 0) // trim the paragraph's leading/trailing spaces
            {
                cur.Runs[0] = cur.Runs[0] with { Text = cur.Runs[0].Text.TrimStart() };
                cur.Runs[^1] = cur.Runs[^1] with { Text = cur.Runs[^1].Text.TrimEnd() };
                cur.Runs.RemoveAll(r => r.Text.Length == 0);
            }
            if (!cur.IsEmpty) paras.Add(cur);
            // The next paragraph inherits the current pre and list state, so text after a nested
            // list closes still has the outer list's indent.
            cur = new RichParagraph { Monospace = pre > 0, Indent = Math.Max(0, lists.Count - 1) };
            needCell = false;
        }
        void text(string t)
        {
            if (inTitle) { title += t; return; }
            if (hidden > 0) return;
            if (pre == 0)
            {
                // Whitespace runs collapse to one space; a lone space is dropped at paragraph
                // start or after a run ending in a space, and leading space is trimmed in that
                // case.
                t = Regex.Replace(t, @"\s+", " ");
                if (t == " " && (cur.Runs.Count == 0 || cur.Runs[^1].Text.EndsWith(' '))) return;
                if (cur.Runs.Count > 0 && cur.Runs[^1].Text.EndsWith(' ')) t = t.TrimStart();
            }
            if (t.Length == 0) return;
            // A pending table cell boundary becomes a tab before the first text of the new cell.
            if (needCell) { cur.Runs.Add(new RichRun("\t")); needCell = false; }
            cur.Runs.Add(new RichRun(t, Bold: bold > 0 || cur.HeadingLevel > 0, Italic: italic > 0, Underline: underline > 0));
        }

        // Alternatives, in order: comments, CDATA, doctype-like declarations, processing
        // instructions, tags with quoted attributes, plain text, and a lone '<' so malformed
        // markup still advances.
        foreach (Match m in Regex.Matches(html, @"<!--.*?-->|<!\[CDATA\[.*?\]\]>|<![^>]*>|<\?[^>]*>|<(/?)([a-zA-Z][a-zA-Z0-9:-]*)((?:[^>""']|""[^""]*""|'[^']*')*)>|[^<]+|<", RegexOptions.Singleline))
        {
            var tok = m.Value;
            if (!m.Groups[2].Success)
            {
                // Comments, CDATA and declarations are skipped; plain text and a stray '<' are
                // decoded and kept.
                if (!tok.StartsWith("<!--") && !tok.StartsWith("<!") && !tok.StartsWith("<?"))
                    text(WebUtility.HtmlDecode(tok));
                continue;
            }
            bool closing = m.Groups[1].Value == "/";
            var name = m.Groups[2].Value.ToLowerInvariant();
            bool selfClosed = m.Groups[3].Value.TrimEnd().EndsWith('/');
            // Self-closing hidden tags such as an empty svg do not open a hidden region.
            if (Hidden.Contains(name)) { if (!selfClosed) hidden = Math.Max(0, hidden + (closing ? -1 : 1)); continue; }
            if (name == "title") { inTitle = !closing; continue; }
            if (hidden > 0) continue;
            switch (name)
            {
                case "strong" or "b": bold = Math.Max(0, bold + (closing ? -1 : 1)); continue;
                case "em" or "i" or "cite" or "var": italic = Math.Max(0, italic + (closing ? -1 : 1)); continue;
                case "u" or "ins": underline = Math.Max(0, underline + (closing ? -1 : 1)); continue;
                case "br": cur.Runs.Add(new RichRun("\n")); continue;
                // needCell is only set when the paragraph already has runs, so the first cell of a
                // row gets no leading tab; th also makes its text bold.
                case "td" or "th": if (!closing) { if (cur.Runs.Count > 0) needCell = true; if (name == "th") bold++; } else if (name == "th") bold = Math.Max(0, bold - 1); continue;
                case "img":
                    var alt = Regex.Match(m.Groups[3].Value, @"alt\s*=\s*(""([^""]*)""|'([^']*)')");
                    if (alt.Success) text("[" + WebUtility.HtmlDecode(alt.Groups[2].Success ? alt.Groups[2].Value : alt.Groups[3].Value) + "]");
                    continue;
            }
            if (!Blocks.Contains(name)) continue;
            split();
            if (name is "ul" or "ol")
            {
                if (closing) { if (lists.Count > 0) lists.Pop(); }
                else lists.Push((name == "ol", 0));
                cur.Indent = Math.Max(0, lists.Count - 1);
            }
            else if (name == "pre")
            {
                pre = Math.Max(0, pre + (closing ? -1 : 1));
                cur.Monospace = pre > 0;
            }
            else if (!closing)
            {
                // h1 to h4 keep their level; h5 and h6 are clamped to 4.
                if (name.Length == 2 && name[0] == 'h' && char.IsAsciiDigit(name[1])) cur.HeadingLevel = Math.Min(4, name[1] - '0');
                if (name == "li")
                {
                    // Ordered lists count their items on the stack: the first li gets "1.", the
                    // next "2.". Unordered markers alternate by depth: one level gives "•", two
                    // give "◦".
                    if (lists.Count > 0 && lists.Peek().ordered) { var (o, n) = lists.Pop(); lists.Push((o, n + 1)); cur.ListMarker = $"{n + 1}."; }
                    else cur.ListMarker = lists.Count % 2 == 0 ? "◦" : "•";
                    cur.Indent = Math.Max(0, lists.Count - 1);
                }
                // A horizontal rule becomes an empty paragraph of its own.
                if (name == "hr") paras.Add(new RichParagraph(""));
            }
        }
        split();
        // A page with no body text but a title, such as "<title>X</title>", yields one heading
        // paragraph.
        if (paras.Count == 0 && !string.IsNullOrWhiteSpace(title)) paras.Add(new RichParagraph(title.Trim()) { HeadingLevel = 1 });
        return paras;
    }
}
