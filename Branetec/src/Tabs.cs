using ZalleTor;
using static ZalleTor.AIClient;
using ZalleTor.Annotations;
using ZalleTor.Pdfium;

namespace Branetec;

/// <summary>Display names, glyphs and predicates for the editing tools.</summary>
public static class ToolInfo
{
    public static string Title(this Tool t) => t switch
    {
        Tool.Select => "Select", Tool.Hand => "Hand", Tool.Highlight => "Highlight",
        Tool.Underline => "Underline", Tool.Strikeout => "Strikethrough", Tool.Squiggly => "Squiggly",
        Tool.Note => "Sticky note", Tool.Text => "Add text", Tool.Draw => "Draw",
        Tool.Rectangle => "Rectangle", Tool.Oval => "Oval", Tool.Line => "Line", Tool.Arrow => "Arrow",
        Tool.Place => "Place", Tool.EditText => "Edit text", Tool.Link => "Link",
        Tool.RedactArea => "Mark for redaction", Tool.Crop => "Crop", Tool.Eraser => "Eraser",
        Tool.FormField => "Add form field", _ => t.ToString(),
    };

    /// <summary>The icon glyph for each tool.</summary>
    public static string Glyph(this Tool t) => t switch
    {
        Tool.Select => Ic.Select,
        Tool.Hand => Ic.Hand,
        Tool.Highlight => Ic.Highlight,
        Tool.Underline => Ic.Underline,
        Tool.Strikeout => Ic.Strike,
        Tool.Squiggly => Ic.Squiggly,
        Tool.Note => Ic.Note,
        Tool.Text => Ic.Text,
        Tool.Draw => Ic.Draw,
        Tool.Rectangle => Ic.Rect,
        Tool.Oval => Ic.Oval,
        Tool.Line => Ic.Line,
        Tool.Arrow => Ic.Arrow,
        Tool.Place => Ic.Stamp,
        Tool.EditText => Ic.Edit,
        Tool.Link => Ic.Link,
        Tool.RedactArea => Ic.EyeOff,
        Tool.Crop => Ic.Crop,
        Tool.Eraser => Ic.Eraser,
        Tool.FormField => Ic.Form,
        _ => Ic.Select,
    };

    public static bool IsMarkup(this Tool t) => t is Tool.Highlight or Tool.Underline or Tool.Strikeout or Tool.Squiggly;

    public static bool IsDrag(this Tool t) => t is Tool.Rectangle or Tool.Oval or Tool.Line or Tool.Arrow
        or Tool.Link or Tool.RedactArea or Tool.Crop or Tool.FormField;
}

/// <summary>One search hit: page, character span in the page's flattened text, one rect per
/// line (in PDF user space), and the surrounding text.</summary>
public sealed record SearchHit(int Page, int Start, int Length, List<PRect> Rects, string Context);

/// <summary>An open document and everything the UI needs about it. A tab owns its own undo
/// stacks (one snapshot per edit — every edit returns a complete new document, so "undo" is
/// just keeping the last one).</summary>
public sealed class DocTab
{
    public Guid Id { get; } = Guid.NewGuid();
    public ZDocument Doc { get; private set; }
    public string? Path { get; set; }
    public string UntitledName { get; set; } = "Untitled";
    public string Title => Path is null ? UntitledName : System.IO.Path.GetFileNameWithoutExtension(Path);
    public bool IsDirty { get; set; }
    /// <summary>Bumps on every change to the bytes; viewers re-render / re-list when it moves.</summary>
    public int Revision { get; private set; }

    public SecurityInfo Security { get; set; } = SecurityInfo.None;
    public ZalleTor.SaveSecurity NewSecurity { get; set; }
    public bool RemoveSecurity { get; set; }
    public bool FlattenOnSave { get; set; }

    public double Scale { get; set; } = 1.0;
    public bool FitWidth { get; set; } = true;
    public DisplayMode DisplayMode { get; set; } = DisplayMode.Continuous;
    public int CurrentPage { get; set; }
    public bool NightMode { get; set; }
    public bool Organizing { get; set; }
    public bool PreparingForm { get; set; }

