/*
 * Builds the right-hand side panel for a document tab. Build draws a shared header with a close
 * button, then fills the remaining space with page thumbnails, the bookmark outline, the comment
 * list, search, document properties or an AI assistant view. Each panel reads the tab's document
 * when it is built and sends edits back through tab methods such as Go, Move, Apply and
 * RemoveAnnot, or through the App model and a MainWindow rebuild. Thumbnails and search results
 * update in place through Ticker callbacks instead of being rebuilt. The comment filter and the
 * thumbnail drag state live in static fields that every built panel shares.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using ZalleTor;
using ZalleTor.Annotations;
using ZalleTor.Convert;
using ZalleTor.Pdf;
using ZalleTor.Pdfium;

namespace Branetec;

/// <summary>The right panel: one panel at a time, chosen by the current view.</summary>
public static class RightPanels
{
    /// <summary>
    /// Shorthand for the shared application model. Closing the panel clears its RightPanel and
    /// notifies listeners.
    /// </summary>
    static AppModel App => AppModel.Shared;

    /// <summary>
    /// Assembles a header row, a one-pixel divider and the panel body inside one DockPanel. The
    /// body is added last and left undocked, so it takes all the space left below the header.
    /// </summary>
    public static FrameworkElement Build(MainWindow win, DocTab tab, RightPanel panel)
    {
        var root = new DockPanel();
        // Any RightPanel value not listed here falls to the AI assistant title, matching the same
        // default in the body switch below.
        var (icon, title) = panel switch
        {
            RightPanel.Thumbnails => (Ic.Grid, "Pages"),
            RightPanel.Bookmarks => (Ic.Bookmark, "Bookmarks"),
            RightPanel.Comments => (Ic.Comment, "Comments"),
            RightPanel.Search => (Ic.Search, "Search"),
            RightPanel.Properties => (Ic.Info, "Properties"),
            _ => (Ic.Sparkle, "AI Assistant"),
        };

        var head = new DockPanel { Height = 46, Margin = new Thickness(12, 0, 8, 0) };
        // Closing does not touch the tab. It sets the app-wide RightPanel to null and calls
        // Notify, so whatever observes the model removes the panel.
        var close = U.IconButton(Ic.Close, "Close panel", () => { App.RightPanel = null; App.Notify(); });
        // The close button is docked right before the title row is added, so the title fills the
        // rest of the header width.
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        titleRow.Children.Add(U.Icon(icon, 13, U.Accent));
        titleRow.Children.Add(new TextBlock { Text = title, FontSize = 13.5, FontWeight = FontWeights.Bold,
            Foreground = U.Text, Margin = new Thickness(8, 0, 0, 0) });
        head.Children.Add(titleRow);
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);
        var line = new Border { Height = 1, Background = U.LineBrush };
        DockPanel.SetDock(line, Dock.Top);
        root.Children.Add(line);

        // Undocked final child of root: it fills the area under the header and the divider.
        root.Children.Add(panel switch
        {
            RightPanel.Thumbnails => Thumbnails(tab),
            RightPanel.Bookmarks => Bookmarks(tab),
            RightPanel.Comments => Comments(tab),
            RightPanel.Search => Search(tab),
            RightPanel.Properties => Properties(tab),
            _ => new AIPanel(tab),
        });
        return root;
    }

    // MARK: - Thumbnails

    static FrameworkElement Thumbnails(DocTab tab)
    {
        // Each page gets one cell stacked vertically. The cells list keeps each page's frame and
        // label so the current-page highlight can be restyled later without rebuilding the images.
        var list = new StackPanel { Margin = new Thickness(0, 14, 0, 14) };
        var scroll = U.Scroll(list);
        var doc = tab.Doc;
        var cells = new List<(int Page, Border Frame, TextBlock Label)>();
        for (int i = 0; i < tab.PageCount; i++)
        {
            // Copies the loop index so every event handler and menu below captures its own page
            // number.
            int page = i;
            var g = doc.Geometry(i);
            // Fits the page into a box at most 150 wide and 190 tall while keeping its aspect
            // ratio. For a 612x792 page the height works out to 194.1, which is capped to 190, so
            // the width becomes 190*612/792 = 146.8. A 792x612 landscape page gets a height of
            // 115.9 and keeps the full width of 150.
            double w = 150, h = Math.Min(190.0, w * g.Height / g.Width);
            // The exact comparison works because Math.Min returns the literal 190 whenever the cap
            // applies.
            if (h == 190) w = h * g.Width / g.Height;           // tall pages: keep 190 as the cap
            var img = new System.Windows.Controls.Image { Width = w, Height = h };
            var frame = new Border { Child = img, Background = Brushes.White, BorderThickness = new Thickness(3),
                HorizontalAlignment = HorizontalAlignment.Center,
                Effect = new DropShadowEffect { BlurRadius = 5, ShadowDepth = 1, Opacity = .4, Direction = 270 } };
            var label = new TextBlock { Text = (i + 1).ToString(), FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 5, 0, 14) };
            var cell = new StackPanel { Cursor = Cursors.Hand, Background = Brushes.Transparent, AllowDrop = true };
            cell.Children.Add(frame);
            cell.Children.Add(label);

            // A single click navigates to the page. Every press, including the second press of a
            // double-click, also records the press point and the page as a possible drag source.
            cell.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ClickCount == 1) tab.Go(page);
                start = e.GetPosition(cell); dragPage = page;
                // Drag starts from MouseMove (below)
            };
            cell.MouseMove += (s, e) =>
            {
                // A drag starts only after the pointer has moved more than 8 pixels from the press
                // point with the button still held. This keeps ordinary clicks from turning into
                // moves.
                if (dragPage == page && e.LeftButton == MouseButtonState.Pressed &&
                    (e.GetPosition(cell) - start).Length > 8)
                {
                    // Clearing dragPage before DoDragDrop means one press starts at most one drag.
                    // DoDragDrop blocks until the drop ends, and further MouseMove events must not
                    // start a second drag.
                    dragPage = -1;
                    DragDrop.DoDragDrop(cell, new DataObject("branetec-pages", new List<int> { page }), DragDropEffects.Move);
                }
            };
            // Accepts only the custom page-list format. A drop on the lower half of a cell inserts
            // after that page: dropping page 0 onto the lower half of page 2 calls Move with
            // target 3, and onto the upper half with target 2.
            cell.Drop += (s, e) =>
            {
                if (e.Data.GetData("branetec-pages") is List<int> pages)
                    tab.Move(pages, page + (e.GetPosition(cell).Y > cell.ActualHeight / 2 ? 1 : 0));
            };
            cell.ContextMenu = PageMenu(tab, page);
            cells.Add((page, frame, label));
            list.Children.Add(cell);
            // Thumbnail loading runs without being awaited, so the panel shows up right away and
            // the images fill in later.
            LoadThumb(img, doc, page, scroll);
        }

        // Re-highlight on page change without rebuilding every image.
        void highlight()
        {
            // Exactly one cell matches CurrentPage when it is within range. That cell gets the
            // accent border and a bold accent label, and all the others are reset.
            foreach (var c in cells)
            {
                bool cur = c.Page == tab.CurrentPage;
                c.Frame.BorderBrush = cur ? U.Accent : Brushes.Transparent;
                c.Label.Foreground = cur ? U.Accent : U.Dim;
                c.Label.FontWeight = cur ? FontWeights.Bold : FontWeights.Normal;
            }
        }
        highlight();
        // Tracks the last page scrolled to. This way the list only calls BringIntoView when the
        // current page actually changes, and a user scrolling the list by hand is not pulled back
        // on every tick.
        int shown = tab.CurrentPage;
        // The index check guards against a CurrentPage beyond the cells built here, for example
        // after pages change and before the panel is rebuilt.
        Ticker.Every(list, () => { highlight(); if (shown != tab.CurrentPage && tab.CurrentPage < list.Children.Count)
        { shown = tab.CurrentPage; (list.Children[tab.CurrentPage] as FrameworkElement)?.BringIntoView(); } });
        return scroll;
    }

    /// <summary>
    /// async void: any failure here is not observed by the caller. The Image element already has
    /// its final size from Thumbnails, and the rendered source scales into it.
    /// </summary>
    static async void LoadThumb(System.Windows.Controls.Image img, ZDocument doc, int page, ScrollViewer sv)
    {
        // Delays grow with the page index and are capped at 30 steps. Page 0 loads at once, page
        // 10 waits 150 ms, and pages 30 and later all wait 450 ms.
        await Task.Delay(Math.Min(page, 30) * 15);   // stagger the initial burst
        img.Source = await Renderer.ThumbAsync(doc, page, 300);
    }

    /// <summary>
    /// Builds a fresh menu for one page. Every action works on that single page index, passed as a
    /// one-element array where the tab method takes a list.
    /// </summary>
    static ContextMenu PageMenu(DocTab tab, int page)
    {
        var m = new ContextMenu();
        void add(string t, Action a) { var mi = new MenuItem { Header = t }; mi.Click += (_, _) => a(); m.Items.Add(mi); }
        add("Rotate right", () => tab.Rotate(new[] { page }, 90));
        add("Rotate left", () => tab.Rotate(new[] { page }, -90));
        // Inserts at page + 1, so the blank page lands right after the clicked one.
        add("Insert blank page after", () => tab.InsertBlank(page + 1));
        add("Duplicate", () => tab.Duplicate(page));
        add("Extract", () => Actions.Extract(tab, new[] { page }));
        m.Items.Add(new Separator());
        add("Delete", () => tab.DeletePages(new[] { page }));
        return m;
    }

    /// <summary>
    /// Drag state shared by every thumbnail cell and by every built thumbnail panel. A value of -1
    /// means no press is waiting to become a drag.
    /// </summary>
    static int dragPage = -1;
    static Point start;

    // MARK: - Bookmarks

    static FrameworkElement Bookmarks(DocTab tab)
    {
        // Reads the outline once into an in-memory tree. Every edit below changes this tree and
        // then writes the whole tree back through tab.Apply.
        var items = Outline.Read(tab.Doc);
        var root = new DockPanel();
        var add = U.Secondary("Add", () => AddBookmark(tab, items, null), Ic.Bookmark);
        add.HorizontalAlignment = HorizontalAlignment.Left; add.Margin = new Thickness(10);
        DockPanel.SetDock(add, Dock.Top);
        root.Children.Add(add);

        var list = new StackPanel { Margin = new Thickness(6, 0, 6, 10) };
        if (items.Count == 0)
            list.Children.Add(new TextBlock { Text = "No bookmarks. Add one for the current page.", Foreground = U.Dim, FontSize = 12, Margin = new Thickness(8, 20, 8, 0), TextWrapping = TextWrapping.Wrap });
        // Flatten supplies each item with its nesting depth. Each level indents the row by 14, so
        // a depth-2 item starts 28 in.
        foreach (var (depth, it) in Outline.Flatten(items))
        {
            var row = new DockPanel { Margin = new Thickness(depth * 14, 0, 0, 0) };
            // The page number is shown only for items that resolve to a page. Clicking an item
            // without a page does nothing.
            if (it.Page is int p)
            {
                var pg = new TextBlock { Text = (p + 1).ToString(), Foreground = U.Dim, FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(pg, Dock.Right);
                row.Children.Add(pg);
            }
            var label = new StackPanel { Orientation = Orientation.Horizontal };
            label.Children.Add(U.Icon(Ic.Bookmark, 10, U.Accent));
            label.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(it.Title) ? "Untitled" : it.Title, FontSize = 12.5,
                Foreground = U.Text, Margin = new Thickness(6, 0, 0, 0), TextWrapping = TextWrapping.Wrap, MaxWidth = 210 });
            row.Children.Add(label);

            var btn = new Button { Style = (Style)Application.Current.Resources["FlatButton"], Content = row,
                HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(6, 5, 6, 5) };
            // When a bookmark stores a vertical position, Go gets a narrow PRect spanning y - 10
            // to y, so it can aim near that spot. Without one, only the page is passed.
            btn.Click += (_, _) => { if (it.Page is int q) tab.Go(q, it.Top is double y ? new PRect(0, y - 10, 1, y) : null); };
            var m = new ContextMenu();
            void mi(string t, Action a) { var x = new MenuItem { Header = t }; x.Click += (_, _) => a(); m.Items.Add(x); }
            mi("Rename", () =>
            {
                // A null result cancels. An empty title is accepted and is shown as Untitled.
                var name = Dialogs.Prompt("Rename bookmark", "Title", it.Title);
                if (name == null) return;
                it.Title = name;
                tab.Apply("Rename Bookmark", d => Outline.Write(d.Bytes, items));
            });
            mi("Add child bookmark here", () => AddBookmark(tab, items, it));
            // Clears Top, so the bookmark later jumps to the page without a stored position.
            mi("Set to current page", () => { it.Page = tab.CurrentPage; it.Top = null;
                tab.Apply("Move Bookmark", d => Outline.Write(d.Bytes, items)); });
            // Removes the item wherever it sits in the tree, along with its children, before the
            // tree is written back.
            mi("Delete", () => { Remove(items, it); tab.Apply("Delete Bookmark", d => Outline.Write(d.Bytes, items)); });
            btn.ContextMenu = m;
            list.Children.Add(btn);
        }
        root.Children.Add(U.Scroll(list));
        return root;
    }

    static void AddBookmark(DocTab tab, List<OutlineItem> items, OutlineItem? parent)
    {
        // The default name is the 1-based current page. A null, empty or whitespace-only answer
        // adds nothing.
        var title = Dialogs.Prompt("New bookmark", $"Name for page {tab.CurrentPage + 1}", $"Page {tab.CurrentPage + 1}");
        if (string.IsNullOrWhiteSpace(title)) return;
        var item = new OutlineItem { Title = title, Page = tab.CurrentPage };
        // Child bookmarks are appended after existing children, and the parent is marked open so
        // the new child is visible.
        if (parent != null) { parent.Children.Add(item); parent.Open = true; }
        else
        {
            // Top-level bookmarks stay ordered by page. The new item goes before the first item on
            // a later page, and items with no page count as last. With top-level pages 0, 4 and 9
            // and current page 5, it is inserted at index 2, before the page 9 item.
            int at = items.FindIndex(x => (x.Page ?? int.MaxValue) > tab.CurrentPage);
            if (at < 0) items.Add(item); else items.Insert(at, item);
        }
        tab.Apply("Add Bookmark", d => Outline.Write(d.Bytes, items));
    }

    /// <summary>
    /// Depth-first search of the tree: it tries the given level first, then recurses into each
    /// child list. Any stops at the first subtree that removed the target, and false means the item
    /// was not found.
    /// </summary>
    static bool Remove(List<OutlineItem> list, OutlineItem target)
    {
        if (list.Remove(target)) return true;
        return list.Any(i => Remove(i.Children, target));
    }

    // MARK: - Comments

    static string commentFilter = "All";

    static FrameworkElement Comments(DocTab tab)
    {
        // Only comment annotations are listed. The count in the header reflects the filtered
        // subset, not all comments.
        var all = Annots.All(tab.Doc).Where(a => a.IsComment).ToList();
        // Filters mostly match on the annotation's Label. Stamp also matches on Kind, so stamps
        // are caught whatever label they carry.
        var annots = all.Where(a => commentFilter == "All" || a.Label == commentFilter
            || (commentFilter == "Stamp" && a.Kind == AnnotKind.Stamp)).ToList();
        var root = new DockPanel();

        var head = new DockPanel { Margin = new Thickness(10) };
        // The button's own action is empty. A new menu is built and opened from the Click handler
        // each time, anchored to the button.
        var more = U.IconButton(Ic.More, "More", () => { });
        more.Click += (_, _) =>
        {
            var m = new ContextMenu { PlacementTarget = more };
            void mi(string t, Action a) { var x = new MenuItem { Header = t }; x.Click += (_, _) => a(); m.Items.Add(x); }
            mi("Export summary...", () => Actions.ExportCommentSummary(tab));
            mi("Delete all comments", () => Actions.DeleteAllComments(tab));
            m.IsOpen = true;
        };
        DockPanel.SetDock(more, Dock.Right);
        head.Children.Add(more);
        var count = new TextBlock { Text = annots.Count.ToString(), Foreground = U.Dim, FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        DockPanel.SetDock(count, Dock.Right);
        head.Children.Add(count);
        // The filter choice is stored in a static field, so it survives the rebuild of the main
        // window that recreates this panel, and it applies to every tab.
        var filter = U.Choice(new[] { "All", "Highlight", "Sticky note", "Text box", "Drawing", "Rectangle", "Stamp", "Redaction" }
            .Select(f => (f, f)), commentFilter, f => { commentFilter = f; (Application.Current.MainWindow as MainWindow)?.Rebuild(); });
        filter.HorizontalAlignment = HorizontalAlignment.Left;
        head.Children.Add(filter);
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);

        if (annots.Count == 0)
        {
            var empty = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            empty.Children.Add(U.Icon(Ic.Comment, 30, U.Dim));
            empty.Children.Add(new TextBlock { Text = "No comments yet", Foreground = U.Dim, FontSize = 12.5,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) });
            root.Children.Add(empty);
            return root;
        }
        var list = new StackPanel { Margin = new Thickness(10, 0, 10, 10) };
        foreach (var a in annots) list.Children.Add(CommentCard(tab, a));
        root.Children.Add(U.Scroll(list));
        return root;
    }

    static FrameworkElement CommentCard(DocTab tab, AnnotInfo a)
    {
        // Selection is compared by the annotation's Obj reference. The selected card gets the
        // accent border and the lighter background.
        bool sel = tab.SelectedAnnot == a.Obj;
        var stack = new StackPanel();

        var top = new DockPanel();
        var pg = new TextBlock { Text = $"p. {a.Page + 1}", FontSize = 10.5, Foreground = U.Dim };
        DockPanel.SetDock(pg, Dock.Right);
        top.Children.Add(pg);
        // Redactions always show a fixed red dot. Other kinds use the annotation's own colour.
        var dot = new Ellipse { Width = 9, Height = 9,
            Fill = U.Solid(a.Kind == AnnotKind.Redact ? 0xFFE5252Au : a.Color), VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(dot, Dock.Left);
        top.Children.Add(dot);
        top.Children.Add(new TextBlock { Text = a.Label, FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = U.Text, Margin = new Thickness(6, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
        stack.Children.Add(top);

        // Text contents are previewed for every kind except stamps, clipped to 70 pixels of
        // height.
        if (a.Contents.Length > 0 && a.Kind != AnnotKind.Stamp)
            stack.Children.Add(new TextBlock { Text = a.Contents, FontSize = 12, Foreground = U.Solid(0xD9FFFFFFu),
                TextWrapping = TextWrapping.Wrap, MaxHeight = 70, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 0, 0) });

        var foot = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        var del = U.IconButton(Ic.Delete, "Delete", () => tab.RemoveAnnot(a.Obj), 22);
        DockPanel.SetDock(del, Dock.Right);
        foot.Children.Add(del);
        // Redactions hide their author. Empty parts are dropped before joining, so a card with
        // only a time shows no leading separator.
        var when = string.Join("  ", new[] { a.Kind == AnnotKind.Redact ? "" : a.Author,
                a.Modified is DateTime d ? Relative(d) : "" }.Where(s => s.Length > 0));
        foot.Children.Add(new TextBlock { Text = when, FontSize = 10.5, Foreground = U.Dim, VerticalAlignment = VerticalAlignment.Center });
        stack.Children.Add(foot);

        var card = new Border
        {
            Child = stack, Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 8),
            CornerRadius = new CornerRadius(9), Cursor = Cursors.Hand,
            Background = sel ? U.Panel2 : U.Solid(0x991C1C20u),
            BorderBrush = sel ? U.Accent : U.LineBrush, BorderThickness = new Thickness(1),
        };
        // Clicking a card selects the annotation, switches to the Select tool and navigates to its
        // rectangle. It then rebuilds the main window so this list and the page redraw with the
        // new selection.
        card.MouseLeftButtonUp += (_, _) =>
        {
            tab.SelectedAnnot = a.Obj; tab.Tool = Tool.Select; tab.Go(a.Page, a.Rect);
            (Application.Current.MainWindow as MainWindow)?.Rebuild();
        };
        return card;
    }

    /// <summary>
    /// Age relative to the local clock. 90 minutes gives "1 hr ago", 3 days gives "3 days ago", and
    /// 30 days or more falls back to a short date. A time in the future yields a negative span and
    /// reads "just now".
    /// </summary>
    static string Relative(DateTime d)
    {
        var span = DateTime.Now - d;
        if (span.TotalMinutes < 1) return "just now";
        if (span.TotalHours < 1) return $"{(int)span.TotalMinutes} min ago";
        if (span.TotalDays < 1) return $"{(int)span.TotalHours} hr ago";
        if (span.TotalDays < 30) return $"{(int)span.TotalDays} days ago";
        return d.ToString("MMM d, yyyy");
    }

    // MARK: - Search

    static FrameworkElement Search(DocTab tab)
    {
        var root = new DockPanel { Margin = new Thickness(10) };
        // The box starts with the tab's current query, so reopening the panel keeps the last
        // search.
        var box = U.Field(tab.SearchText, "Find in document");
        DockPanel.SetDock(box, Dock.Top);
        root.Children.Add(box);

        var opts = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        opts.Children.Add(U.Toggle("Match case", tab.CaseSensitive, v => { tab.CaseSensitive = v; tab.RunSearch(); }));
        var ww = U.Toggle("Whole words", tab.WholeWords, v => { tab.WholeWords = v; tab.RunSearch(); });
        ww.Margin = new Thickness(14, 3, 0, 3);
        opts.Children.Add(ww);
        DockPanel.SetDock(opts, Dock.Top);
        root.Children.Add(opts);

        var nav = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };
        var next = U.IconButton(Ic.ChevronDown, "Next (Enter)", () => tab.NextResult(1));
        var prev = U.IconButton(Ic.ChevronUp, "Previous (Shift+Enter)", () => tab.NextResult(-1));
        DockPanel.SetDock(next, Dock.Right);
        DockPanel.SetDock(prev, Dock.Right);
        nav.Children.Add(next);
        nav.Children.Add(prev);
        var status = new TextBlock { FontSize = 11.5, Foreground = U.Dim, VerticalAlignment = VerticalAlignment.Center };
        nav.Children.Add(status);
        DockPanel.SetDock(nav, Dock.Top);
        root.Children.Add(nav);

        var list = new StackPanel();
        root.Children.Add(U.Scroll(list));

        int shownFor = -1;
        void refresh()
        {
            // "No results" appears only when a search has run for exactly the text now in the box.
            // While the text is being typed or is empty, the status stays blank.
            status.Text = tab.SearchResults.Count == 0
                ? (tab.SearchedText.Length == 0 || tab.SearchedText != tab.SearchText ? "" : "No results")
                : $"{tab.SearchIndex + 1} of {tab.SearchResults.Count}";
            // The results list reference combined with the selected index forms a change key. The
            // cards are rebuilt only when a new search replaces the list or the selection moves,
            // not on every tick.
            int key = tab.SearchResults.GetHashCode() ^ tab.SearchIndex;
            if (key == shownFor) return;
            shownFor = key;
            list.Children.Clear();
            // At most 500 result cards are built. The status line still reports the full count.
            for (int i = 0; i < Math.Min(500, tab.SearchResults.Count); i++)
            {
                var h = tab.SearchResults[i];
                int idx = i;
                var stack = new StackPanel();
                stack.Children.Add(new TextBlock { Text = $"Page {h.Page + 1}", FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = U.Accent });
                stack.Children.Add(new TextBlock { Text = h.Context, FontSize = 11.5, Foreground = U.Solid(0xD9FFFFFFu),
                    TextWrapping = TextWrapping.Wrap, MaxHeight = 34, TextTrimming = TextTrimming.CharacterEllipsis });
                var card = new Border { Child = stack, Padding = new Thickness(8), CornerRadius = new CornerRadius(7), Cursor = Cursors.Hand,
                    Background = i == tab.SearchIndex ? U.Panel2 : Brushes.Transparent };
                card.MouseLeftButtonUp += (_, _) =>
                {
                    tab.SearchIndex = idx;
                    // Jumps to the result's first rectangle, or passes a default value when the
                    // hit has none.
                    tab.Go(h.Page, h.Rects.FirstOrDefault());
                };
                list.Children.Add(card);
            }
        }
        refresh();
        Ticker.Every(list, refresh);

        // Debounces typing. Each keystroke restarts the 300 ms timer, and the search runs only
        // once the timer fires and the text differs from what was last searched.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        timer.Tick += (_, _) => { timer.Stop(); if (box.Text != tab.SearchedText) { tab.SearchText = box.Text; tab.RunSearch(); } };
        box.TextChanged += (_, _) =>
        {
            // Stored right away, so the status line clears as soon as the text differs from the
            // last searched text, before the timer fires.
            tab.SearchText = box.Text;
            timer.Stop(); timer.Start();
        };
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // Enter on new text searches at once instead of waiting for the timer. On text
                // already searched it steps to the next result, or to the previous one with Shift.
                if (box.Text != tab.SearchedText) { tab.RunSearch(); return; }
                tab.NextResult((Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? -1 : 1);
            }
            if (e.Key == Key.Escape) { box.Text = ""; tab.ClearSearch(); }
        };
        box.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        return root;
    }

    // MARK: - Properties

    static FrameworkElement Properties(DocTab tab)
    {
        // Builds a read-only list of label and value rows from the file, the document metadata,
        // the current page and the tab's security state.
        var sp = new StackPanel { Margin = new Thickness(12) };
        var meta = Metadata.Read(tab.Doc);

        sp.Children.Add(U.Section("Document"));
        row("File", tab.Path != null ? System.IO.Path.GetFileName(tab.Path) : "Not saved");
        // Size is only shown for a saved file that still exists on disk.
        if (tab.Path != null && File.Exists(tab.Path)) row("Size", FileSize(new FileInfo(tab.Path).Length));
        row("Pages", tab.PageCount.ToString());
        row("PDF version", PdfVersion(tab.Doc.Bytes));
        row("Title", meta.Title);
        row("Author", meta.Author);
        row("Subject", meta.Subject);
        row("Keywords", meta.Keywords);
        row("Creator", meta.Creator);
        row("Producer", meta.Producer);
        if (meta.Created is DateTime c) row("Created", c.ToString("g"));
        if (meta.Modified is DateTime d) row("Modified", d.ToString("g"));
        var editMeta = U.Secondary("Edit Properties...", () => Dialogs.Metadata(tab));
        editMeta.HorizontalAlignment = HorizontalAlignment.Left; editMeta.Margin = new Thickness(0, 6, 0, 0);
        sp.Children.Add(editMeta);

        sp.Children.Add(U.Section("Current page"));
        var g = tab.Doc.Geometry(tab.CurrentPage);
        // Points converted to inches at 72 per inch: a 612x792 page reads 8.50 x 11.00 in.
        row("Size", $"{g.Width:0} x {g.Height:0} pt ({g.Width / 72:0.00} x {g.Height / 72:0.00} in)");
        row("Rotation", $"{g.Rotation}°");
        row("Annotations", Annots.List(tab.Doc, tab.CurrentPage).Count.ToString());
        // Pages that NeedsOcr reports on are shown as having no text. Otherwise the length of the
        // page's extracted string is shown.
        row("Text", Ocr.NeedsOcr(tab.Doc, tab.CurrentPage) ? "None (scanned?)" : $"{tab.Doc.PageString(tab.CurrentPage).Length} characters");

        sp.Children.Add(U.Section("Security"));
        var perms = tab.Security.Permissions;
        row("Encrypted", tab.Security.WasEncrypted ? "Yes" : "No");
        row("Printing", Allowed(perms.Printing));
        row("Copying", Allowed(perms.Copying));
        row("Editing", Allowed(perms.Editing));
        row("Commenting", Allowed(perms.Commenting));
        // Reports Yes only when security is not being removed and the security that would be saved
        // is encrypted. That is the pending NewSecurity, or else the current settings preserved. A
        // null at either point counts as No.
        row("Save with password", tab.RemoveSecurity || (tab.NewSecurity ?? DocSecurity.Preserved(tab.Security))?.IsEncrypted != true ? "No" : "Yes");

        // Local helper that adds rows to sp. Read-only borderless text boxes keep values
        // selectable, and an empty value is shown as "-".
        void row(string k, string v)
        {
            var line = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var label = new TextBlock { Text = k, Width = 96, Foreground = U.Dim, FontSize = 11.5 };
            DockPanel.SetDock(label, Dock.Left);
            line.Children.Add(label);
            line.Children.Add(new TextBox { Text = v.Length == 0 ? "-" : v, IsReadOnly = true, BorderThickness = new Thickness(0),
                Background = Brushes.Transparent, Padding = new Thickness(0), FontSize = 11.5, TextWrapping = TextWrapping.Wrap });
            sp.Children.Add(line);
        }
        // A permission reads Not allowed only when its flag is false and the document is
        // restricted. Unrestricted documents show every permission as allowed.
        string Allowed(bool b) => !b && tab.Security.Restricted ? "Not allowed" : "Allowed";
        return U.Scroll(sp);
    }

    /// <summary>
    /// Below 1024 the size is shown in bytes, then in KB with one decimal, then in MB with two.
    /// 1536 gives "1.5 KB", and 1048576 gives "1 MB" because trailing zeros are dropped.
    /// </summary>
    public static string FileSize(long n) => n < 1024 ? $"{n} bytes"
        : n < 1024 * 1024 ? $"{n / 1024.0:0.#} KB" : $"{n / (1024.0 * 1024):0.##} MB";

    /// <summary>
    /// Checks only the length and the first byte. It then reads the three ASCII bytes after the
    /// five-byte prefix and returns "?" for short input or input that does not start with '%'.
    /// </summary>
    static string PdfVersion(byte[] b)
    {
        // "%PDF-1.7" at the start.
        return b.Length > 8 && b[0] == '%' ? System.Text.Encoding.ASCII.GetString(b, 5, 3) : "?";
    }
}
