using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using ZalleTor;
using ZalleTor.Annotations;
using ZalleTor.Pdfium;

namespace Branetec;

/// <summary>The page viewer of one tab: lays the pages out in the tab's display mode and zoom,
/// renders the ones in view, draws search hits and the selection over them, and turns mouse input
/// into the current tool's edit. Every edit goes through <see cref="DocTab.Apply"/>, so it undoes.</summary>
public sealed class PageView : Grid
{
    /// <summary>Margin around the pages, gap between them (DIPs); DIPs per point at 100%; the most
    /// pixels one page bitmap may have before the part in view is rendered separately.</summary>
    const double Pad = 16, Gap = 12, PtDip = 96.0 / 72, Budget = 6e6;

    /// <summary>A page's place on the surface, in DIPs, and its geometry.</summary>
    readonly record struct Slot(int Page, int Row, Rect Box, PageGeometry Geo);

    enum Drag { None, Pan, Text, Markup, Ink, Shape, Move, Resize }

    readonly DocTab tab;
    readonly ScrollViewer scroller;
    /// <summary>
    /// Neither canvas takes hit tests, so clicks fall through to Surface, whose transparent
    /// background makes it hit-testable over its whole area.
    /// </summary>
    readonly Canvas pages = new() { IsHitTestVisible = false }, overlay = new() { IsHitTestVisible = false };
    readonly List<Slot> slots = new();
    /// <summary>
    /// images holds the full-page Image inside each page's paper; regions holds the sharp partial
    /// render laid over a page too big for one bitmap.
    /// </summary>
    readonly Dictionary<int, Image> images = new(), regions = new();
    readonly Dictionary<int, BitmapSource> bitmaps = new();
    /// <summary>What each page was last asked to render as; a finished render shows only while it
    /// is still the one wanted.</summary>
    readonly Dictionary<int, string> wanted = new();
    readonly DispatcherTimer regionTimer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    CancellationTokenSource? regionCts;
    string layoutKey = "";
    /// <summary>
    /// -1 means no revision has been laid out yet, so the first Build always clears the selection.
    /// </summary>
    int shownRevision = -1;
    DisplayMode? shownMode;
    /// <summary>True while a scroll asked for by Go settles, so it doesn't move CurrentPage.</summary>
    bool following;

    TextBox? editor;
    Action<string>? editorCommit;
    Action? pending;
    (int Page, PRect Rect, double Size) editorAt;

    Drag drag;
    Slot dragSlot;
    Point downAt, lastAt, anchor, panFrom;
    double panH, panV;
    (double X, double Y) downPdf;
    int clicks;
    List<PPoint> ink = new();
    AnnotInfo? dragAnnot;
    Shape? preview;
    /// <summary>Text selected with the Select tool (a markup drag shows its span the same way).</summary>
    int selPage = -1, selA, selB;

    /// <summary>Everything on the page area: the pages, what is drawn over them, and the editor.</summary>
    public Canvas Surface { get; } = new() { Background = Brushes.Transparent, Width = 0, Height = 0, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top };

    double K => tab.Scale * PtDip;
    bool Continuous => tab.DisplayMode is DisplayMode.Continuous or DisplayMode.TwoUpContinuous;
    int PerRow => tab.DisplayMode is DisplayMode.TwoUp or DisplayMode.TwoUpContinuous ? 2 : 1;
    /// <summary>
    /// The row of the current page is part of the key only in the one-screen modes, so turning a
    /// page there forces a rebuild, while in the scrolling modes it does not.
    /// </summary>
    string Fingerprint() => $"{tab.Revision}|{tab.Scale}|{tab.DisplayMode}|{tab.NightMode}|{tab.PageCount}|{(Continuous ? -1 : tab.CurrentPage / PerRow)}";

    public PageView(DocTab tab)
    {
        this.tab = tab;
        Surface.Children.Add(pages);
        Surface.Children.Add(overlay);
        scroller = new ScrollViewer
        {
            Content = Surface, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = true, FocusVisualStyle = null
        };
        Children.Add(scroller);
        ClipToBounds = true;
        tab.Changed += Refresh;
        // Requests made before the view is loaded are dropped; the Loaded handler reveals the
        // current page instead.
        tab.GoRequested += (page, reveal) => { if (IsLoaded) Reveal(page, reveal); };
        tab.ZoomRequested += () => { if (tab.FitWidth) FitWidth(); else Refresh(); };
        Loaded += (_, _) =>
        {
            if (tab.FitWidth) FitWidth();
            Refresh();
            // The page may have been changed while another view was shown.
            if (Continuous && SlotOf(tab.CurrentPage) is { } s
                && (s.Box.Bottom < scroller.VerticalOffset || s.Box.Top > scroller.VerticalOffset + scroller.ViewportHeight))
                Reveal(tab.CurrentPage, null);
        };
        SizeChanged += (_, _) => { if (!IsLoaded) return; if (tab.FitWidth) FitWidth(); RenderVisible(); };
        scroller.ScrollChanged += (_, _) => Scrolled();
        scroller.PreviewMouseWheel += OnWheel;
        regionTimer.Tick += (_, _) => { regionTimer.Stop(); RenderRegions(); };
        Surface.MouseLeftButtonDown += OnDown;
        Surface.MouseMove += OnMove;
        Surface.MouseLeftButtonUp += OnUp;
        // Losing capture, for example to another window, ends any drag without applying it.
        Surface.LostMouseCapture += (_, _) => { drag = Drag.None; DropPreview(); };
        KeyDown += OnKey;
    }

    // ---------------------------------------------------------------- zoom

    public void ZoomTo(double scale) => SetScale(scale);

