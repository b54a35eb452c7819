/*
 * Shows each page of the tab's document as a thumbnail cell in a wrapping grid and turns mouse and
 * keyboard input into selection, reordering and page edits on the tab. Build makes one bordered
 * cell per page, tagged with its page index, and runs again on the tab's Changed event while the
 * view is loaded. Selection is kept in the tab's SelectedPages set; this view paints it in
 * UpdateSelection and calls tab.Notify after changing it. A drag carries a list of page indexes
 * that the target cell's Drop handler passes to tab.Move.
 */
using System.Windows; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Media; using ZalleTor.Annotations;
namespace Branetec;

/// <summary>Page grid for organizing: drag to reorder, select ranges, and per-page operations.</summary>
public sealed class OrganizeView : ScrollViewer
{
    private readonly DocTab tab;
    private readonly WrapPanel grid = new() { Margin = new Thickness(24) };
    /// <summary>
    /// Fixed end of a Shift-click range; -1 means no anchor yet, so Shift-click then acts like a
    /// plain or Ctrl click.
    /// </summary>
    private int anchor = -1;
    /// <summary>
    /// Page the left button went down on; reset to -1 after a drag so MouseMove starts no second
    /// drag before the next press.
    /// </summary>
    private int dragFrom = -1;
    private Point dragStart;
    /// <summary>
    /// Tab revision at the last full rebuild; -1 forces the first Build to create cells.
    /// </summary>
    private int builtRevision = -1;
    private readonly List<Border> cells = [];
    public OrganizeView(DocTab tab)
    {
        this.tab = tab;
        Background = U.B("Canvas");
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        Content = grid;
        Focusable = true;
        Build();
        // The handler is attached only while loaded, so Build runs only while the view is on
        // screen; Focus lets KeyDown receive Delete and Ctrl+A.
        Loaded += (_, _) => { tab.Changed += Build; Focus(); };
        Unloaded += (_, _) => tab.Changed -= Build;
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Delete && tab.SelectedPages.Count > 0) { tab.DeletePages(tab.SelectedPages.ToList()); e.Handled = true; }
            if (e.Key == Key.A && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            { tab.SelectedPages.Clear(); for (int i = 0; i < tab.PageCount; i++) tab.SelectedPages.Add(i); tab.Notify(); e.Handled = true; }
        };
    }

    private void Build()
    {
        // Only rebuild cells when page content changed; selection highlight is updated separately
        if (builtRevision == tab.Revision && cells.Count == tab.PageCount) { UpdateSelection(); return; }
        builtRevision = tab.Revision;
        grid.Children.Clear();
        cells.Clear();
        var doc = tab.Doc;
        for (int i = 0; i < tab.PageCount; i++)
        {
            // The for variable is shared across iterations, so each closure needs its own copy of
            // the index.
            int page = i;
            var g = doc.Geometry(i);
            // Fits the page into a 150 by 200 box: 595 by 842 gives 212 capped to 200, then w =
            // 141; 842 by 595 gives h = 106 with w kept at 150.
            double w = 150, h = Math.Min(200, w * g.Height / g.Width);
            if (h == 200) w = h * g.Width / g.Height;
            var img = new Image { Width = w, Height = h, Stretch = Stretch.Uniform };
            // The task is not awaited, so cells appear at once and thumbnails fill in later.
            _ = Load(img, doc, i);
            var cell = new Border
            {
                Width = 170, Height = 214,
                Child = new Border { Child = img, Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 6, ShadowDepth = 1, Opacity = 0.4, Direction = 270 } }
            };
            var stack = new StackPanel();
            stack.Children.Add(cell);
            stack.Children.Add(new TextBlock { Text = (i + 1).ToString(), Foreground = U.Dim, FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) });
            var box = new Border { Child = stack, Padding = new Thickness(6), Margin = new Thickness(6), CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(2), Cursor = Cursors.Hand, Tag = page };
            box.MouseLeftButtonDown += (_, e) =>
            {
                dragFrom = page; dragStart = e.GetPosition(this);
                // A double-click leaves organize mode and opens that page; its first click has
                // already selected it.
                if (e.ClickCount == 2) { tab.Organizing = false; AppModel.Shared.Category = null; tab.Go(page); AppModel.Shared.Notify(); }
                else { Click(page); e.Handled = true; }
            };
            box.MouseMove += (_, e) =>
            {
                // The 8-pixel threshold stops plain clicks from starting a drag; dragging a
                // selected page moves the whole selection.
                if (dragFrom == page && e.LeftButton == MouseButtonState.Pressed && (e.GetPosition(this) - dragStart).Length > 8)
                {
                    var pages = tab.SelectedPages.Contains(page) ? tab.SelectedPages.ToList() : [page];
                    var data = new DataObject("branetec-pages", pages);
                    DragDrop.DoDragDrop(box, data, DragDropEffects.Move);
                    // DoDragDrop returns only when the drag ends, so the reset happens after any
                    // drop.
                    dragFrom = -1;
                }
            };
            box.AllowDrop = true;
            box.DragOver += (_, e) => { box.BorderBrush = U.Accent; e.Effects = DragDropEffects.Move; e.Handled = true; };
            // Restores the selection colors that DragOver replaced with the accent border.
            box.DragLeave += (_, _) => UpdateSelection();
            box.Drop += (_, e) =>
            {
                if (e.Data.GetData("branetec-pages") is List<int> pages)
                {
                    // Dropping on the right half inserts after the target: right half of index 3
                    // calls Move(pages, 4).
                    bool after = e.GetPosition(box).X > box.ActualWidth / 2;
                    tab.Move(pages, page + (after ? 1 : 0));
                }
                e.Handled = true;
            };
            box.MouseRightButtonUp += (_, _) => Menu(page);
            cells.Add(box);
            grid.Children.Add(box);
        }
        UpdateSelection();
    }

    private static async Task Load(Image img, ZalleTor.ZDocument doc, int page)
        => img.Source = await Renderer.ThumbAsync(doc, page, 300);

    private void Click(int page)
    {
        var m = Keyboard.Modifiers;
        // Replaces the selection with the inclusive range, for example anchor 2 and click 5
        // selects 2 through 5; the anchor stays put for further Shift-clicks.
        if ((m & ModifierKeys.Shift) != 0 && anchor >= 0)
        {
            tab.SelectedPages.Clear();
            for (int i = Math.Min(anchor, page); i <= Math.Max(anchor, page); i++) tab.SelectedPages.Add(i);
        }
        else if ((m & ModifierKeys.Control) != 0)
        {
            // Remove returns false when the page was absent, which turns this into a toggle.
            if (!tab.SelectedPages.Remove(page)) tab.SelectedPages.Add(page);
            anchor = page;
        }
        else { tab.SelectedPages.Clear(); tab.SelectedPages.Add(page); anchor = page; }
        tab.CurrentPage = page;
        tab.Notify();
    }

    private void UpdateSelection()
    {
        foreach (var box in cells)
        {
            bool sel = tab.SelectedPages.Contains((int)box.Tag);
            box.BorderBrush = sel ? U.Accent : Brushes.Transparent;
            box.Background = sel ? U.Solid(0x22ED2E40) : Brushes.Transparent;
        }
    }

    private void Menu(int page)
    {
        // Right-clicking an unselected page selects it first, so the menu acts on what was
        // clicked.
        if (!tab.SelectedPages.Contains(page)) Click(page);
        // Snapshot of targets taken when the menu opens, used by the multi-page actions.
        var targets = tab.SelectedPages.ToList();
        var m = new ContextMenu();
        void Add(string t, Action a) { var it = new MenuItem { Header = t }; it.Click += (_, _) => a(); m.Items.Add(it); }
        Add("Rotate right", () => tab.Rotate(targets, 90));
        Add("Rotate left", () => tab.Rotate(targets, -90));
        // Duplicate and both insert items use the clicked page rather than the selection.
        Add("Duplicate", () => tab.Duplicate(page));
        Add("Insert blank page after", () => tab.InsertBlank(page + 1));
        Add("Insert from file after...", () => Actions.InsertFromFile(tab, page + 1));
        Add("Extract to new tab", () => Actions.Extract(tab, targets));
        m.Items.Add(new Separator());
        Add(targets.Count > 1 ? $"Delete {targets.Count} pages" : "Delete page", () => tab.DeletePages(targets));
        m.IsOpen = true;
    }
}