    public Tool Tool
    {
        get => tool;
        set
        {
            // The commit runs before the field changes, while the viewer still sees the old tool.
            if (value != tool) CommitPendingEdit?.Invoke();  // switching tools away from an open text editor keeps its edit
            tool = value;
            // Any prefill belongs to the tool that is being left.
            TextPrefill = null;
        }
    }
    private Tool tool;
    public byte[]? PendingImage { get; set; }
    /// <summary>Its natural pixel size, so the next <see cref="Tool.Place"/> click knows the image's shape.</summary>
    public (double W, double H) PendingImageSize { get; set; }
    public string? PendingStampText { get; set; }
    public uint PendingStampColor { get; set; }
    public string? TextPrefill { get; set; }
    public string? PendingFieldKind { get; set; }
    public string? PendingName { get; set; } = "";

    /// <summary>Commit the text editor in the viewer, if one is open — registered by the viewer,
    /// called right before the tool changes or an edit runs, so typed text is never lost.</summary>
    public Action? CommitPendingEdit { get; set; }

    public string? SignatureField { get; set; }

    public SortedSet<int> SelectedPages { get; } = new();
    public int? SelectedAnnot { get; set; }

    public uint MarkColor { get; set; } = 0xFFFFD60A;    // ARGB
    public uint StrokeColor { get; set; } = 0xFFFF453A;
    public double LineWidth { get; set; } = 2.0;
    public double FontSize { get; set; } = 14.0;
    public uint TextColor { get; set; } = 0xFF000000;

    // ---------------------------------------------------------------- search

    public string SearchText { get; set; } = "";
    public bool CaseSensitive { get; set; }
    public bool WholeWords { get; set; }
    public List<SearchHit> SearchResults { get; private set; } = new();
    public int SearchIndex { get; set; }
    public string SearchedText { get; private set; } = "";

    // ---------------------------------------------------------------- chat

    public List<Message> AiChat { get; } = new();
    public CancellationTokenSource? AiRunning { get; set; }

    public DocTab(ZDocument doc) => Doc = doc;

    public int PageCount => Doc.PageCount;

    /// <summary>Fires on every visible change. The viewer listens; the shell listens.</summary>
    public event Action? Changed;
    /// <summary>Asks the open viewer to move to a page (optionally revealing a rect).</summary>
    public event Action<int, PRect?>? GoRequested;
    /// <summary>Asks the open viewer to redo its zoom.</summary>
    public event Action? ZoomRequested;

    public void Notify()
    {
        Changed?.Invoke();
        Ticker.Tick();
    }

    public void Go(int page, PRect? reveal = null)
    {
        // Out-of-range pages are clamped rather than rejected; an empty document goes to page 0.
        page = Math.Clamp(page, 0, Math.Max(0, PageCount - 1));
        CurrentPage = page;
        GoRequested?.Invoke(page, reveal);
        Notify();
    }

    public void RequestZoom() => ZoomRequested?.Invoke();

    // ---------------------------------------------------------------- history

    private readonly Stack<(ZDocument Doc, string Name)> undo = new();
    private readonly Stack<(ZDocument Doc, string Name)> redo = new();

    public string? UndoName => undo.Count > 0 ? undo.Peek().Name : null;
    public string? RedoName => redo.Count > 0 ? redo.Peek().Name : null;

    public void Commit(byte[] bytes, string name)
    {
        var pagesBefore = PageCount;
        // The previous document goes onto the undo stack under the name of the edit that replaced
        // it, so undoing "X" restores what came before X.
        undo.Push((Doc, name));
        // A new edit invalidates every redo entry, because they branch from an older state.
        foreach (var (d, _) in redo) d.Dispose();
        redo.Clear();
        Doc = Doc.With(bytes);
        IsDirty = true;
        Revision++;
        AfterDocChange(pagesBefore);
        Notify();
    }