    /// <summary>Zoom so the widest row of pages fills the width; <paramref name="keep"/> keeps it
    /// fitted as the window changes.</summary>
    public void FitWidth(bool keep = false)
    {
        if (keep) tab.FitWidth = true;
        var (w, _, gaps) = Widest();
        // The vertical scrollbar's width is always kept free, so its appearing can't force a
        // sideways one.
        var room = ActualWidth - SystemParameters.VerticalScrollBarWidth - 2 * Pad - gaps - 2;
        // Scale is DIPs of room per point of page, divided by DIPs per point at 100%: 960 DIPs of
        // room for a 612-point row gives 960 / 612 / 1.333, about 1.18, or 118%.
        if (w > 0 && room > 0) SetScale(room / w / PtDip);
    }

    public void FitPage()
    {
        tab.FitWidth = false;
        var (w, h, gaps) = Widest();
        var room = ActualWidth - SystemParameters.VerticalScrollBarWidth - 2 * Pad - gaps - 2;
        var tall = ActualHeight - 2 * Pad - 2;
        // The smaller of the width fit and the height fit, so the widest row and the tallest page
        // both fit.
        if (w > 0 && room > 0 && tall > 0) SetScale(Math.Min(room / w, tall / h) / PtDip);
        Reveal(tab.CurrentPage, null);
    }

    /// <summary>The widest row and tallest page of the document in points, and the gaps in a row.</summary>
    (double W, double H, double Gaps) Widest()
    {
        double w = 0, h = 0;
        var per = PerRow;
        for (var i = 0; i < tab.PageCount; i += per)
        {
            double row = 0;
            for (var p = i; p < Math.Min(tab.PageCount, i + per); p++)
            {
                var g = tab.Doc.Geometry(p);
                row += g.Width;
                h = Math.Max(h, g.Height);
            }
            w = Math.Max(w, row);
        }
        // A row of PerRow pages has one gap fewer than it has pages.
        return (w, h, Gap * (per - 1));
    }

    void SetScale(double scale)
    {
        // Zoom stays between 10% and 800%, and changes under 0.05% are ignored, so they cause no
        // rebuild.
        scale = Math.Clamp(scale, 0.1, 8);
        if (Math.Abs(scale - tab.Scale) < 0.0005) return;
        // The point in the middle of the view stays there; before the first layout the view starts at the top.
        var fx = Surface.Width > 0 ? (scroller.HorizontalOffset + scroller.ViewportWidth / 2) / Surface.Width : 0.5;
        var fy = Surface.Height > 0 ? (scroller.VerticalOffset + scroller.ViewportHeight / 2) / Surface.Height : 0;
        tab.Scale = scale;
        // This must be read before Build, which updates shownMode.
        var moved = shownMode != tab.DisplayMode;
        Build();
        scroller.ScrollToHorizontalOffset(fx * Surface.Width - scroller.ViewportWidth / 2);
        // After a new display mode, Build has already scrolled to the current page.
        if (!moved) scroller.ScrollToVerticalOffset(fy * Surface.Height - scroller.ViewportHeight / 2);
        tab.Notify();
    }

    /// <summary>Fit to width is on, yet the pages can be scrolled sideways.</summary>
    public bool ScrollsSidewaysNeedlessly => tab.FitWidth && scroller.ScrollableWidth > 0.5;

    public string WidthReport => $"view {scroller.ViewportWidth:0} px, pages {Surface.Width:0} px, zoom {tab.Scale * 100:0}%";

    // ---------------------------------------------------------------- layout and rendering

    void Refresh()
    {
        if (!IsLoaded) return;
        if (Fingerprint() != layoutKey) Build();
        else DrawOverlay();
        Surface.Cursor = tab.Tool switch
        {
            Tool.Hand => Cursors.Hand, Tool.Select => null,
            var t when t.IsMarkup() => Cursors.IBeam, _ => Cursors.Cross,
        };
    }

    /// <summary>Places the pages in view mode (all of them, or the current one or two) in rows,
    /// centred, and shows what is already rendered of each.</summary>
    void Build()
    {
        layoutKey = Fingerprint();
        // A first layout has no earlier mode to compare against, so it never counts as a mode
        // change.
        var moved = shownMode is { } m && m != tab.DisplayMode;
        shownMode = tab.DisplayMode;
        // Selection indices belong to the text of a single revision, so any new revision drops the
        // selection.
        if (tab.Revision != shownRevision) { shownRevision = tab.Revision; selPage = -1; }
        slots.Clear();
        pages.Children.Clear();
        images.Clear();
        regions.Clear();
        int n = tab.PageCount, per = PerRow;
        // The first page of the row that holds the current page: page 5 in two-up gives 5 / 2 * 2
        // = 4. The clamp keeps an out-of-range page on the last row, and it gives 0 for an empty
        // document.
        var first = Continuous ? 0 : Math.Min(tab.CurrentPage, Math.Max(0, n - 1)) / per * per;
        var last = Continuous ? n : Math.Min(n, first + per);
        var rows = new List<(List<(int Page, PageGeometry Geo)> Pages, double W, double H)>();
        for (var i = first; i < last; i += per)
        {
            var row = Enumerable.Range(i, Math.Min(per, last - i)).Select(p => (p, tab.Doc.Geometry(p))).ToList();
            rows.Add((row, row.Sum(r => r.Item2.Width * K) + Gap * (row.Count - 1), row.Max(r => r.Item2.Height * K)));
        }
        var width = rows.Count == 0 ? 0 : rows.Max(r => r.W);
        Surface.Width = width + 2 * Pad;
        var y = Pad;
        for (var ri = 0; ri < rows.Count; ri++)
        {
            var (row, w, h) = rows[ri];
            var x = Pad + (width - w) / 2;
            foreach (var (p, g) in row)
            {
                var box = new Rect(x, y + (h - g.Height * K) / 2, g.Width * K, g.Height * K);
                slots.Add(new Slot(p, ri, box, g));
                var img = new Image { Stretch = Stretch.Fill, Source = bitmaps.GetValueOrDefault(p) };
                var paper = new Border { Width = box.Width, Height = box.Height, Background = tab.NightMode ? Brushes.Black : Brushes.White, Child = img };
                Canvas.SetLeft(paper, box.X);
                Canvas.SetTop(paper, box.Y);
                pages.Children.Add(paper);
                images[p] = img;
                x += box.Width + Gap;
            }
            y += h + Gap;
        }
        // Every row added a trailing gap; the last one is taken off. With no rows the surface is
        // just the two pads.
        Surface.Height = y + Pad - (rows.Count > 0 ? Gap : 0);
        DrawOverlay();
        RenderVisible();
        PlaceEditor();
        // A new display mode lays the pages out anew, so the current page is scrolled back into view.
        if (moved) Reveal(tab.CurrentPage, null);
    }

