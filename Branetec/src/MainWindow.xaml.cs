/*
 * Builds the main window's entire interface in code. A fixed frame holds the top bar, status bar,
 * left tools sidebar, center page area, right panel and glyph rail, with a toast and a busy
 * overlay layered above them. The shared AppModel drives everything through its Changed, Toast and
 * Busy events. Refresh compares a fingerprint of structural state and rebuilds every region only
 * when that fingerprint differs; otherwise it rebuilds just the top bar, the selection-dependent
 * panels and the status bar. A second subscription to the active tab's own Changed event handles
 * edits, dirty flips and page moves, and PageView instances are cached per tab id so switching
 * tabs does not recreate them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
namespace Branetec;

public partial class MainWindow : Window
{
    /// <summary>
    /// The single shared model that every handler in this window reads and writes.
    /// </summary>
    readonly AppModel app = AppModel.Shared;

    // Persistent chrome so toggling the tools panel or inspector does NOT tear down the page
    readonly DockPanel root = new();
    /// <summary>
    /// The border stays in the tree permanently; BuildTopBar only replaces its Child on each call.
    /// </summary>
    readonly Border topBar = new() { Height = 46, Background = U.Chrome, BorderBrush = U.LineBrush, BorderThickness = new Thickness(0, 0, 0, 1) };
    readonly Border statusBar = new() { Height = 34, Background = U.Chrome, BorderBrush = U.LineBrush, BorderThickness = new Thickness(0, 1, 0, 0) };
    readonly Grid body = new();
    /// <summary>
    /// Fixed width; BuildSidebar toggles its visibility and swaps in a fresh ToolsSidebar as Child.
    /// </summary>
    readonly Border sidebarHost = new() { Width = 276, Background = U.Panel, BorderBrush = U.LineBrush, BorderThickness = new Thickness(0, 0, 1, 0) };
    readonly Grid center = new();
    /// <summary>
    /// No width here; BuildRight sets it each time, 350 for the AI panel and 286 for every other
    /// panel.
    /// </summary>
    readonly Border rightHost = new() { Background = U.Panel, BorderBrush = U.LineBrush, BorderThickness = new Thickness(1, 0, 0, 0) };
    readonly Border rail = new() { Width = 48, Background = U.Chrome, BorderBrush = U.LineBrush, BorderThickness = new Thickness(1, 0, 0, 0) };
    /// <summary>
    /// Not hit-testable, so a visible toast never blocks clicks on the page underneath. ShowToast
    /// fills and shows it, and toastTimer collapses it again.
    /// </summary>
    readonly Border toast = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new Thickness(0, 0, 0, 54), CornerRadius = new CornerRadius(18), Padding = new Thickness(16, 10, 16, 10),
        Visibility = Visibility.Collapsed, IsHitTestVisible = false
    };
    /// <summary>
    /// Has a background and is added last to the frame grid, so while visible it covers the whole
    /// window and takes the mouse input meant for the controls beneath.
    /// </summary>
    readonly Grid busy = new() { Visibility = Visibility.Collapsed, Background = new SolidColorBrush(Color.FromArgb(96, 0, 0, 0)) };
    readonly TextBlock busyLabel = new() { FontSize = 13, FontWeight = FontWeights.Medium, Foreground = U.Text, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) };
    readonly ProgressBar busyBar = new() { Width = 220, Height = 6, IsIndeterminate = true, Foreground = U.Accent, Background = U.Panel2, BorderThickness = new Thickness(0) };
    /// <summary>
    /// PageView cache keyed by tab id. BuildCenter adds entries lazily and drops those whose id no
    /// longer matches any tab in app.Tabs.
    /// </summary>
    readonly Dictionary<Guid, PageView> views = new();
    readonly DispatcherTimer toastTimer = new();
    /// <summary>
    /// The one tab whose Changed event is currently wired to OnTabChanged; Refresh moves the
    /// subscription whenever app.Active changes.
    /// </summary>
    DocTab? hookedTab;
    /// <summary>
    /// Last structural fingerprint seen by Refresh. A real fingerprint always contains '|'
    /// separators, so it can never match the empty value Rebuild stores here.
    /// </summary>
    string structureKey = "";
    /// <summary>
    /// Page number the right panel was last built for, or -1 when no document was active; compared
    /// in RefreshPanelsForSelection.
    /// </summary>
    int shownPage = -1;
    /// <summary>
    /// Selected annotation at the time the sidebar was last built; compared in
    /// RefreshPanelsForSelection.
    /// </summary>
    int? shownField;
    /// <summary>
    /// Dirty flag last seen by OnTabChanged. It is not reset when the active tab switches, so a
    /// newly hooked tab's first notification may count as a change.
    /// </summary>
    bool lastDirty;
    /// <summary>
    /// Revision last seen by OnTabChanged; a different value means the document content changed.
    /// </summary>
    int lastRevision = -1;
    /// <summary>
    /// Scroll offset of the tab strip. TabStrip creates a new ScrollViewer on every top-bar
    /// rebuild, so this value carries the position over and is restored on Loaded.
    /// </summary>
    double tabOffset;
    /// <summary>
    /// Id of the tab most recently auto-scrolled into view; a tab switch is detected by comparing
    /// it with the active id.
    /// </summary>
    Guid? revealedTab;
    /// <summary>
    /// Id still waiting to be scrolled into view. Wheel and arrow scrolling clear it, so a manual
    /// scroll is not pulled back to the active tab.
    /// </summary>
    Guid? revealPending;

    /// <summary>
    /// Native window attribute call, used only by DarkTitleBar.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    /// <summary>
    /// Assembles the fixed layout once, wires model and window events, then calls Refresh to fill
    /// in every region.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();

        // All three children share one grid cell, and later children draw on top. The order
        // therefore puts the toast above the UI and the busy overlay above both.
        var frame = new Grid();
        frame.Children.Add(root);
        frame.Children.Add(toast);
        frame.Children.Add(busy);
        Content = frame;
        // Top and bottom bars are docked and added before body, so body, as the DockPanel's last
        // child, fills the space that remains.
        DockPanel.SetDock(topBar, Dock.Top);
        DockPanel.SetDock(statusBar, Dock.Bottom);
        root.Children.Add(topBar);
        root.Children.Add(statusBar);
        root.Children.Add(body);

        // Auto-width columns shrink to nothing when their host is collapsed, so hiding a panel
        // lets the star column give the page the freed width.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // sidebar
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // page
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // panel
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // rail
        Grid.SetColumn(sidebarHost, 0);
        Grid.SetColumn(center, 1);
        Grid.SetColumn(rightHost, 2);
        Grid.SetColumn(rail, 3);
        body.Children.Add(sidebarHost);
        body.Children.Add(center);
        body.Children.Add(rightHost);
        body.Children.Add(rail);
        center.Background = U.B("Canvas");

        busy.Children.Add(new Border
        {
            Background = U.Panel, CornerRadius = new CornerRadius(14), Padding = new Thickness(28),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    busyBar,
                    busyLabel
                }
            }
        });

        // Every model change goes through Refresh, which decides itself how much of the window to
        // rebuild.
        app.Changed += Refresh;
        app.Toast += ShowToast;
        // Dispatcher.Invoke runs the update on the window's thread whichever thread raises Busy. A
        // null label hides the overlay. A null progress value shows an indeterminate bar, while a
        // number is a fraction of 1, so 0.4 fills 40%.
        app.Busy += (label, p) => Dispatcher.Invoke(() =>
        {
            busy.Visibility = label == null ? Visibility.Collapsed : Visibility.Visible;
            busyLabel.Text = label ?? "";
            busyBar.IsIndeterminate = p is null;
            if (p is double v) { busyBar.Maximum = 1; busyBar.Value = v; }
        });
        // One-shot: the timer stops itself after collapsing the toast, and ShowToast restarts it.
        toastTimer.Tick += (_, _) => { toastTimer.Stop(); toast.Visibility = Visibility.Collapsed; };
        Drop += OnDrop;
        PreviewKeyDown += OnKey;
        // The close is cancelled while a long operation runs, or when ConfirmQuit returns false.
        Closing += (_, e) => { if (app.IsBusy || !app.ConfirmQuit()) e.Cancel = true; };
        // The native window handle exists only from SourceInitialized onward, so the title bar
        // attribute cannot be set earlier in the constructor.
        SourceInitialized += (_, _) => DarkTitleBar();
        Refresh();
    }

    /// <summary>Re-render everything. Cheap to call; the heavy per-page work is cached in PageView.</summary>
    void Refresh()
    {
        // The subscription moves before anything is built, so OnTabChanged never reacts to a tab
        // that is no longer active.
        if (!ReferenceEquals(hookedTab, app.Active))
        {
            if (hookedTab != null) hookedTab.Changed -= OnTabChanged;
            hookedTab = app.Active;
            if (hookedTab != null) hookedTab.Changed += OnTabChanged;
        }
        var t = app.Active;
        // Covers which tab is active, tool category, right panel, tools-panel and read-mode flags,
        // organize mode, tab and recents counts, and each tab's title plus dirty flag. Opening a
        // panel or renaming a tab changes the string and forces a full rebuild. Scrolling or
        // selecting does not.
        var fingerprint = $"{t?.Id}|{app.Category}|{app.RightPanel}|{app.ShowToolsPanel}|{app.ReadMode}|{t?.Organizing}|{app.Tabs.Count}|{app.Recents.Count}|{string.Join(",", app.Tabs.Select(x => x.Title + x.IsDirty))}";
        if (fingerprint != structureKey)
        {
            structureKey = fingerprint;
            BuildTopBar();
            BuildCenter();
            BuildSidebar();
            BuildRight();
            BuildRail();
            Title = t == null ? "Branetec" : t.Title + (t.IsDirty ? " *" : "") + " - Branetec";
        }
        else
        {
            // The top bar is rebuilt even on the cheap path because undo and redo names, and the
            // AI button highlight, can change without altering the fingerprint.
            BuildTopBar();
            RefreshPanelsForSelection();
        }
        // The status bar is rebuilt on every refresh, whichever path was taken.
        BuildStatus();
    }

    /// <summary>Selection-driven panels (Properties for a marked-up page, Prepare Form's field inspector) read
    /// state that changes without a structural fingerprint change. Without this, switching pages while such a
    /// panel is open leaves it showing the last page you happened to have generated it for.</summary>
    void RefreshPanelsForSelection()
    {
        var t = app.Active;
        if (t == null) return;
        // shownPage and shownField are the values recorded when BuildRight and BuildSidebar last
        // ran, so each panel is rebuilt only when its selection actually moved.
        if (app.RightPanel == RightPanel.Properties && t.CurrentPage != shownPage) BuildRight();
        if (app.Category == ToolCategory.PrepareForm && t.SelectedAnnot != shownField) BuildSidebar();
    }

    /// <summary>
    /// Handles the active tab's own Changed event. It rebuilds only the regions that tab's state
    /// affects and leaves the center PageView alone unless organize mode flipped.
    /// </summary>
    void OnTabChanged()
    {
        var t = app.Active;
        if (t == null) return;
        // The title is refreshed on every notification because the tab title or dirty flag may
        // have changed.
        Title = t.Title + (t.IsDirty ? " *" : "") + " - Branetec";
        if (t.IsDirty != lastDirty)
        {
            lastDirty = t.IsDirty;
            BuildTopBar();
        }
        if (t.Revision != lastRevision)
        {
            // content changed (page marked up, undo, saved)
            lastRevision = t.Revision;
            BuildTopBar();
            // These panels render document content, so they are rebuilt after an edit. Search is
            // not listed, so an open search panel keeps its state across edits.
            if (app.RightPanel is RightPanel.Thumbnails or RightPanel.Bookmarks or RightPanel.Comments or RightPanel.AI or RightPanel.Properties)
                BuildRight();
            // These sidebar categories show content that can depend on the document's annotations.
            if (app.Category is ToolCategory.PrepareForm or ToolCategory.Stamps)
                BuildSidebar();
        }
        RefreshPanelsForSelection();
        // Compares the organize flag with what is actually displayed, namely whether the first
        // center child is an OrganizeView, and rebuilds the center only when they disagree.
        if (t.Organizing != (center.Children.Count > 0 && center.Children[0] is OrganizeView)) BuildCenter();
        BuildStatus();
    }

    /// <summary>
    /// Clearing the stored fingerprint makes the next comparison fail, so Refresh takes the full
    /// rebuild path.
    /// </summary>
    public void Rebuild() { structureKey = ""; Refresh(); }

    // ---- Top bar -----------------------------------------------------------------------------

    void BuildTopBar()
    {
        // A fresh row is built on every call and replaces the previous Child of topBar.
        var row = new DockPanel { LastChildFill = true, Margin = new Thickness(10, 0, 10, 0) };

        // Left: brand + Home
        var left = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var logo = U.BranetecLogo(22);
        logo.ToolTip = "Branetec " + AppModel.VersionText;
        left.Children.Add(logo);
        left.Children.Add(new TextBlock { Text = "Branetec", FontSize = 14.5, FontWeight = FontWeights.Heavy, Foreground = U.Text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 12, 0), ToolTip = "Branetec " + AppModel.VersionText });
        // Home is active when no document is, and it gets no close action, so it has no close
        // button.
        left.Children.Add(TabChip("Home", Ic.Home, app.Active == null, false, () => app.Activate(null), null));
        DockPanel.SetDock(left, Dock.Left);
        row.Children.Add(left);

        // Right: actions + AI + open  (added BEFORE the tab strip so the strip — the only element that
        // readily shrinks — can't squeeze these out when tabs outnumber the width)
        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var t = app.Active;
        if (t != null)
        {
            // The tooltip names the action that would be undone. The button is disabled when there
            // is nothing to undo; the same applies to redo below.
            var undoBtn = U.IconButton(Ic.Undo, t.UndoName != null ? "Undo " + t.UndoName + " (Ctrl+Z)" : "Undo (Ctrl+Z)", t.Undo, 30);
            undoBtn.IsEnabled = t.UndoName != null;
            undoBtn.Refresh();
            var redoBtn = U.IconButton(Ic.Redo, t.RedoName != null ? "Redo " + t.RedoName + " (Ctrl+Y)" : "Redo (Ctrl+Y)", t.Redo, 30);
            redoBtn.IsEnabled = t.RedoName != null;
            redoBtn.Refresh();
            right.Children.Add(undoBtn);
            right.Children.Add(redoBtn);
            right.Children.Add(new Border { Width = 1, Height = 18, Background = U.LineBrush, Margin = new Thickness(6, 0, 6, 0) });
            right.Children.Add(U.IconButton(Ic.Save, "Save (Ctrl+S)", () => app.Save(t), 30));
            right.Children.Add(U.IconButton(Ic.Print, "Print (Ctrl+P)", () => Printing.Print(t), 30));
            right.Children.Add(U.IconButton(Ic.Search, "Search (Ctrl+F)", () => TogglePanel(RightPanel.Search), 30, next: () => app.RightPanel == RightPanel.Search));
            // The background is filled with the brand color while the AI panel is open, giving the
            // button its on-state.
            var ai = new Button { Style = (Style)FindResource("FlatButton"), Margin = new Thickness(6, 0, 6, 0), Padding = new Thickness(0) };
            ai.Content = new Border
            {
                CornerRadius = new CornerRadius(14), BorderBrush = U.Brand, BorderThickness = new Thickness(1),
                Background = app.RightPanel == RightPanel.AI ? U.Brand : U.Panel2,
                Padding = new Thickness(10, 4, 12, 4),
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        new TextBlock { Text = "✦", FontSize = 12, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center },
                        new TextBlock { Text = "AI Assistant", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, Margin = new Thickness(6, 0, 0, 0) }
                    }
                }
            };
            ai.ToolTip = "Ask questions about this document with the local AI";
            ai.Click += (_, _) => TogglePanel(RightPanel.AI);
            right.Children.Add(ai);
        }
        // Open is added outside the null check, so it appears on Home as well.
        right.Children.Add(U.Primary("Open", app.OpenDialog));
        DockPanel.SetDock(right, Dock.Right);
        row.Children.Add(right);

        // Added last so the DockPanel gives it whatever width is left between the docked left and
        // right groups.
        row.Children.Add(TabStrip());

        topBar.Child = row;
    }

    /// <summary>
    /// Builds a new tab strip for each top-bar rebuild. Local state and nested functions keep the
    /// scroll offset, the arrow visibility, the edge fade and the auto-reveal of the active tab in
    /// step with one another.
    /// </summary>
    FrameworkElement TabStrip()
    {
        // Tabs live in a scrolling host sized to the space that actually remains, with arrows and an
        // all-tabs menu once they overflow.
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        FrameworkElement? activeChip = null;
        foreach (var tt in app.Tabs)
        {
            var chip = TabChip(tt.Title, Ic.Document, app.Active == tt, tt.IsDirty, () => app.Activate(tt), () => app.Close(tt));
            if (app.Active == tt) activeChip = chip;   // remembered so it can be scrolled into view once laid out
            tabs.Children.Add(chip);
        }
        var grid = new Grid { Margin = new Thickness(4, 0, 8, 0), ClipToBounds = true };
        // Columns: previous arrow, the star-sized scroll area, next arrow and the all-tabs button.
        foreach (var w in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = w });

        // CanContentScroll is false, so offsets are in pixels rather than whole items, which the
        // chip-bounds math in MakeVisible relies on.
        var sv = new ScrollViewer { Content = tabs, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, CanContentScroll = false, Focusable = false };
        var prev = U.IconButton(Ic.ChevronLeft, "Show earlier tabs", () => ScrollBy(-1), 24);
        var next = U.IconButton(Ic.ChevronRight, "Show later tabs", () => ScrollBy(1), 24);
        IconBtn? all = null;
        // Declared first and assigned after, so the click lambda can capture the button itself as
        // the menu's anchor.
        all = U.IconButton(Ic.ChevronDown, "All open tabs", () => TabMenu(all!), 24);
        // Both arrows start collapsed; Sync shows them once it measures an overflow.
        prev.Visibility = next.Visibility = Visibility.Collapsed;
        // The all-tabs menu is offered only when two or more documents are open.
        all.Visibility = app.Tabs.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        all.Margin = new Thickness(2, 0, 0, 0);
        Grid.SetColumn(prev, 0);
        Grid.SetColumn(sv, 1);
        Grid.SetColumn(next, 2);
        Grid.SetColumn(all, 3);
        grid.Children.Add(prev);
        grid.Children.Add(sv);
        grid.Children.Add(next);
        grid.Children.Add(all);

        // Scroll and size events can fire before the viewer is loaded, so Sync and the size
        // handler do nothing until this flag is set.
        bool loaded = false;
        bool revealAgain = false;
        sv.ScrollChanged += (_, _) => Sync();
        // Wheel delta is subtracted, so one notch down (Delta -120) moves the strip 120 px to the
        // right. The offset is clamped to the scrollable range, and any pending reveal is
        // cancelled so it does not fight the user.
        sv.PreviewMouseWheel += (_, e) =>
        {
            revealPending = null;
            sv.ScrollToHorizontalOffset(Math.Clamp(sv.HorizontalOffset - e.Delta, 0, sv.ScrollableWidth));
            e.Handled = true;
        };
        // Resizing can uncover or hide the active tab, so it is revealed again and the arrows and
        // fade are recomputed.
        grid.SizeChanged += (_, _) => { if (!loaded) return; MakeVisible(); Sync(); };
        sv.Loaded += (_, _) =>
        {
            loaded = true;
            // The old offset is restored first, and UpdateLayout makes the measurements current
            // before MakeVisible reads chip bounds.
            sv.ScrollToHorizontalOffset(tabOffset);
            sv.UpdateLayout();
            var current = app.Active?.Id;
            // A reveal is scheduled only when the active tab differs from the last revealed one.
            // Switching tabs scrolls to the new tab, while rebuilds for the same tab keep the
            // user's scroll position.
            if (current != revealedTab) { revealedTab = current; revealPending = current; }
            if (revealPending != null && revealPending == current) MakeVisible();
            Sync();
        };

        // When the arrows appear or disappear the available width changes, so the reveal repeats and the
        // active tab never stays under controls that weren't there when it was first scrolled into view.
        void Sync()
        {
            // Runs on every ScrollChanged and on resize. It records the offset, shows or hides the
            // arrows, finishes a pending reveal and updates the edge fade.
            if (!loaded) return;
            if (revealAgain)
            {
                revealAgain = false;
                MakeVisible();
            }
            tabOffset = sv.HorizontalOffset;
            // Width the scroll area can have when the arrows are hidden: the grid width minus the
            // all-tabs button and its 2 px margin. Tabs wider than that by more than half a pixel
            // count as overflowing.
            var left = grid.ActualWidth - (all.Visibility == Visibility.Visible ? all.ActualWidth + 2 : 0);
            var overflow = tabs.ActualWidth > left + 0.5;
            var show = overflow ? Visibility.Visible : Visibility.Collapsed;
            // Showing or hiding the arrows changes the viewport width, so the method stops here.
            // The resulting layout pass calls Sync again, and revealAgain makes that call
            // re-reveal the active tab.
            if (prev.Visibility != show)
            {
                prev.Visibility = next.Visibility = show;
                revealAgain = activeChip != null && app.Active?.Id == revealedTab;
                return;
            }
            // While a reveal is pending, each Sync retries it. If the strip had to move, the next
            // ScrollChanged finishes the work; once no move is needed, the pending id is cleared.
            if (revealPending is { } target && target == app.Active?.Id && activeChip != null)
            {
                if (MakeVisible()) return;
                revealPending = null;
            }

            // Half-pixel tolerance keeps rounding in the offset from leaving an arrow enabled at
            // the very end.
            bool atStart = sv.HorizontalOffset <= 0.5;
            bool atEnd = sv.HorizontalOffset >= sv.ScrollableWidth - 0.5;
            prev.IsEnabled = !atStart; prev.Opacity = atStart ? 0.35 : 1; prev.Refresh();
            next.IsEnabled = !atEnd; next.Opacity = atEnd ? 0.35 : 1; next.Refresh();
            var w = sv.ActualWidth;
            if (!overflow || w <= 0) { sv.OpacityMask = null; return; }
            // Fade width is at most 28 px and at most a quarter of the viewport, expressed as a
            // fraction. At 400 px this gives 28/400 = 0.07; at 80 px it gives 20/80 = 0.25.
            var fade = Math.Min(28.0, w / 4) / w;
            var mask = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            // An edge turns transparent only when more tabs are hidden beyond it; at the start or
            // end that edge stays opaque.
            mask.GradientStops.Add(new GradientStop(atStart ? Colors.Black : Colors.Transparent, 0));
            mask.GradientStops.Add(new GradientStop(Colors.Black, fade));
            mask.GradientStops.Add(new GradientStop(Colors.Black, 1 - fade));
            mask.GradientStops.Add(new GradientStop(atEnd ? Colors.Black : Colors.Transparent, 1));
            sv.OpacityMask = mask;
        }
        // Scrolls the active tab into view with a little margin; returns whether it had to move.
        bool MakeVisible()
        {
            // The chip may no longer be inside this strip's panel after a rebuild, and in that
            // case nothing is scrolled.
            if (activeChip == null || !activeChip.IsDescendantOf(tabs)) return false;
            // Bounds are in the panel's coordinates, which equal scroll offsets because scrolling
            // is in pixels.
            var at = activeChip.TransformToAncestor(tabs).TransformBounds(new Rect(activeChip.RenderSize));
            double target = sv.HorizontalOffset;
            // A chip cut off on the left is brought in with 24 px to spare. One cut off on the
            // right ends 24 px inside the viewport, with 1 px tolerance. Example: viewport 300,
            // offset 0, chip at 350–450 gives target 450 − 300 + 24 = 174, capped at
            // ScrollableWidth.
            if (at.Left < sv.HorizontalOffset) target = Math.Max(0, at.Left - 24);
            else if (at.Right > sv.HorizontalOffset + sv.ViewportWidth - 1) target = Math.Min(sv.ScrollableWidth, at.Right - sv.ViewportWidth + 24);
            if (Math.Abs(target - sv.HorizontalOffset) < 0.5) return false;
            // Stored at once so a rebuild before the ScrollChanged event still restores the new
            // position.
            tabOffset = target;
            sv.ScrollToHorizontalOffset(target);
            return true;
        }
        void ScrollBy(int dir)
        {
            revealPending = null;
            // Each arrow click moves 80% of the viewport, but never less than 80 px. A 500 px
            // viewport moves by 400 px, clamped to the scrollable range.
            sv.ScrollToHorizontalOffset(Math.Clamp(sv.HorizontalOffset + dir * Math.Max(80, sv.ViewportWidth * 0.8), 0, sv.ScrollableWidth));
        }
        return grid;
    }

    // A flat, scannable list of every open document — the escape hatch when more tabs are open than fit.
    void TabMenu(FrameworkElement anchor)
    {
        // Builds one check-marked entry with its title trimmed at 360 px, so long file names
        // cannot widen the menu indefinitely.
        MenuItem Item(string title, bool active, Action pick)
        {
            var item = new MenuItem
            {
                Header = new TextBlock { Text = title, MaxWidth = 360, TextTrimming = TextTrimming.CharacterEllipsis },
                IsChecked = active
            };
            item.Click += (_, _) => pick();
            return item;
        }
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        menu.Items.Add(Item("Home", app.Active == null, () => app.Activate(null)));
        menu.Items.Add(new Separator());
        foreach (var t in app.Tabs)
        {
            // Unsaved documents get a trailing bullet in the menu, matching the dot shown on their
            // chips.
            menu.Items.Add(Item((t.IsDirty ? t.Title + "  •" : t.Title), ReferenceEquals(app.Active, t), () => app.Activate(t)));
        }
        menu.IsOpen = true;
    }

    /// <summary>Ctrl+Tab / Ctrl+Shift+Tab: cycle tabs, wrapping, with Home as a stop of its own —
    /// the same ring both directions, so previous is always the mirror of next.</summary>
    public void CycleTab(int dir)
    {
        // Positions form a ring of tabs plus one: 0 is Home, and k is Tabs[k-1].
        var n = app.Tabs.Count + 1; // plus Home
        var pos = ((app.Active == null ? 0 : app.Tabs.IndexOf(app.Active) + 1) + dir) % n;
        // C# % keeps the sign of the left operand, so this second step maps a negative position
        // back into range. With 3 tabs (n = 4), going back from Home gives (0 − 1) % 4 = −1, then
        // (−1 + 4) % 4 = 3, the last tab. Going forward from the last tab gives 4 % 4 = 0, Home.
        var normalized = (pos + n) % n;
        app.Activate(normalized == 0 ? null : app.Tabs[normalized - 1]);
    }

    /// <summary>
    /// Builds one tab chip wrapped in a grid so the active tab can carry an underline. It returns
    /// the wrapper, which is also what TabStrip stores as activeChip.
    /// </summary>
    FrameworkElement TabChip(string title, string glyph, bool active, bool dirty, Action select, Action? close)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(U.Icon(glyph, 11, active ? U.Accent : U.Dim));
        content.Children.Add(new TextBlock { Text = title, FontSize = 12, FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal, Foreground = active ? U.Text : U.Dim, Margin = new Thickness(6, 0, 6, 0), MaxWidth = 170, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
        if (close != null)
        {
            var closeBtn = U.IconButton(Ic.Close, "Close (Ctrl+W)", close, 18);
            if (dirty)
            {
                // unsaved-changes dot that swaps to the close X on hover (no dot for the non-closable Home)
                var dot = new Ellipse { Width = 7, Height = 7, Fill = U.Text, Margin = new Thickness(5, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center };
                var stack = new Grid { Width = 18 };
                stack.Children.Add(dot);
                stack.Children.Add(closeBtn);
                // At opacity 0 the button still receives input, so clicking where the dot sits
                // still closes the tab.
                closeBtn.Opacity = 0;
                stack.MouseEnter += (_, _) => { closeBtn.Opacity = 1; dot.Visibility = Visibility.Hidden; };
                stack.MouseLeave += (_, _) => { closeBtn.Opacity = 0; dot.Visibility = Visibility.Visible; };
                content.Children.Add(stack);
            }
            else content.Children.Add(closeBtn);
        }

        var chip = new Border
        {
            Child = content, Padding = new Thickness(10, 0, 6, 0), Height = 30, Margin = new Thickness(0, 0, 4, 0),
            CornerRadius = new CornerRadius(7),
            Background = active ? U.Panel2 : Brushes.Transparent,
            Cursor = Cursors.Hand
        };
        var wrap = new Grid();
        wrap.Children.Add(chip);
        // Active tabs get a 2 px brand-colored underline inset 8 px from each side.
        if (active) wrap.Children.Add(new Border { Height = 2, CornerRadius = new CornerRadius(1), Background = U.Brand, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(8, 0, 8, 0) });
        // A release on a text block whose font family name contains either marker, meaning a
        // glyph, is ignored. Any other release on the chip calls select.
        chip.MouseLeftButtonUp += (_, e) => { if (e.OriginalSource is not TextBlock { FontFamily.Source: var s } || (!s.Contains("Icons") && !s.Contains("MDL2"))) select(); };
        // Hover tint applies only to inactive chips, so the active background is never
        // overwritten.
        chip.MouseEnter += (_, _) => { if (!active) chip.Background = U.Solid(0x12FFFFFF); };
        chip.MouseLeave += (_, _) => { if (!active) chip.Background = Brushes.Transparent; };
        return wrap;
    }

    // ---- Center: page view + quick annotate overlay --------------------------------------------

    void BuildCenter()
    {
        // Cleared on every call. A cached PageView is only detached, not discarded, so its cached
        // page rendering survives.
        center.Children.Clear();
        var t = app.Active;
        if (t == null)
        {
            center.Children.Add(new HomeView());
            return;
        }
        if (t.Organizing)
        {
            // A new OrganizeView is created each time organize mode is shown; only PageViews are
            // cached.
            center.Children.Add(new OrganizeView(t));
            return;
        }
        if (!views.TryGetValue(t.Id, out var view))
        {
            view = new PageView(t);
            views[t.Id] = view;
        }
        // drop views of closed tabs
        foreach (var id in views.Keys.Where(id => app.Tabs.All(x => x.Id != id)).ToList())
            views.Remove(id);
        // The page view goes in first so the quick toolbar added below draws on top of it.
        center.Children.Add(view);

        // Read mode hides the floating annotate palette along with the side panels.
        if (!app.ReadMode)
        {
            var quick = QuickToolbar(t);
            quick.HorizontalAlignment = HorizontalAlignment.Left;
            quick.VerticalAlignment = VerticalAlignment.Top;
            quick.Margin = new Thickness(12, 12, 0, 0);
            center.Children.Add(quick);
        }
    }

    /// <summary>
    /// Null when no document is active, or when the active tab has no cached view yet, for example
    /// one opened straight into organize mode.
    /// </summary>
    public PageView? ActiveView => app.Active != null && views.TryGetValue(app.Active.Id, out var v) ? v : null;

    /// <summary>The floating annotate palette shown over the page.</summary>
    FrameworkElement QuickToolbar(DocTab t)
    {
        var col = new StackPanel();
        // Picking a tool also clears the selected annotation and notifies the tab, so views and
        // panels bound to the tool update.
        foreach (var tool in new[] { Tool.Select, Tool.Hand, Tool.Highlight, Tool.Note, Tool.Text, Tool.Draw, Tool.Rectangle, Tool.EditText })
            col.Children.Add(U.IconButton(ToolInfo.Glyph(tool), ToolInfo.Title(tool), () => { t.Tool = tool; t.SelectedAnnot = null; t.Notify(); }, 32, next: () => t.Tool == tool));
        col.Children.Add(new Border { Height = 1, Width = 24, Background = U.LineBrush, Margin = new Thickness(0, 3, 0, 3) });
        col.Children.Add(U.IconButton(Ic.Signature, "Sign", () => Dialogs.Signature(t), 32));
        // Stamp does not act on the page directly; it switches the tools sidebar to the stamps
        // category.
        col.Children.Add(U.IconButton(Ic.Stamp, "Stamp", () => app.Select(ToolCategory.Stamps), 32));
        return new Border
        {
            Child = col, Padding = new Thickness(5), CornerRadius = new CornerRadius(12),
            Background = U.Solid(0xF5252529), BorderBrush = U.LineBrush, BorderThickness = new Thickness(1),
            Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 3, Opacity = 0.4, Direction = 270 }
        };
    }

    // ---- Left sidebar tools --------------------------------------------------------------------

    void BuildSidebar()
    {
        // Visible only outside read mode, with the tools panel turned on and a document open.
        var show = !app.ReadMode && app.ShowToolsPanel && app.Active != null;
        sidebarHost.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // Recorded even when the sidebar is hidden, so RefreshPanelsForSelection compares against
        // the current state.
        shownField = app.Active?.SelectedAnnot;
        // Content is rebuilt only when shown; while collapsed the previous Child simply stays in
        // place.
        if (show) sidebarHost.Child = ToolsSidebar.Build(this);
    }

    void BuildRight()
    {
        var show = !app.ReadMode && app.Active != null && app.RightPanel != null;
        rightHost.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // Recorded on every call, including when hidden, so later page comparisons start from the
        // current page.
        shownPage = app.Active?.CurrentPage ?? -1;
        if (show)
        {
            rightHost.Width = app.RightPanel == RightPanel.AI ? 350 : 286;
            rightHost.Child = RightPanels.Build(this, app.Active!, app.RightPanel!.Value);
        }
    }

    /// <summary>The thin glyph rail along the right edge, shown while a document is open.</summary>
    void BuildRail()
    {
        var show = !app.ReadMode && app.Active != null;
        rail.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;
        var col = new DockPanel { Margin = new Thickness(0, 10, 0, 10) };
        // The toggle is docked and added first so the panel-button stack fills the space above it.
        var toggle = U.IconButton(Ic.Sidebar, "Show or hide tools panel", () => { app.ShowToolsPanel = !app.ShowToolsPanel; app.Notify(); }, 32);
        DockPanel.SetDock(toggle, Dock.Bottom);
        col.Children.Add(toggle);
        var stack = new StackPanel();
        foreach (var (p, glyph, tip) in new[]
        {
            (RightPanel.Thumbnails, Ic.Grid, "Pages"), (RightPanel.Bookmarks, Ic.Bookmark, "Bookmarks"),
            (RightPanel.Comments, Ic.Comment, "Comments"), (RightPanel.Search, Ic.Search, "Search"),
            (RightPanel.Properties, Ic.Info, "Properties"), (RightPanel.AI, Ic.Sparkle, "AI Assistant")
        })
        {
            // Each button toggles its own panel, so clicking the open panel's button closes it.
            var btn = U.IconButton(glyph, tip, () => TogglePanel(p), 32, next: () => app.RightPanel == p);
            btn.Margin = new Thickness(0, 0, 0, 6);
            stack.Children.Add(btn);
        }
        col.Children.Add(stack);
        rail.Child = col;
    }

    public void TogglePanel(RightPanel p)
    {
        // Choosing the panel already open sets null, which closes it; Notify then triggers the
        // structural refresh.
        app.RightPanel = app.RightPanel == p ? null : p;
        app.Notify();
    }

    // ---- Status bar (page navigation + zoom) ---------------------------------------------------

    void BuildStatus()
    {
        var t = app.Active;
        if (t == null)
        {
            statusBar.Visibility = Visibility.Collapsed;
            return;
        }
        statusBar.Visibility = Visibility.Visible;
        var row = new DockPanel { Margin = new Thickness(12, 0, 12, 0) };

        var nav = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Pages are zero-based internally, so the box shows CurrentPage + 1.
        nav.Children.Add(U.IconButton(Ic.First, "First page", () => t.Go(0), 24));
        nav.Children.Add(U.IconButton(Ic.ChevronLeft, "Previous page", () => t.Go(t.CurrentPage - 1), 24));
        var pageBox = new TextBox
        {
            Text = (t.CurrentPage + 1).ToString(), Width = 40, Height = 22, Padding = new Thickness(2, 0, 2, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center, FontSize = 11.5,
            Margin = new Thickness(4, 0, 4, 0)
        };
        pageBox.KeyDown += (_, e) =>
        {
            // Only Enter commits, and text that is not a whole number is ignored. Typing 5 calls
            // Go(4).
            if (e.Key == Key.Enter && int.TryParse(pageBox.Text, out var p))
                t.Go(p - 1);
        };
        nav.Children.Add(pageBox);
        nav.Children.Add(new TextBlock { Text = $"of {t.PageCount}", Foreground = U.Dim, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
        nav.Children.Add(U.IconButton(Ic.ChevronRight, "Next page", () => t.Go(t.CurrentPage + 1), 24));
        nav.Children.Add(U.IconButton(Ic.Last, "Last page", () => t.Go(t.PageCount - 1), 24));
        nav.Children.Add(new Border { Width = 1, Height = 16, Background = U.LineBrush, Margin = new Thickness(10, 0, 10, 0) });
        nav.Children.Add(new TextBlock { Text = ToolInfo.Title(t.Tool), Foreground = U.Accent, FontSize = 11, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        // The lock glyph is drawn from the icon font and appears only for documents with
        // restricted security.
        if (t.Security.Restricted)
            nav.Children.Add(new TextBlock { Text = "  " + Ic.Lock, FontFamily = U.IconFont, Foreground = U.Dim, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Secured: the owner restricts some changes" });
        // The stop button appears only while text-to-speech is running.
        if (app.Speaking)
        {
            var stop = U.Secondary("Stop reading", app.ToggleSpeech, Ic.Stop);
            stop.Margin = new Thickness(10, 0, 0, 0);
            stop.Padding = new Thickness(8, 2, 8, 2);
            nav.Children.Add(stop);
        }
        DockPanel.SetDock(nav, Dock.Left);
        row.Children.Add(nav);

        var tools = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        var mode = U.Choice<DisplayMode>(new (string, DisplayMode)[]
        {
            ("Single Page", DisplayMode.Single), ("Continuous", DisplayMode.Continuous),
            ("Two Page", DisplayMode.TwoUp), ("Two Page Continuous", DisplayMode.TwoUpContinuous)
        }, t.DisplayMode, m => { t.DisplayMode = m; if (t.FitWidth) t.RequestZoom(); t.Notify(); }, 160);
        mode.Height = 24;
        tools.Children.Add(mode);
        tools.Children.Add(U.IconButton(Ic.Moon, "Night mode", () => { t.NightMode = !t.NightMode; t.Notify(); }, 24, next: () => t.NightMode));
        tools.Children.Add(new Border { Width = 1, Height = 16, Background = U.LineBrush, Margin = new Thickness(8, 0, 8, 0) });
        tools.Children.Add(U.IconButton(Ic.ZoomOut, "Zoom out (Ctrl+-)", () => Zoom(0.8), 24));
        var zoom = new Button { Style = (Style)FindResource("FlatButton"), Content = $"{Math.Round(t.Scale * 100)}%", Width = 58, FontSize = 11.5, Foreground = U.Text };
        // Redraw directly, BuildStatus is too clumsy for updates (zoom)
        Ticker.Every(zoom, () => zoom.Content = $"{Math.Round(t.Scale * 100)}%");
        zoom.Loaded += (_, _) => zoom.Content = $"{Math.Round(t.Scale * 100)}%";
        zoom.Click += (_, _) =>
        {
            // The % button shows a popup list of defined zoom levels
            var menu = new ContextMenu();
            foreach (var v in new[] { 50, 75, 100, 125, 150, 200, 300, 400 })
            {
                var mi = new MenuItem { Header = $"{v}%" };
                // Picking a fixed percentage turns fit-width off so the chosen zoom is not
                // overridden later.
                mi.Click += (_, _) => { t.FitWidth = false; ActiveView?.ZoomTo(v / 100.0); };
                menu.Items.Add(mi);
            }
            menu.Items.Add(new Separator());
            var fitPage = new MenuItem { Header = "Fit Page" };
            fitPage.Click += (_, _) => ActiveView?.FitPage();
            menu.Items.Add(fitPage);
            var fitWidth = new MenuItem { Header = "Fit Width" };
            fitWidth.Click += (_, _) => ActiveView?.FitWidth(true);
            menu.Items.Add(fitWidth);
            menu.PlacementTarget = zoom;
            menu.IsOpen = true;
        };
        tools.Children.Add(zoom);
        tools.Children.Add(U.IconButton(Ic.ZoomIn, "Zoom in (Ctrl++)", () => Zoom(1.25), 24));
        row.Children.Add(tools);

        statusBar.Child = row;
    }

    /// <summary>
    /// Multiplies the current scale. 1.25 and 0.8 are inverses, so zooming in then out returns
    /// exactly to the start, for example 100% to 125% and back to 100%.
    /// </summary>
    public void Zoom(double factor)
    {
        var t = app.Active;
        if (t == null) return;
        // Manual zoom turns fit-width off before zooming.
        t.FitWidth = false;
        ActiveView?.ZoomTo(t.Scale * factor);
        // Rebuilds the status bar so the percentage label reflects the new scale immediately.
        BuildStatus();
    }

    // ---- Toasts, drag-drop, keyboard -------------------------------------------------------------

    void ShowToast(string text, bool error)
    {
        // Dispatcher.Invoke runs the update on the window's thread whichever thread raises Toast.
        Dispatcher.Invoke(() =>
        {
            toast.Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    U.Icon(error ? Ic.Warning : Ic.Check, 13, U.Solid(error ? 0xFFFF9F0A : 0xFF30D158)),
                    new TextBlock { Text = text, FontSize = 12.5, FontWeight = FontWeights.Medium, Foreground = U.Text, Margin = new Thickness(8, 0, 0, 0), MaxWidth = 700, TextWrapping = TextWrapping.Wrap }
                }
            };
            toast.Background = U.Panel2;
            toast.BorderBrush = U.LineBrush;
            toast.BorderThickness = new Thickness(1);
            toast.Visibility = Visibility.Visible;
            // Fades in over 150 ms from fully transparent.
            toast.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)));
            // The timer restarts so a new toast gets its full display time even if one was already
            // showing. Errors stay 5 s, other messages 2.6 s.
            toastTimer.Stop();
            toastTimer.Interval = TimeSpan.FromSeconds(error ? 5 : 2.6);
            toastTimer.Start();
        });
    }

    void OnDrop(object sender, DragEventArgs e)
    {
        // Only file drops are handled, and each dropped path is opened in turn.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
            foreach (var f in files)
                app.Open(f);
    }

    void OnKey(object sender, KeyEventArgs e)
    {
        // while busy, swallow every shortcut
        if (app.IsBusy) { e.Handled = true; return; }
        // keystrokes typed INTO a field must edit it, never drive tools, zoom or navigation
        if (e.OriginalSource is TextBox && !(Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key is Key.O or Key.P or Key.S or Key.W))
            return;
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        var t = app.Active;

        // Cases are checked in order, so Ctrl+Shift+Z must come before plain Ctrl+Z or redo would
        // be read as undo.
        switch (e.Key)
        {
            case Key.O when ctrl: app.OpenDialog(); break;
            case Key.S when ctrl && t != null: app.Save(t, shift); break;
            case Key.P when ctrl && t != null: Printing.Print(t); break;
            case Key.W when ctrl && t != null: app.Close(t); break;
            case Key.F when ctrl && t != null: app.RightPanel = RightPanel.Search; app.Notify(); break;
            case Key.Z when ctrl && shift && t != null: t.Redo(); break;
            case Key.Z when ctrl && t != null: t.Undo(); break;
            case Key.Y when ctrl && t != null: t.Redo(); break;
            // Zoom has its own no-document check, so these cases need no t != null guard.
            case Key.Add or Key.OemPlus when ctrl: Zoom(1.25); break;
            case Key.Subtract or Key.OemMinus when ctrl: Zoom(0.8); break;
            // Ctrl+0 resets to actual size and turns fit-width off.
            case Key.D0 or Key.NumPad0 when ctrl && t != null:
                t.FitWidth = false;
                ActiveView?.ZoomTo(1);
                break;
            case Key.Tab when ctrl && app.Tabs.Count > 0:
                CycleTab(shift ? -1 : 1);
                break;
            // Ctrl+PageDown and Ctrl+PageUp walk the same ring as Ctrl+Tab and Ctrl+Shift+Tab.
            case Key.PageDown when ctrl && app.Tabs.Count > 0: CycleTab(1); break;
            case Key.PageUp when ctrl && app.Tabs.Count > 0: CycleTab(-1); break;
            case Key.F11:
                ToggleFullScreen();
                break;
            case Key.R when ctrl && shift:
                app.ReadMode = !app.ReadMode;
                app.Notify();
                break;
            case Key.Escape when app.ReadMode:
                app.ReadMode = false;
                app.Notify();
                break;
            default:
                // Unhandled keys return without setting Handled, so they still reach the focused
                // control.
                return;
        }
        // Reached only from a matched case; marks the key consumed so it goes no further.
        e.Handled = true;
    }

    /// <summary>Borderless window covering the whole screen; toggling back restores the previous state.</summary>
    WindowState before;
    /// <summary>
    /// Borderless style marks the full-screen state; leaving it restores the border and the state
    /// saved on entry.
    /// </summary>
    public void ToggleFullScreen()
    {
        if (WindowStyle == WindowStyle.None)
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            WindowState = before;
        }
        else
        {
            before = WindowState;
            WindowStyle = WindowStyle.None;
            // Setting Normal first makes the following Maximized an actual state change even if
            // the window was already maximized, so the window maximizes again without its border
            // and covers the whole screen.
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
        }
    }

    void DarkTitleBar()
    {
        // Return values of the native calls are not checked, and any exception is swallowed, so
        // the window keeps its default title bar if either call fails.
        try
        {
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            int on = 1;
            DwmSetWindowAttribute(h, 20, ref on, 4);      // DWMWA_USE_IMMERSIVE_DARK_MODE
            int caption = 0x00201C1C;                     // caption color matches the chrome bar
            DwmSetWindowAttribute(h, 35, ref caption, 4); // DWMWA_CAPTION_COLOR (Win11)

        }
        catch { }
    }
}