    private void AfterDocChange(int pagesBefore)
    {
        // Pages may have been removed, so the current page is pulled back into range. It never
        // goes below 0, even for an empty document.
        if (CurrentPage >= PageCount) CurrentPage = Math.Max(0, PageCount - 1);
        // Page indices in the selection mean nothing once the count changes, so the selection is
        // dropped.
        if (PageCount != pagesBefore) SelectedPages.Clear();
        if (SearchedText.Length > 0)
        {
            // Don't keep stale character offsets around — re-run without moving the view.
            SearchResults = Search(Doc, SearchedText, CaseSensitive, WholeWords);
            // Stays at 0 when the re-run finds nothing.
            SearchIndex = Math.Clamp(SearchIndex, 0, Math.Max(0, SearchResults.Count - 1));
        }
    }

    /// <summary>Release native resources held by the edit history.</summary>
    public void DisposeHistory()
    {
        // Documents on the history stacks are disposed here; the current Doc is not.
        foreach (var (d, _) in undo) d.Dispose();
        foreach (var (d, _) in redo) d.Dispose();
        undo.Clear();
        redo.Clear();
    }

    /// <summary>Apply one edit and record it for undo. Returns whether it did anything.</summary>
    public bool Apply(string name, Func<ZDocument, byte[]> edit, Change kind = Change.Content)
    {
        if (!EnsureAllowed(kind)) return false;
        try
        {
            var result = edit(Doc);
            // This compares references, not contents: an edit signals "no change" by returning the
            // very same byte array it was given.
            if (result == Doc.Bytes) return false;
            Commit(result, name);
            return true;
        }
        catch (Exception e) { AppModel.Shared.Show(e.Message, error: true); return false; }
    }

    /// <summary>Apply an edit that takes a while (OCR, Optimize, Repair…) off the UI thread.</summary>
    public async Task<bool> ApplyAsync(string name, string busy, Func<ZDocument, IProgress<double>?, byte[]?> edit,
                                       Change kind = Change.Content)
    {
        if (!EnsureAllowed(kind)) return false;
        // The document is captured before the await so the result can be checked against the one
        // the edit actually ran on.
        var doc = Doc;
        try
        {
            var result = await AppModel.Shared.Work(busy, p => edit(doc, p));
            if (result is null || result == doc.Bytes) return false;
            // The tab may have been closed while the work ran. Committing would then touch a
            // document nobody shows.
            if (!AppModel.Shared.Tabs.Contains(this)) return false;
            // Any commit, undo or redo during the run replaces Doc. Applying the result then would
            // silently drop that change.
            if (!ReferenceEquals(Doc, doc))
            {
                AppModel.Shared.Show($"{name} was not applied because the document changed while it ran.", error: true);
                return false;
            }
            Commit(result, name);
            return true;
        }
        catch (Exception e) { AppModel.Shared.Show(e.Message, error: true); return false; }
    }

    /// <summary>Permission check before an edit — if the file is encrypted without the
    /// permissions password, ask for it (a wrong one leaves nothing changed).</summary>
    public bool EnsureAllowed(Change kind)
    {
        if (DocSecurity.Allows(Security, kind)) return true;
        var pw = Dialogs.Password($"\"{Title}\" is protected", "Enter the permissions password to change this document.", allRights: true);
        if (pw is null) return false;
        // The password can only be checked by reopening the file on disk, so a document never
        // saved, or since moved, cannot be unlocked.
        if (Path is null || !File.Exists(Path))
        {
            AppModel.Shared.Show("Can't check the password for an unsaved file.", error: true);
            return false;
        }
        try
        {
            var (check, sec) = ZDocument.Open(File.ReadAllBytes(Path), pw);
            check.Dispose();
            // Opening can succeed with the user password alone, so owner rights are checked
            // explicitly.
            if (!sec.OpenedAsOwner)
            {
                AppModel.Shared.Show("That is not the permissions password.", error: true);
                return false;
            }
            // The owner security is kept so later checks on this tab pass without asking again.
            Security = sec;
            Notify();
            return true;
        }
        catch { AppModel.Shared.Show("That is not the permissions password.", error: true); return false; }
    }