    void Scrolled()
    {
        // In the scrolling modes the page a third of the way down the view is the current one.
        if (!following && Continuous && slots.Count > 0)
        {
            var y = scroller.VerticalOffset + scroller.ViewportHeight / 3;
            // Distance from the line to each page box, 0 when the line falls inside the box, so
            // the nearest or containing page wins.
            var s = slots.MinBy(s => s.Box.Top > y ? s.Box.Top - y : s.Box.Bottom < y ? y - s.Box.Bottom : 0);
            // In two-up the current page is kept while it is in the same row as the nearest page,
            // so scrolling does not flip it between the left and right page.
            if (!slots.Any(o => o.Row == s.Row && o.Page == tab.CurrentPage))
            {
                tab.CurrentPage = s.Page;
                tab.Notify();
            }
        }
        RenderVisible();
    }

    /// <summary>One screen at a time: the wheel past either end turns to the next or previous page(s).</summary>
    void OnWheel(object sender, MouseWheelEventArgs e)
    {
        // This applies only to the one-screen modes, and only to a plain wheel; the wheel with a
        // modifier held is left to other handlers.
        if (Continuous || slots.Count == 0 || Keyboard.Modifiers != ModifierKeys.None) return;
        var shown = slots[0].Page;
        // slots[0] is the first page of the row shown. The 0.5 DIP tolerance lets the offset count
        // as at the end despite rounding.
        if (e.Delta < 0 && scroller.VerticalOffset >= scroller.ScrollableHeight - 0.5 && shown + PerRow < tab.PageCount)
        { tab.Go(shown + PerRow); scroller.ScrollToTop(); }
        else if (e.Delta > 0 && scroller.VerticalOffset <= 0.5 && shown > 0)
        { tab.Go(shown - PerRow); scroller.ScrollToBottom(); }
        else return;
        e.Handled = true;
    }

    /// <summary>Scrolls to a page, or only as far as needed to show a rect on it.</summary>
    void Reveal(int page, PRect? reveal)
    {
        if (Fingerprint() != layoutKey) Build();
        if (SlotOf(page) is not { } s) return;
        // The page top is left one gap below the top of the view.
        var top = s.Box.Top - Gap;
        if (reveal is { } r)
        {
            var at = ToSurface(s, r);
            // A rect already fully in view leaves the vertical offset where it is; otherwise the
            // rect is put a third of the way down.
            top = at.Top >= scroller.VerticalOffset && at.Bottom <= scroller.VerticalOffset + scroller.ViewportHeight
                ? scroller.VerticalOffset : at.Top - scroller.ViewportHeight / 3;
            if (at.Left < scroller.HorizontalOffset || at.Right > scroller.HorizontalOffset + scroller.ViewportWidth)
                scroller.ScrollToHorizontalOffset(at.Left - scroller.ViewportWidth / 3);
        }
        following = true;
        scroller.ScrollToVerticalOffset(top);
        // following is cleared at Background priority, which runs after the ScrollChanged raised
        // by this scroll has been handled.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () => following = false);
    }

    /// <summary>Renders the pages in and near the view at the current zoom; pages further away let
    /// their bitmaps go. A page too big for one bitmap gets a coarse one and, once scrolling stops,
    /// a sharp render of the part in view.</summary>
    void RenderVisible()
    {
        if (!IsLoaded) return;
        var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // The view plus one viewport on every side, three by three viewports in all.
        var near = new Rect(scroller.HorizontalOffset - scroller.ViewportWidth, scroller.VerticalOffset - scroller.ViewportHeight,
                            scroller.ViewportWidth * 3, scroller.ViewportHeight * 3);
        var keep = slots.Where(s => s.Box.IntersectsWith(near)).ToList();
        // Pages outside that area lose their bitmap, their pending request and any region image. A
        // render still in flight for such a page is then discarded by Show, because its entry in
        // wanted is gone.
        foreach (var p in bitmaps.Keys.Concat(wanted.Keys).Concat(regions.Keys).Except(keep.Select(s => s.Page)).ToList())
        {
            bitmaps.Remove(p);
            wanted.Remove(p);
            if (images.TryGetValue(p, out var img)) img.Source = null;
            if (regions.Remove(p, out var part)) pages.Children.Remove(part);
        }
        var huge = false;
        foreach (var s in keep)
        {
            // cap shrinks both sides so the bitmap stays within Budget pixels: a 6000 x 4000 page
            // (24e6 pixels) gets cap = sqrt(6e6 / 24e6) = 0.5 and renders at 3000 x 2000.
            // Math.Max(1, …) guards against a zero area.
            double w = s.Box.Width * dpi, h = s.Box.Height * dpi, cap = Math.Min(1, Math.Sqrt(Budget / Math.Max(1, w * h)));
            huge |= cap < 1;
            int pw = Math.Max(1, (int)(w * cap)), ph = Math.Max(1, (int)(h * cap));
            // The key changes with revision, pixel size or night mode, so zooming or editing asks
            // again, while plain scrolling does not.
            var key = $"{tab.Revision}|{pw}|{ph}|{tab.NightMode}";
            // The same render is already shown or under way.
            if (wanted.GetValueOrDefault(s.Page) == key) continue;
            wanted[s.Page] = key;
            Show(s.Page, key, Renderer.RenderAsync(tab.Doc, s.Page, pw, ph, tab.NightMode));
        }
        // Restarting the timer on each call means regions render only 150 ms after the last scroll
        // or resize.
        if (huge) { regionTimer.Stop(); regionTimer.Start(); }
    }

