/*
 * Compares two documents word by word, page by page, and packages the result. Documents pairs page
 * p of each file, takes its positioned words from TextLayout and diffs their texts with Diff. It
 * then attaches each token's box by looking up its index in the matching old or new word list.
 * Diff orders the index sets that Changes finds with a Myers shortest-edit search, after trimming
 * the common prefix and suffix. PageDiff and CompareReport derive counts, changed pages, highlight
 * rectangles and a summary from the tokens, while CompressResult separately holds before and after
 * sizes.
 */
namespace ZalleTor.Convert;

public sealed record DiffToken(string Text, DiffKind Kind, int OldIndex = -1, int NewIndex = -1,
    PageRect? OldRect = null, PageRect? NewRect = null);

public sealed record PageDiff(int Page, IReadOnlyList<DiffToken> Tokens)
{
    /// <summary>
    /// Each count re-scans Tokens on every access; Changed ignores Same tokens.
    /// </summary>
    public int Inserted => Tokens.Count(t => t.Kind == DiffKind.Inserted);
    public int Deleted => Tokens.Count(t => t.Kind == DiffKind.Deleted);
    public bool Changed => Inserted + Deleted > 0;

    /// <summary>
    /// Only tokens that actually carry a box are yielded, so a token without a rectangle is
    /// silently left out of the highlights.
    /// </summary>
    public IEnumerable<PageRect> AddedRects =>
        Tokens.Where(t => t.Kind == DiffKind.Inserted && t.NewRect is not null).Select(t => t.NewRect!.Value);

    public IEnumerable<PageRect> RemovedRects =>
        Tokens.Where(t => t.Kind == DiffKind.Deleted && t.OldRect is not null).Select(t => t.OldRect!.Value);
}

public sealed record CompareReport(IReadOnlyList<PageDiff> Pages, int OldPageCount, int NewPageCount)
{
    public int TotalInserted => Pages.Sum(p => p.Inserted);
    public int TotalDeleted => Pages.Sum(p => p.Deleted);
    public IReadOnlyList<int> ChangedPages => Pages.Where(p => p.Changed).Select(p => p.Page).ToList();

    /// <summary>
    /// The short message needs both zero word changes and equal page counts, so an added page with
    /// no words still gets the long form.
    /// </summary>
    public string Summary =>
        TotalInserted + TotalDeleted == 0 && OldPageCount == NewPageCount
            ? "No text differences found."
            : $"{TotalInserted} words added, {TotalDeleted} words removed across {ChangedPages.Count} page(s). " +
              $"Old: {OldPageCount} pages, new: {NewPageCount} pages.";
}

/// <summary>
/// Document comparison: extract the words per page, diff page by page with a word-level
/// longest-common-subsequence algorithm, and keep each word's coordinates so the changes
/// can be highlighted in both versions.
/// </summary>
public static class Compare
{
    /// <summary>
    /// Caps the edit distance Changes searches; beyond it the whole trimmed middle is reported as
    /// deleted and inserted rather than aligned.
    /// </summary>
    private const int MaxEdits = 3000;