    public void Undo()
    {
        // Text typed into an open editor is committed first, so it is part of the state being
        // undone rather than lost.
        CommitPendingEdit?.Invoke();
        if (undo.Count == 0) return;
        var pagesBefore = PageCount;
        var (prev, name) = undo.Pop();
        // The current document moves to the redo stack under the same name, so redo and undo keep
        // mirroring each other.
        redo.Push((Doc, name));
        Doc = prev;
        AfterHistory("Undo " + name, pagesBefore);
    }

    public void Redo()
    {
        CommitPendingEdit?.Invoke();
        if (redo.Count == 0) return;
        var pagesBefore = PageCount;
        var (next, name) = redo.Pop();
        undo.Push((Doc, name));
        Doc = next;
        AfterHistory("Redo " + name, pagesBefore);
    }

    private void AfterHistory(string what, int pagesBefore)
    {
        IsDirty = true;
        Revision++;
        // The restored document may no longer contain the selected annotation.
        if (SelectedAnnot is { } id && Annots.Find(Doc, id) is null) SelectedAnnot = null;
        AfterDocChange(pagesBefore);
        Notify();
        AppModel.Shared.Show(what, error: false);
    }

    public void MarkSaved(string path)
    {
        Path = path;
        IsDirty = false;
        Notify();
    }

    // ---------------------------------------------------------------- pages

    /// <summary>Selected pages, else the current one — the ribbon's "applies to".</summary>
    public IEnumerable<int> Targets => SelectedPages.Count > 0
        ? SelectedPages.ToList() : new List<int> { CurrentPage };

    public void Rotate(IEnumerable<int> pages, int delta)
        => Apply(delta > 0 ? "Rotate Right" : "Rotate Left",
                 d => PageOps.Rotate(d.Bytes, pages, delta), Change.Pages);

    public void DeletePages(IEnumerable<int> pages)
    {
        var list = pages.ToList();
        // Refuses to delete every page. The count includes duplicates in the list, so a list with
        // repeats may be refused early.
        if (list.Count >= PageCount)
        {
            AppModel.Shared.Show("A document needs at least one page.", error: true);
            return;
        }
        if (Apply(list.Count == 1 ? "Delete Page" : "Delete Pages",
                  d => PageOps.Delete(d.Bytes, list), Change.Pages))
            SelectedPages.Clear();
    }

    public void Duplicate(int page) => Duplicate(new[] { page });

    public void Duplicate(IEnumerable<int> pages)
    {
        // Highest first, so each insertion can't shift the ones still to come.
        var list = pages.Distinct().OrderByDescending(p => p).ToList();
        if (list.Count == 0) return;
        Apply(list.Count == 1 ? "Duplicate Page" : "Duplicate Pages", d =>
        {
            var bytes = d.Bytes;
            var count = d.PageCount;
            // Count grows by one after each copy, so each call sees the page count of the bytes it
            // is given.
            foreach (var p in list) { bytes = PageOps.Duplicate(bytes, p, count); count++; }
            return bytes;
        }, Change.Pages);
    }

    public void InsertBlank(int at) => Apply("Insert Blank Page",
        d => PageOps.InsertBlank(d.Bytes, at, 0, 0), Change.Pages);

    public void Reverse() => Apply("Reverse Pages",
        d => PageOps.Reverse(d.Bytes, d.PageCount), Change.Pages);

    public void Move(IReadOnlyCollection<int> pages, int to)
    {
        var moving = pages.Distinct().ToList();
        // The selection only changes after the move actually committed.
        if (!Apply("Move Pages", d => PageOps.Move(d.Bytes, moving, to, d.PageCount), Change.Pages)) return;
        // They land as a run starting at the target (given the document the drop saw).
        var first = Enumerable.Range(0, to).Count(i => !moving.Contains(i));
        SelectedPages.Clear();
        for (var i = 0; i < moving.Count; i++) SelectedPages.Add(first + i);
        // Clamped against the new page count in case the target lay past the end.
        CurrentPage = Math.Clamp(first, 0, Math.Max(0, PageCount - 1));
        Notify();
    }

    // ---------------------------------------------------------------- comments