    async void Show(int page, string key, Task<BitmapSource?> job)
    {
        var bmp = await job;
        // A null result, or a render superseded while it ran, is dropped so an older bitmap never
        // replaces a newer one.
        if (bmp == null || wanted.GetValueOrDefault(page) != key) return;
        bitmaps[page] = bmp;
        if (images.TryGetValue(page, out var img)) img.Source = bmp;
    }

    async void RenderRegions()
    {
        if (!IsLoaded) return;
        // A new pass cancels the one before, so only one pass places region images at a time.
        regionCts?.Cancel();
        var cts = regionCts = new CancellationTokenSource();
        var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        var view = new Rect(scroller.HorizontalOffset, scroller.VerticalOffset, scroller.ViewportWidth, scroller.ViewportHeight);
        // The layout captured here is compared after each await; a rebuild in between abandons the
        // rest of the pass.
        var key = layoutKey;
        foreach (var s in slots.ToList())
        {
            // Only pages over the pixel budget at device resolution, and only where they meet the
            // view, get a sharp region.
            if (s.Box.Width * s.Box.Height * dpi * dpi <= Budget || !s.Box.IntersectsWith(view)) continue;
            var r = Rect.Intersect(s.Box, view);
            if (r.Width < 1 || r.Height < 1) continue;
            // Offsets in DIPs become page points by dividing by K, and K * dpi is device pixels
            // per point, so the bitmap matches the screen pixel for pixel.
            var bmp = await Renderer.RenderRegionAsync(tab.Doc, s.Page, K * dpi, (r.X - s.Box.X) / K, (r.Y - s.Box.Y) / K,
                (int)Math.Ceiling(r.Width * dpi), (int)Math.Ceiling(r.Height * dpi), tab.NightMode, cts.Token);
            if (bmp == null || cts.IsCancellationRequested || key != layoutKey) return;
            if (!regions.TryGetValue(s.Page, out var img))
            {
                regions[s.Page] = img = new Image { Stretch = Stretch.Fill };
                // Added after the page paper, so it draws over the coarse page bitmap.
                pages.Children.Add(img);
            }
            img.Source = bmp;
            img.Width = r.Width;
            img.Height = r.Height;
            Canvas.SetLeft(img, r.X);
            Canvas.SetTop(img, r.Y);
        }
    }

    /// <summary>Search hits, the text selection and the selected annotation, over the pages.</summary>
    void DrawOverlay()
    {
        overlay.Children.Clear();
        for (var i = 0; i < tab.SearchResults.Count; i++)
        {
            var hit = tab.SearchResults[i];
            if (SlotOf(hit.Page) is not { } s) continue;
            foreach (var r in hit.Rects) Fill(ToSurface(s, r), i == tab.SearchIndex ? 0x80FF9F0Au : 0x50FFD60Au);
        }
        if (selPage >= 0 && SlotOf(selPage) is { } ss)
        {
            // A markup drag previews in the mark colour at alpha 0x60; a plain selection uses a
            // fixed translucent blue.
            var tint = drag == Drag.Markup ? (tab.MarkColor & 0x00FFFFFF) | 0x60000000 : 0x503390FFu;
            // Both ends are inclusive whatever the drag direction: from 7 back to 3 gives start 3,
            // count 5.
            foreach (var r in TextGeometry.LineRects(tab.Doc.Text(selPage), Math.Min(selA, selB), Math.Abs(selB - selA) + 1))
                Fill(ToSurface(ss, r), tint);
        }
        if (tab.SelectedAnnot is { } id && Annots.Find(tab.Doc, id) is { } a && SlotOf(a.Page) is { } sa)
        {
            var r = ToSurface(sa, a.Rect);
            Put(new Rectangle { Width = r.Width + 4, Height = r.Height + 4, Stroke = U.Accent, StrokeThickness = 1.5, StrokeDashArray = new DoubleCollection { 4, 2 } }, r.X - 2, r.Y - 2);
            if (Adjustable(a))
                foreach (var c in Corners(r))
                    Put(new Rectangle { Width = 8, Height = 8, Fill = Brushes.White, Stroke = U.Accent }, c.X - 4, c.Y - 4);
        }
        if (preview != null) overlay.Children.Add(preview);
    }

    void Fill(Rect r, uint argb) => Put(new Rectangle { Width = r.Width, Height = r.Height, Fill = U.Solid(argb) }, r.X, r.Y);

    void Put(UIElement e, double x, double y)
    {
        Canvas.SetLeft(e, x);
        Canvas.SetTop(e, y);
        overlay.Children.Add(e);
    }

    // ---------------------------------------------------------------- coordinates

    Slot? SlotOf(int page)
    {
        var i = slots.FindIndex(s => s.Page == page);
        return i < 0 ? null : slots[i];
    }

    Rect ToSurface(Slot s, PRect r)
    {
        var (x, y, w, h) = s.Geo.RectToDisplay(r.L, r.B, r.R, r.T);
        // Page-space coordinates are in points; K turns them into DIPs, offset by the page's place
        // on the surface.
        return new Rect(s.Box.X + x * K, s.Box.Y + y * K, w * K, h * K);
    }