    /// <summary>
    /// A null separator splits on any whitespace, and empty entries are dropped, so runs of spaces
    /// or line breaks yield no blank words.
    /// </summary>
    public static List<string> Words(string s) => s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).ToList();

    public static CompareReport Documents(ZDocument older, ZDocument newer)
    {
        var count = Math.Max(older.PageCount, newer.PageCount);
        var pages = new List<PageDiff>();
        for (var p = 0; p < count; p++)
        {
            // A page missing from one document becomes an empty list, so every word on the other
            // side comes out as inserted or deleted.
            var o = p < older.PageCount ? TextLayout.Words(older, p) : new List<WordBox>();
            var n = p < newer.PageCount ? TextLayout.Words(newer, p) : new List<WordBox>();
            // Token indices point into o and n, which is why the boxes can be fetched directly;
            // Same tokens get both an old and a new box.
            var tokens = Diff(o.Select(x => x.Text).ToList(), n.Select(x => x.Text).ToList())
                .Select(t => t with
                {
                    OldRect = t.OldIndex >= 0 ? Rect(o[t.OldIndex]) : null,
                    NewRect = t.NewIndex >= 0 ? Rect(n[t.NewIndex]) : null,
                })
                .ToList();
            pages.Add(new PageDiff(p, tokens));
        }

        return new CompareReport(pages, older.PageCount, newer.PageCount);
    }

    private static PageRect Rect(WordBox w) => new(w.L, w.B, w.R, w.T);

    /// <summary>
    /// Interleave old and new words: equal words carry both indices, Deleted only the
    /// old index, Inserted only the new one. Built from an LCS edit script (Myers).
    /// </summary>
    public static List<DiffToken> Diff(IReadOnlyList<string> old, IReadOnlyList<string> @new)
    {
        var (deleted, inserted) = Changes(old, @new);
        var tokens = new List<DiffToken>();
        int i = 0, j = 0;
        // Example: "a b c" against "a x c" gives Same a, Deleted b, Inserted x, Same c.
        while (i < old.Count || j < @new.Count)
        {
            // Deletions at a position are emitted before insertions, so a replaced word shows its
            // old form first.
            if (i < old.Count && deleted.Contains(i))
            {
                tokens.Add(new DiffToken(old[i], DiffKind.Deleted, OldIndex: i));
                i++;
            }
            else if (j < @new.Count && inserted.Contains(j))
            {
                tokens.Add(new DiffToken(@new[j], DiffKind.Inserted, NewIndex: j));
                j++;
            }
            else
            {
                if (j < @new.Count) // equal words: carry the new text with both coordinates
                    tokens.Add(new DiffToken(@new[j], DiffKind.Same, OldIndex: i < old.Count ? i : -1, NewIndex: j));
                i++;
                j++;
            }
        }

        return tokens;
    }

    // Myers' O(ND) diff: which old indices are deleted and which new indices are inserted.
    private static (HashSet<int> deleted, HashSet<int> inserted) Changes(IReadOnlyList<string> a, IReadOnlyList<string> b)
    {
        var deleted = new HashSet<int>();
        var inserted = new HashSet<int>();

        // Trimming shared leading and trailing words shrinks the search; suffix is bounded by
        // Count minus prefix so the two runs never overlap.
        int prefix = 0;
        while (prefix < a.Count && prefix < b.Count && a[prefix] == b[prefix]) prefix++;
        int suffix = 0;
        while (suffix < a.Count - prefix && suffix < b.Count - prefix && a[a.Count - 1 - suffix] == b[b.Count - 1 - suffix]) suffix++;

        int aLen = a.Count - prefix - suffix, bLen = b.Count - prefix - suffix;
        if (aLen == 0 && bLen == 0) return (deleted, inserted);
        if (aLen == 0) { for (var k = 0; k < bLen; k++) inserted.Add(prefix + k); return (deleted, inserted); }
        if (bLen == 0) { for (var k = 0; k < aLen; k++) deleted.Add(prefix + k); return (deleted, inserted); }

        // Diagonal k = x - y runs from -max to max, stored at v[offset + k]; reading k+1 at the
        // top edge needs index 2*max+2, hence the array size.
        int max = Math.Min(aLen + bLen, MaxEdits);
        int offset = max + 1;
        var v = new int[2 * max + 3];
        var trace = new List<int[]>();
        int dFound = -1;

        for (var d = 0; d <= max; d++)
        {
            // Copied before round d updates v, so trace[d] holds the furthest x per diagonal after
            // d-1 edits, indexed by k + d.
            trace.Add(v[(offset - d)..(offset + d + 1)].ToArray());
            for (var k = -d; k <= d; k += 2)
            {
                // Takes the better predecessor: a step down from diagonal k+1 (an insertion) or a
                // step right from k-1 (a deletion).
                int x = k == -d || (k != d && v[offset + k - 1] < v[offset + k + 1]) ? v[offset + k + 1] : v[offset + k - 1] + 1;
                int y = x - k;
                while (x < aLen && y < bLen && a[prefix + x] == b[prefix + y]) { x++; y++; }
                v[offset + k] = x;
                if (x >= aLen && y >= bLen) { dFound = d; break; }
            }
            if (dFound >= 0) break;
        }

        // No path within MaxEdits steps.
        if (dFound < 0)
        {
            for (var k = 0; k < aLen; k++) deleted.Add(prefix + k);
            for (var k = 0; k < bLen; k++) inserted.Add(prefix + k);
            return (deleted, inserted);
        }

        // Walks back from the end through the snapshots, recording one inserted or deleted index
        // per edit step.
        int x2 = aLen, y2 = bLen;
        for (var d = dFound; d > 0; d--)
        {
            var snapshot = trace[d];
            int k = x2 - y2;
            int prevK = k == -d || (k != d && snapshot[k + d - 1] < snapshot[k + d + 1]) ? k + 1 : k - 1;
            int prevX = snapshot[prevK + d];
            int prevY = prevX - prevK;

            while (x2 > prevX && y2 > prevY) { x2--; y2--; } // the run of snakes does not change either file

            if (x2 == prevX) inserted.Add(prefix + prevY); // this step moved down: word inserted in the new file
            else deleted.Add(prefix + prevX);              // this step moved right: word deleted from the old file

            x2 = prevX;
            y2 = prevY;
        }

        return (deleted, inserted);
    }
}

public sealed record CompressResult(byte[] Bytes, long Before, long After, bool Changed)
{
    /// <summary>
    /// Example: Before 200 and After 150 give 25; a zero Before gives 0 to avoid dividing by zero.
    /// </summary>
    public int PercentSmaller => Before > 0 ? (int)Math.Round(100.0 * (Before - After) / Before) : 0;
}