    public void RemoveAnnot(int obj)
    {
        if (Apply("Delete Comment", d => Annots.Delete(d.Bytes, new[] { obj }), Change.Comments)
            && SelectedAnnot == obj)
        {
            SelectedAnnot = null;
            Notify();
        }
    }

    public List<AnnotInfo> Annotations(int page) => Annots.List(Doc, page);

    // ---------------------------------------------------------------- search

    public string[] PageTexts() => Enumerable.Range(0, PageCount).Select(i => Doc.PageString(i)).ToArray();

    public void RunSearch()
    {
        // The query is remembered separately from the live search box, so edits re-run the last
        // executed search rather than half-typed text.
        SearchedText = SearchText;
        SearchResults = Search(Doc, SearchText, CaseSensitive, WholeWords);
        SearchIndex = 0;
        Notify();
        // The first hit is revealed only when there are hits at all. The notification above
        // happens either way, so the results list clears too.
        if (SearchResults.Count > 0)
            Go(SearchResults[0].Page, SearchResults[0].Rects.FirstOrDefault());
    }

    public void ClearSearch()
    {
        SearchText = SearchedText = "";
        SearchResults = new List<SearchHit>();
        Notify();
    }

    public void NextResult(int step)
    {
        // With no matches the modulo would throw.
        if (SearchResults.Count == 0) return;
        // Adding Count before the modulo keeps the index non-negative when stepping back: with 3
        // hits at index 0, step -1 gives (0 - 1 + 3) % 3 = 2. This only holds for steps no larger
        // than the hit count.
        SearchIndex = (SearchIndex + step + SearchResults.Count) % SearchResults.Count;
        var hit = SearchResults[SearchIndex];
        Go(hit.Page, hit.Rects.FirstOrDefault());
    }

    public static List<SearchHit> Search(ZDocument doc, string query, bool matchCase, bool wholeWords)
    {
        var hits = new List<SearchHit>();
        // A blank or whitespace query matches nothing, rather than every position.
        if (string.IsNullOrWhiteSpace(query)) return hits;
        var cmp = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

        for (var page = 0; page < doc.PageCount; page++)
        {
            var chars = doc.Text(page);
            // Hits are spans into this exact string, and the highlight draws off the same chars —
            // so any change to it desyncs search from highlighting. Breaks become spaces (sizes
            // don't change), so "lo\nrem" still finds "lo rem".
            var flat = new string(chars.Select(c => c.Ch == '\r' || c.Ch == '\n' ? ' ' : c.Ch).ToArray());
            var i = 0;
            while ((i = flat.IndexOf(query, i, cmp)) >= 0)
            {
                // Whole-word mode only checks the characters just outside the match. Flattened
                // breaks are spaces, so a match at the start of a line still counts as a word.
                var ok = !wholeWords
                    || ((i == 0 || !char.IsLetterOrDigit(flat[i - 1]))
                        && (i + query.Length >= flat.Length || !char.IsLetterOrDigit(flat[i + query.Length])));
                if (ok)
                {
                    var rects = TextGeometry.LineRects(chars, i, query.Length);
                    // The context is up to 40 characters on each side. Ellipses mark a cut only
                    // where the window actually stopped short of the page's start or end.
                    var from = Math.Max(0, i - 40);
                    var to = Math.Min(flat.Length, i + query.Length + 40);
                    hits.Add(new SearchHit(page, i, query.Length, rects,
                        (from > 0 ? "..." : "") + flat[from..to].Trim() + (to < flat.Length ? "..." : "")));
                }
                // Skipping ahead by the query length means hits never overlap: "aa" in "aaaa" is
                // found at 0 and 2, not at 0, 1 and 2. The Max keeps the loop moving for a
                // zero-length query.
                i += Math.Max(1, query.Length);
            }
        }
        return hits;
    }
}