    (double X, double Y) ToPdf(Slot s, Point p) => s.Geo.ToPage((p.X - s.Box.X) / K, (p.Y - s.Box.Y) / K);

    PRect ToPdf(Slot s, Rect r)
    {
        var (l, b, rr, t) = s.Geo.RectToPage((r.X - s.Box.X) / K, (r.Y - s.Box.Y) / K, r.Width / K, r.Height / K);
        return new PRect(l, b, rr, t);
    }

    static Point[] Corners(Rect r) => new[] { r.TopLeft, r.TopRight, r.BottomLeft, r.BottomRight };

    /// <summary>Can be dragged and resized: movable comments, and form fields while preparing a form.</summary>
    bool Adjustable(AnnotInfo a) => a.Kind == AnnotKind.Widget ? tab.PreparingForm : a.IsMovable;

    // ---------------------------------------------------------------- mouse

    void OnDown(object sender, MouseButtonEventArgs e)
    {
        // A click away from the editor only commits it.
        if (editor != null) { CloseEditor(true); scroller.Focus(); e.Handled = true; return; }
        scroller.Focus();
        var p = e.GetPosition(Surface);
        var i = slots.FindIndex(s => s.Box.Contains(p));
        var tool = tab.Tool;
        if (i < 0)
        {
            if (tab.SelectedAnnot != null || selPage >= 0) { selPage = -1; tab.SelectedAnnot = null; tab.Notify(); }
            StartPan(e);
            return;
        }
        var s = dragSlot = slots[i];
        var (x, y) = downPdf = ToPdf(s, p);
        downAt = lastAt = p;
        clicks = e.ClickCount;
        var hit = Annots.HitTest(tab.Doc, s.Page, x, y, includeWidgets: true);
        // Reading means a tool that follows links and fills fields rather than editing the page.
        var reading = !tab.PreparingForm && tool is Tool.Select or Tool.Hand;

        // Outside form preparation a field is filled, not selected; the Text tool fills it too
        // instead of placing a box on it.
        if (hit is { Kind: AnnotKind.Widget } && !tab.PreparingForm && (reading || tool == Tool.Text))
        { FormFill.Begin(this, tab, hit, ToSurface(s, hit.Rect), Surface); e.Handled = true; return; }
        if (hit is { Kind: AnnotKind.Link } && reading) { Follow(hit); e.Handled = true; return; }

        // The selected annotation moves, resizes by a corner, or (a text box, double-clicked)
        // takes new words, whatever the tool.
        if (tool is not (Tool.Hand or Tool.Eraser) && tab.SelectedAnnot is { } id && Annots.Find(tab.Doc, id) is { } sel
            && sel.Page == s.Page && Adjustable(sel))
        {
            var r = ToSurface(s, sel.Rect);
            // The corner hit radius of 8 DIPs matches the 8 x 8 handles drawn in DrawOverlay.
            var corner = Corners(r).Where(c => (c - p).Length < 8).Select(c => (Point?)c).FirstOrDefault();
            if (corner is { } c)
            {
                dragAnnot = sel;
                // The anchor is the corner opposite the one grabbed: for a rect spanning 10 to 50
                // across, grabbing x = 50 fixes x = 10.
                anchor = new Point(r.Left + r.Right - c.X, r.Top + r.Bottom - c.Y);
                Begin(Drag.Resize, e);
                return;
            }
            if (r.Contains(p))
            {
                if (clicks == 2 && sel.Kind == AnnotKind.FreeText) EditContents(sel);
                else { dragAnnot = sel; Begin(Drag.Move, e); }
                return;
            }
        }

        switch (tool)
        {
            case Tool.Hand:
                StartPan(e);
                break;
            // With the Select tool a field is selectable only while preparing a form; otherwise
            // the click falls through to text selection.
            case Tool.Select when hit != null && (hit.Kind != AnnotKind.Widget || tab.PreparingForm):
                tab.SelectedAnnot = hit.Obj;
                selPage = -1;
                tab.Notify();
                if (clicks == 2 && hit.Kind is AnnotKind.FreeText or AnnotKind.Note) EditContents(hit);
                else if (Adjustable(hit)) { dragAnnot = hit; Begin(Drag.Move, e); }
                break;
            case Tool.Select:
                if (tab.SelectedAnnot != null) { tab.SelectedAnnot = null; tab.Notify(); }
                StartText(s, x, y);
                Begin(Drag.Text, e);
                break;
            case var t when t.IsMarkup():
                StartText(s, x, y);
                Begin(Drag.Markup, e);
                break;
            case Tool.Note:
                var page = s.Page;
                // The editor opens beside the note icon: the icon spans x to x + 20, and the
                // editor starts at x + 22, 200 points wide and 80 tall.
                OpenEditor(page, new PRect(x + 22, y - 80, x + 222, y), "", text =>
                {
                    if (string.IsNullOrWhiteSpace(text)) return;
                    // Empty or blank text adds no note.
                    Add("Add Note", page, new AnnotSpec { Kind = AnnotKind.Note, Rect = new PRect(x, y - 22, x + 20, y), Contents = text, Color = tab.MarkColor });
                });
                break;
            case Tool.Text:
                var at = s.Page;
                var prefill = tab.TextPrefill ?? "";
                // The prefill is used once only.
                tab.TextPrefill = null;
                OpenEditor(at, new PRect(x, y - tab.FontSize * 1.18 - 10, x + 200, y), prefill, text => AddTextBox(at, x, y, text));
                break;
            case Tool.Draw:
                ink = new List<PPoint> { new(x, y) };
                Begin(Drag.Ink, e);
                break;
            case Tool.Place:
                Place(s.Page, x, y);
                break;
            case Tool.EditText:
                Integration.BeginEditText(this, tab, s.Page, x, y);
                break;
            case Tool.Eraser:
                // Form fields are not erased by clicking; they are removed with the Delete key
                // while selected.
                if (hit != null && hit.Kind != AnnotKind.Widget) tab.RemoveAnnot(hit.Obj);
                break;
            case var t when t.IsDrag():
                Begin(Drag.Shape, e);
                break;
        }
    }

    void StartPan(MouseButtonEventArgs e)
    {
        panFrom = e.GetPosition(scroller);
        panH = scroller.HorizontalOffset;
        panV = scroller.VerticalOffset;
        Begin(Drag.Pan, e);
    }

    /// <summary>Starts a text selection at the character nearest the point: a double click takes
    /// the word, a triple click the line.</summary>
    void StartText(Slot s, double x, double y)
    {
        var chars = tab.Doc.Text(s.Page);
        var c = TextGeometry.CharAt(chars, x, y, true);
        (selA, selB) = clicks == 2 ? TextGeometry.WordAt(chars, c) : clicks >= 3 ? TextGeometry.LineAt(chars, c) : (c, c);
        selPage = c < 0 ? -1 : s.Page;
        DrawOverlay();
    }

    void Begin(Drag d, MouseButtonEventArgs e)
    {
        drag = d;
        var pen = U.Solid(tab.StrokeColor);
        var thick = tab.LineWidth * K;
        preview = d switch
        {
            Drag.Ink => new Polyline { Points = { downAt }, Stroke = pen, StrokeThickness = thick, StrokeLineJoin = PenLineJoin.Round },
            Drag.Shape when tab.Tool is Tool.Line or Tool.Arrow => new Line { X1 = downAt.X, Y1 = downAt.Y, X2 = downAt.X, Y2 = downAt.Y, Stroke = pen, StrokeThickness = thick },
            Drag.Shape when tab.Tool == Tool.Oval => new Ellipse { Stroke = pen, StrokeThickness = thick },
            Drag.Shape when tab.Tool == Tool.Rectangle => new Rectangle { Stroke = pen, StrokeThickness = thick },
            Drag.Shape or Drag.Move or Drag.Resize => new Rectangle { Stroke = U.Accent, StrokeThickness = 1.5, StrokeDashArray = new DoubleCollection { 4, 2 } },
            _ => null,
        };
        if (preview != null) { UpdatePreview(); overlay.Children.Add(preview); }
        Surface.CaptureMouse();
        e.Handled = true;
    }

    Rect DragRect(Drag d) => d switch
    {
        Drag.Move => Rect.Offset(ToSurface(dragSlot, dragAnnot!.Rect), lastAt - downAt),
        Drag.Resize => new Rect(anchor, lastAt),
        _ => new Rect(downAt, lastAt),
    };

    void UpdatePreview()
    {
        switch (preview)
        {
            case Polyline line: line.Points.Add(lastAt); break;
            case Line line: line.X2 = lastAt.X; line.Y2 = lastAt.Y; break;
            case { } shape:
                var r = DragRect(drag);
                shape.Width = r.Width;
                shape.Height = r.Height;
                Canvas.SetLeft(shape, r.X);
                Canvas.SetTop(shape, r.Y);
                break;
        }
    }

    void DropPreview()
    {
        if (preview != null) overlay.Children.Remove(preview);
        preview = null;
    }

    void OnMove(object sender, MouseEventArgs e)
    {
        if (drag == Drag.None) return;
        if (drag == Drag.Pan)
        {
            var q = e.GetPosition(scroller);
            scroller.ScrollToHorizontalOffset(panH - (q.X - panFrom.X));
            scroller.ScrollToVerticalOffset(panV - (q.Y - panFrom.Y));
            return;
        }
        var p = e.GetPosition(Surface);
        var b = dragSlot.Box;
        // The point is held to the page where the drag began, so a drag can't continue onto a
        // neighbouring page.
        lastAt = new Point(Math.Clamp(p.X, b.Left, b.Right), Math.Clamp(p.Y, b.Top, b.Bottom));
        var (x, y) = ToPdf(dragSlot, lastAt);
        if (drag is Drag.Text or Drag.Markup)
        {
            var c = TextGeometry.CharAt(tab.Doc.Text(dragSlot.Page), x, y, true);
            // Moves over no character, or a drag that began on no text, leave the selection as it
            // is.
            if (c >= 0 && selPage >= 0 && c != selB) { selB = c; DrawOverlay(); }
            return;
        }
        if (drag == Drag.Ink) ink.Add(new PPoint(x, y));
        UpdatePreview();
    }