/// <summary>Geometry helpers over a page's characters: line rects, hit testing, word, line and slice.</summary>
public static class TextGeometry
{
    /// <summary>One rect per visual line of a span — a match that fits on one line stays one
    /// rect; one that wraps gets a tight rect per line, instead of a single box the size of the
    /// whole paragraph.</summary>
    public static List<PRect> LineRects(TextChar[] chars, int start, int len)
    {
        List<PRect> rects = new();
        PRect? run = null;
        for (var i = start; i < Math.Min(chars.Length, start + len); i++)
        {
            var c = chars[i];
            // Characters with no box are skipped, so they neither add to a rect nor break a run.
            if (!c.HasBox) continue;
            var r = new PRect(c.L, c.B, c.R, c.T);
            // Two boxes are on the same line when their vertical centres are less than half the
            // taller height apart. The second box must also not start more than 2 units left of
            // the run, so a wrap back to the left margin begins a new rect.
            if (run is { } ru && Math.Abs(ru.MidY - r.MidY) < Math.Max(ru.H, r.H) * 0.5
                && r.L >= ru.L - 2)   // same line: same height, moving right
                run = ru.Union(r);
            else
            {
                if (run is { } prev) rects.Add(prev);
                run = r;
            }
        }
        if (run is { } last) rects.Add(last);
        return rects;
    }

    /// <summary>Index of the character at/near a point: exact hits win; otherwise — in nearest
    /// mode — the *closest* character (vertical distance weighted heavier, since "next character
    /// going right" would skip a whole wrapped line).</summary>
    public static int CharAt(TextChar[] chars, double x, double y, bool nearest = false)
    {
        var idx = -1;
        var best = double.MaxValue;
        for (var i = 0; i < chars.Length; i++)
        {
            var c = chars[i];
            if (!c.HasBox) continue;
            // An exact hit returns at once, even in nearest mode, so overlapping boxes resolve to
            // the lowest index.
            if (x >= c.L && x <= c.R && y >= c.B && y <= c.T) return i;   // inside this character's box
            if (!nearest) continue;   // strict mode: a miss stays a miss
            var dy = y < c.B ? c.B - y : y > c.T ? y - c.T : 0;
            var dx = x < c.L ? c.L - x : x > c.R ? x - c.R : 0;   // distance to this character's box
            // Vertical distance counts four times horizontal. A point 1 unit above a line and 5
            // units right of it scores 9, which beats a character on the next line 3 units down,
            // at 12.
            var score = dy * 4 + dx;
            if (score < best) { best = score; idx = i; }
        }
        // Returns -1 when nothing is hit in strict mode, or when no character has a box.
        return idx;
    }

    /// <summary>The word containing index <paramref name="i"/> (letters and digits run).</summary>
    public static (int Start, int End) WordAt(TextChar[] chars, int i)
    {
        // Out-of-range indices come back as an empty span at that index, rather than throwing.
        if (i < 0 || i >= chars.Length) return (i, i);
        var s = i;
        var e = i;
        while (s > 0 && char.IsLetterOrDigit(chars[s - 1].Ch)) s--;
        while (e < chars.Length - 1 && char.IsLetterOrDigit(chars[e + 1].Ch)) e++;
        return (s, e);
    }

    /// <summary>The line containing index <paramref name="i"/> (extends to the line breaks).</summary>
    public static (int Start, int End) LineAt(TextChar[] chars, int i)
    {
        if (i < 0 || i >= chars.Length) return (i, i);
        var s = i;
        var e = i;
        while (s > 0 && chars[s - 1].Ch != '\n' && chars[s - 1].Ch != '\r') s--;
        while (e < chars.Length - 1 && chars[e + 1].Ch != '\n' && chars[e + 1].Ch != '\r') e++;
        return (s, e);
    }

    /// <summary>The characters between two hit indices, inclusive, with the <c>\r</c>
    /// characters removed.</summary>
    public static string Slice(TextChar[] chars, int a, int b)
    {
        // The ends may arrive in either order (a drag can go backwards), and they are clamped to
        // the array.
        if (a > b) (a, b) = (b, a);
        a = Math.Max(0, a);
        b = Math.Min(chars.Length - 1, b);
        var sb = new System.Text.StringBuilder();
        for (var i = a; i <= b; i++) sb.Append(chars[i].Ch == '\r' ? "" : chars[i].Ch.ToString());
        return sb.ToString();
    }
}