    void OnUp(object sender, MouseButtonEventArgs e)
    {
        var d = drag;
        if (d == Drag.None) return;
        var rect = DragRect(d);
        var a = dragAnnot;
        drag = Drag.None;
        dragAnnot = null;
        Surface.ReleaseMouseCapture();
        DropPreview();
        var s = dragSlot;
        // Up to 3 DIPs of movement still counts as a click.
        var moved = (lastAt - downAt).Length > 3;
        switch (d)
        {
            case Drag.Text:
                // A plain click clears the selection; a double or triple click keeps its word or line.
                if (!moved && clicks == 1) selPage = -1;
                DrawOverlay();
                break;
            case Drag.Markup:
                var chars = tab.Doc.Text(s.Page);
                var (from, to) = selPage < 0 ? (-1, -1) : (selA, selB);
                // A click marks the word under it; the later clicks of a double click add nothing.
                if (!moved) (from, to) = clicks > 1 ? (-1, -1) : TextGeometry.WordAt(chars, TextGeometry.CharAt(chars, downPdf.X, downPdf.Y));
                selPage = -1;
                DrawOverlay();
                // An end of -1 means nothing to mark.
                var quads = from < 0 || to < 0 ? new List<PRect>() : TextGeometry.LineRects(chars, Math.Min(from, to), Math.Abs(to - from) + 1);
                if (quads.Count == 0) break;
                var kind = tab.Tool switch
                {
                    Tool.Underline => AnnotKind.Underline, Tool.Strikeout => AnnotKind.StrikeOut,
                    Tool.Squiggly => AnnotKind.Squiggly, _ => AnnotKind.Highlight,
                };
                Add(tab.Tool.Title(), s.Page, new AnnotSpec { Kind = kind, Quads = quads, Color = tab.MarkColor });
                break;
            // A single point is not a stroke, so a click with Draw adds nothing.
            case Drag.Ink when ink.Count > 1:
                Add("Draw", s.Page, new AnnotSpec { Kind = AnnotKind.Ink, Ink = new List<List<PPoint>> { ink }, Color = tab.StrokeColor, Width = tab.LineWidth });
                break;
            case Drag.Move or Drag.Resize when moved && a != null:
                var target = ToPdf(s, rect);
                // Fields go through the form logic, not a plain rect change.
                if (a.Kind == AnnotKind.Widget) Integration.MoveField(tab, a, target);
                else tab.Apply(d == Drag.Move ? "Move" : "Resize", doc => Annots.SetRect(doc.Bytes, a.Obj, target), Change.Comments);
                break;
            case Drag.Shape:
                FinishShape(s.Page, ToPdf(s, rect), moved);
                break;
        }
    }

    /// <summary>What a drag with one of the drag tools leaves on the page.</summary>
    void FinishShape(int page, PRect r, bool moved)
    {
        var tool = tab.Tool;
        if (tool == Tool.FormField) { Integration.CreateField(tab, page, r); return; }   // a click gives a default-size field
        if (!moved) return;
        switch (tool)
        {
            case Tool.Line or Tool.Arrow:
                var (x2, y2) = ToPdf(dragSlot, lastAt);
                Add(tool.Title(), page, new AnnotSpec
                {
                    Kind = tool == Tool.Line ? AnnotKind.Line : AnnotKind.Arrow, LineStart = new PPoint(downPdf.X, downPdf.Y),
                    LineEnd = new PPoint(x2, y2), Color = tab.StrokeColor, Width = tab.LineWidth
                });
                break;
            case Tool.Rectangle or Tool.Oval:
                Add(tool.Title(), page, new AnnotSpec
                { Kind = tool == Tool.Oval ? AnnotKind.Circle : AnnotKind.Square, Rect = r, Color = tab.StrokeColor, Width = tab.LineWidth });
                break;
            case Tool.Link:
                var to = Dialogs.Prompt("Add link", "Web address, or a page number", "https://")?.Trim();
                // An empty answer, or the prefilled text left unchanged, cancels.
                if (string.IsNullOrEmpty(to) || to == "https://") return;
                var link = new AnnotSpec { Kind = AnnotKind.Link, Rect = r };
                // The page number entered counts from 1; the link stores it counting from 0.
                if (int.TryParse(to, out var n)) link.DestPage = n - 1; else link.Uri = to;
                Add("Add Link", page, link, Change.Comments);
                break;
            case Tool.RedactArea:
                Add("Mark for Redaction", page, new AnnotSpec { Kind = AnnotKind.Redact, Rect = r }, Change.Comments);
                break;
            case Tool.Crop:
                // The selected pages when the drag was on one of them, else the page dragged on.
                var targets = tab.SelectedPages.Contains(page) ? tab.SelectedPages.ToList() : new List<int> { page };
                tab.Apply("Crop", d => PageOps.Crop(d.Bytes, targets, r), Change.Pages);
                break;
        }
    }

    /// <summary>Drops the pending image or stamp centred on the point, selected.</summary>
    void Place(int page, double x, double y)
    {
        // An image uses its own size, a stamp the size of its text; with neither pending nothing
        // is placed.
        var (w, h) = tab.PendingImage != null ? tab.PendingImageSize
            : tab.PendingStampText is { } text ? Annots.RubberStampSize(text) : (0, 0);
        if (w <= 0 || h <= 0) return;
        var spec = new AnnotSpec
        {
            Kind = AnnotKind.Stamp, Image = tab.PendingImage, StampText = tab.PendingStampText, Color = tab.PendingStampColor,
            Contents = tab.PendingName ?? "", Rect = new PRect(x - w / 2, y - h / 2, x + w / 2, y + h / 2)
        };
        // The pending item is cleared and the tool goes back to Select, so each pick places
        // exactly once.
        tab.PendingImage = null;
        tab.PendingStampText = null;
        tab.Tool = Tool.Select;
        Add("Place " + (spec.Image != null ? "Image" : "Stamp"), page, spec, select: true);
    }

    void Follow(AnnotInfo link)
    {
        if (link.DestPage is { } p) tab.Go(p - 1);
        else if (Uri.TryCreate(link.Uri, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" or "mailto")
        {
            try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception ex) { AppModel.Shared.Show(ex.Message, true); }
        }
    }

    void Add(string name, int page, AnnotSpec spec, Change kind = Change.Comments, bool select = false)
    {
        var obj = 0;
        // obj is set inside the edit callback; it is used for the selection only when Apply
        // succeeded and select was asked for.
        if (!tab.Apply(name, d => { var (pdf, o) = Annots.Add(d.Bytes, page, spec); obj = o; return pdf; }, kind) || !select) return;
        tab.SelectedAnnot = obj;
        tab.Notify();
    }

    /// <summary>A text box at (x, y), its top-left corner, sized to the text and selected at once
    /// so it can be moved, resized or deleted straight away.</summary>
    public void AddTextBox(int page, double x, double y, string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        Add("Add Text", page, new AnnotSpec
        {
            Kind = AnnotKind.FreeText, Rect = Annots.FittedTextRect(text, tab.FontSize, x, y), Contents = text,
            Color = tab.TextColor, FontSize = tab.FontSize, Width = 0
        }, select: true);
    }

    /// <summary>Marks the text selected with the Select tool for redaction; false when none is.</summary>
    public bool MarkSelectionForRedaction()
    {
        if (selPage < 0) return false;
        var quads = TextGeometry.LineRects(tab.Doc.Text(selPage), Math.Min(selA, selB), Math.Abs(selB - selA) + 1);
        if (quads.Count == 0) return false;
        var page = selPage;
        selPage = -1;
        Add("Mark for Redaction", page, new AnnotSpec { Kind = AnnotKind.Redact, Quads = quads }, Change.Comments);
        return true;
    }

    void OnKey(object sender, KeyEventArgs e)
    {
        // Keys typed into any text box, the in-place editor included, are left to that box.
        if (e.OriginalSource is TextBox) return;
        if (e.Key is Key.Delete or Key.Back && tab.SelectedAnnot is { } id && Annots.Find(tab.Doc, id) is { } a)
        {
            if (a.Kind == AnnotKind.Widget) Integration.DeleteField(tab, a);
            else tab.RemoveAnnot(a.Obj);
        }
        else if (e.Key == Key.C && Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && selPage >= 0)
            Clipboard.SetText(TextGeometry.Slice(tab.Doc.Text(selPage), selA, selB));
        else if (e.Key == Key.Escape && (selPage >= 0 || tab.SelectedAnnot != null))
        {
            selPage = -1;
            tab.SelectedAnnot = null;
            tab.Notify();
        }
        else return;
        e.Handled = true;
    }

    // ---------------------------------------------------------------- in-place editor

    /// <summary>A text box over <paramref name="r"/> on the page; <paramref name="commit"/> gets its
    /// text when it closes with Enter, loses the focus, or anything asks the tab to commit
    /// (<see cref="DocTab.CommitPendingEdit"/>). Escape drops it; Shift+Enter breaks the line.</summary>
    public void OpenEditor(int page, PRect r, string text, Action<string> commit, double fontSize = 0)
    {
        CloseEditor(true);
        // A page not in the layout is brought into view so the editor has a slot; if it still has
        // none, PlaceEditor commits at once.
        if (SlotOf(page) is null) tab.Go(page);
        editorAt = (page, r, fontSize > 0 ? fontSize : tab.FontSize);
        var box = editor = new TextBox
        {
            Text = text, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Arial"),
            Padding = new Thickness(1), BorderThickness = new Thickness(1.5), BorderBrush = U.Accent,
            Background = Brushes.White, Foreground = Brushes.Black
        };
        editorCommit = commit;
        box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) CloseEditor(false);
            else if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) CloseEditor(true);
            else return;
            e.Handled = true;
        };
        // After a close, or once another editor replaces this one, the focus loss must not close
        // anything again.
        box.LostKeyboardFocus += (_, _) => { if (editor == box) CloseEditor(true); };
        Surface.Children.Add(box);
        // pending remembers this hook, so CloseEditor clears the tab's hook only while it is still
        // this one.
        tab.CommitPendingEdit = pending = () => CloseEditor(true);
        PlaceEditor();
        // Focus waits until the box is in the visual tree, and is skipped if the editor was closed
        // or replaced before then.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (editor != box) return;
            box.Focus();
            box.CaretIndex = box.Text.Length;
        });
    }

    public void CloseEditor(bool commit)
    {
        if (editor is not { } box) return;
        var done = editorCommit;
        // State is cleared before the box is removed, because removal may move the focus and call
        // back into CloseEditor; the callback runs last, so it can open a new editor.
        editor = null;
        editorCommit = null;
        if (tab.CommitPendingEdit == pending) tab.CommitPendingEdit = null;
        // Read before removal; once the box is out of the tree it no longer holds the focus.
        var focused = box.IsKeyboardFocusWithin;
        Surface.Children.Remove(box);
        if (focused) scroller.Focus();
        if (commit) done?.Invoke(box.Text);
    }

    /// <summary>Keeps the editor over its rect as the layout changes; a page no longer shown commits it.</summary>
    void PlaceEditor()
    {
        if (editor == null) return;
        if (SlotOf(editorAt.Page) is not { } s) { CloseEditor(true); return; }
        var r = ToSurface(s, editorAt.Rect);
        // The font follows the zoom, never below 4 DIPs.
        editor.FontSize = Math.Max(4, editorAt.Size * K);
        // A narrow rect still gets a usable editor at least 120 DIPs wide; its height grows with
        // the text from the rect's height.
        editor.Width = Math.Max(r.Width, 120);
        editor.MinHeight = r.Height;
        Canvas.SetLeft(editor, r.X);
        Canvas.SetTop(editor, r.Y);
    }

    void EditContents(AnnotInfo a)
    {
        // A note's text is edited in a box beside its icon; a text box's text is edited in place.
        var r = a.Kind == AnnotKind.Note ? new PRect(a.Rect.R + 2, a.Rect.T - 80, a.Rect.R + 202, a.Rect.T) : a.Rect;
        OpenEditor(a.Page, r, a.Contents, text =>
        {
            // Committing unchanged text adds no undo step.
            if (text != a.Contents)
                tab.Apply("Edit Comment", d => Annots.Restyle(d.Bytes, a.Obj, contents: text), Change.Comments);
        }, a.Kind == AnnotKind.FreeText ? a.FontSize : 0);
    }
}
