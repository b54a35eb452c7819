using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Branetec;

/// <summary>The UI kit: the dark palette, the icon font and the small builders every panel is made of.</summary>
public static class U
{
    // Palette (ARGB). Chrome is the bars, Panel the side panels, Panel2 a raised card or the selection.
    public static readonly Brush Chrome = Solid(0xFF1C1C20);
    public static readonly Brush Panel = Solid(0xFF252529);
    public static readonly Brush Panel2 = Solid(0xFF2F2F34);
    public static readonly Brush LineBrush = Solid(0xFF3A3A40);
    public static readonly Brush Text = Solid(0xFFF2F2F5);
    public static readonly Brush Dim = Solid(0xFF9A9AA2);
    public static readonly Brush Accent = Solid(0xFFFF5C6C);
    public static readonly Brush Brand = Solid(0xFFED2E40);

    // Tints for PanelButton.
    public const uint Red = 0xFFFF3B30;
    public const uint Muted = 0xFF8E8E93;

    /// <summary>Segoe Fluent Icons on Windows 11, Segoe MDL2 Assets before it; the glyphs share code points.</summary>
    public static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>A brush of the application's resources by name (App.xaml).</summary>
    public static Brush B(string name) => (Brush)Application.Current.FindResource(name);

    public static SolidColorBrush Solid(uint argb)
    {
        // The top byte is alpha, then red, green and blue. Freezing makes the brush read-only, so
        // one static instance can be shared by every element.
        var b = new SolidColorBrush(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        b.Freeze();
        return b;
    }

    /// <summary>A glyph of the icon font; without a brush it takes its parent's foreground.</summary>
    public static TextBlock Icon(string glyph, double size, Brush? brush = null)
    {
        var t = new TextBlock
        {
            Text = glyph, FontFamily = IconFont, FontSize = size,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        if (brush != null) t.Foreground = brush;
        return t;
    }

    /// <param name="next">When given, the button shows as active while it returns true.</param>
    public static IconBtn IconButton(string glyph, string tip, Action click, double size = 28, Func<bool>? next = null)
        => new(glyph, tip, click, size, next);

    /// <summary>A full-width row: tinted icon tile, title and an optional line under it.</summary>
    public static Button PanelButton(string glyph, string title, string? sub, Action click, uint tint = 0xFFED2E40, Func<bool>? active = null)
    {
        var tile = new Border
        {
            Width = 28, Height = 28, CornerRadius = new CornerRadius(7), Background = Solid(tint),
            Child = Icon(glyph, 13, Brushes.White), VerticalAlignment = VerticalAlignment.Center,
        };
        // The tile is docked left. The text, added after it, fills the rest because a DockPanel's
        // last child fills by default.
        DockPanel.SetDock(tile, Dock.Left);
        var text = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Text, TextTrimming = TextTrimming.CharacterEllipsis });
        if (!string.IsNullOrEmpty(sub))
            text.Children.Add(new TextBlock { Text = sub, FontSize = 11, Foreground = Dim, TextTrimming = TextTrimming.CharacterEllipsis });
        var row = new DockPanel();
        row.Children.Add(tile);
        row.Children.Add(text);

        var b = new Button
        {
            Style = (Style)Application.Current.Resources["FlatButton"], Content = row,
            HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(6, 5, 6, 5),
            Margin = new Thickness(0, 0, 0, 3),
        };
        b.Click += (_, _) => click();
        if (active != null)
        {
            // The mask keeps the tint's colour and sets alpha to 0x30 (about 19% opacity), so the
            // default 0xFFED2E40 becomes 0x30ED2E40.
            void Refresh() => b.Background = active() ? Solid((tint & 0x00FFFFFF) | 0x30000000) : Brushes.Transparent;
            // This call sets the background from active() before any Ticker call.
            Refresh();
            Ticker.Every(b, Refresh);
        }
        return b;
    }

    /// <summary>A heading between groups of a panel.</summary>
    public static TextBlock Section(string title) => new()
    {
        Text = title, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Dim,
        Margin = new Thickness(0, 14, 0, 6),
    };

    /// <summary>
    /// A null weight means normal weight.
    /// </summary>
    public static TextBlock Label(string text, double size, bool dim, FontWeight? weight, bool wrap) => new()
    {
        Text = text, FontSize = size, Foreground = dim ? Dim : Text, FontWeight = weight ?? FontWeights.Normal,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap, Margin = new Thickness(0, 2, 0, 2),
    };

    public static Button Primary(string text, Action click, string? glyph = null) => Styled("PrimaryButton", text, click, glyph);
    public static Button Secondary(string text, Action click, string? glyph = null) => Styled("SecondaryButton", text, click, glyph);

    static Button Styled(string style, string text, Action click, string? glyph)
    {
        object content = text;
        if (glyph != null)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            // No brush is passed, so the icon takes the button's foreground from its style.
            row.Children.Add(Icon(glyph, 12));
            row.Children.Add(new TextBlock { Text = text, Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            content = row;
        }
        var b = new Button { Style = (Style)Application.Current.Resources[style], Content = content };
        b.Click += (_, _) => click();
        return b;
    }

    public static CheckBox Toggle(string text, bool value, Action<bool> changed)
    {
        var c = new CheckBox { Content = text, IsChecked = value, Foreground = Text, FontSize = 12, Margin = new Thickness(0, 3, 0, 3) };
        // Checked and Unchecked fire only when IsChecked changes. The initial value is set before
        // the handlers are attached, so it never reaches changed.
        c.Checked += (_, _) => changed(true);
        c.Unchecked += (_, _) => changed(false);
        return c;
    }

    public static ScrollViewer Scroll(UIElement content) => new()
    {
        Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false,
    };

    public static TextBox Field(string text, string placeholder, double width = double.NaN)
    {
        var box = new TextBox
        {
            Text = text, Width = width, FontSize = 12.5, Padding = new Thickness(6, 4, 6, 4),
            Background = Chrome, Foreground = Text, BorderBrush = LineBrush, CaretBrush = Text,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        // An empty placeholder adds no adorner at all.
        if (placeholder.Length > 0) Placeholder(box, placeholder);
        return box;
    }

    /// <summary>A dim hint drawn over an empty text box; it leaves the box's own properties alone.</summary>
    public static void Placeholder(TextBox box, string text)
    {
        Hint? hint = null;
        box.Loaded += (_, _) =>
        {
            // The adorner layer exists only once the box is in a tree under an adorner decorator,
            // so the hint is made on Loaded. The null check stops a repeated Loaded from stacking
            // a second hint.
            if (hint != null || AdornerLayer.GetAdornerLayer(box) is not { } layer) return;
            hint = new Hint(box, text) { IsHitTestVisible = false };
            layer.Add(hint);
        };
        // Removing the hint and clearing it lets the next Loaded add a fresh one to whatever layer
        // the box is then in.
        box.Unloaded += (_, _) => { if (hint != null) { AdornerLayer.GetAdornerLayer(box)?.Remove(hint); hint = null; } };
        // The adorner does not redraw when the text changes, so each change invalidates it and
        // OnRender decides again whether to draw.
        box.TextChanged += (_, _) => hint?.InvalidateVisual();
        box.IsVisibleChanged += (_, _) => hint?.InvalidateVisual();
    }

    sealed class Hint(TextBox box, string text) : Adorner(box)
    {
        protected override void OnRender(DrawingContext dc)
        {
            // The hint is drawn only while the box is empty and visible. A hidden box can still
            // have its adorner in the layer.
            if (box.Text.Length > 0 || !box.IsVisible) return;
            var ft = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(box.FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                box.FontSize, Dim, VisualTreeHelper.GetDpi(box).PixelsPerDip);
            dc.DrawText(ft, new Point(box.Padding.Left + box.BorderThickness.Left + 2, Math.Max(0, (box.ActualHeight - ft.Height) / 2)));
        }
    }

    /// <summary>A drop-down of labelled values; picking one hands its value on.</summary>
    public static ComboBox Choice<T>(IEnumerable<(string Label, T Value)> items, T current, Action<T> changed, double width = double.NaN)
    {
        var box = new ComboBox { Width = width, FontSize = 12, MinWidth = 120, VerticalContentAlignment = VerticalAlignment.Center };
        foreach (var (label, value) in items)
        {
            var item = new ComboBoxItem { Content = label, Tag = value };
            box.Items.Add(item);
            // Each match overwrites the selection, so the last item equal to current ends up
            // selected. When nothing matches, nothing is selected. Selecting here, before the
            // handler is attached, does not call changed.
            if (EqualityComparer<T>.Default.Equals(value, current)) box.SelectedItem = item;
        }
        // A cleared selection, or a Tag that is not a T, calls nothing.
        box.SelectionChanged += (_, _) => { if (box.SelectedItem is ComboBoxItem { Tag: T v }) changed(v); };
        return box;
    }

    static readonly uint[] Palette =
    [
        0xFFFFD60A, 0xFFFF9F0A, 0xFFFF453A, 0xFFFF375F, 0xFFBF5AF2,
        0xFF0A84FF, 0xFF30D158, 0xFF8E8E93, 0xFF000000, 0xFFFFFFFF,
    ];

    /// <summary>A row of colour dots; the current colour wears a ring.</summary>
    public static FrameworkElement Swatches(Func<uint> get, Action<uint> set)
    {
        var wrap = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        void Refresh()
        {
            foreach (Border dot in wrap.Children)
                dot.BorderBrush = (uint)dot.Tag == get() ? Text : Brushes.Transparent;
        }
        foreach (var c in Palette)
        {
            var dot = new Border
            {
                Width = 24, Height = 24, CornerRadius = new CornerRadius(12), Margin = new Thickness(0, 0, 6, 6),
                BorderThickness = new Thickness(2), Padding = new Thickness(2), Cursor = Cursors.Hand, Tag = c,
                Child = new Border { CornerRadius = new CornerRadius(8), Background = Solid(c) },
            };
            // The ring is redrawn straight after set, so it moves to the clicked dot at once.
            dot.MouseLeftButtonUp += (_, _) => { set(c); Refresh(); };
            wrap.Children.Add(dot);
        }
        Refresh();
        return wrap;
    }

    /// <summary>A labelled value with minus and plus buttons, kept within min..max.</summary>
    public static FrameworkElement Stepper(string label, Func<double> get, Action<double> set, double min, double max, double step, string unit = "")
    {
        var row = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var value = new TextBlock { Width = 50, FontSize = 12, Foreground = Text, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // "0.#" shows at most one decimal and drops a trailing zero, so 2 shows as "2" and 1.5 as
        // "1.5".
        void Show() => value.Text = $"{get():0.#}{unit}";
        // The new value is clamped: with min 0, max 10, step 3 and value 9, plus gives 10, not 12.
        void Step(double by) { set(Math.Clamp(get() + by, min, max)); Show(); }
        var plus = IconButton(Ic.Add, "More", () => Step(step), 24);
        var minus = IconButton("\uE738", "Less", () => Step(-step), 24);
        // Right-docked children stack from the right edge in the order added. Left to right this
        // gives label, minus, value, plus, and the label, added last, fills the rest.
        foreach (var e in new FrameworkElement[] { plus, value, minus }) { DockPanel.SetDock(e, Dock.Right); row.Children.Add(e); }
        row.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = Dim, VerticalAlignment = VerticalAlignment.Center });
        Show();
        return row;
    }

    /// <summary>The mark: a white B on a rounded tile in the brand gradient.</summary>
    public static FrameworkElement BranetecLogo(double size)
    {
        // The last argument is the gradient angle in degrees. The brush is frozen like the palette
        // brushes.
        var wash = new LinearGradientBrush(Color.FromRgb(0xED, 0x2E, 0x40), Color.FromRgb(0xC7, 0x29, 0x9E), 45);
        wash.Freeze();
        return new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.26), Background = wash,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "B", FontSize = size * 0.62, FontWeight = FontWeights.Black, Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
    }
}

/// <summary>An icon-only button. Refresh redraws the enabled and active look.</summary>
public sealed class IconBtn : Button
{
    readonly TextBlock glyph;
    readonly Func<bool>? active;

    public IconBtn(string glyph, string tip, Action click, double size, Func<bool>? active)
    {
        this.active = active;
        Style = (Style)Application.Current.Resources["FlatButton"];
        Width = Height = size;
        Padding = new Thickness(0);
        ToolTip = tip;
        // The glyph is 45% of the button, rounded, and at least 9. Size 28 gives 13, while size 16
        // gives 7, which is raised to 9.
        Content = this.glyph = U.Icon(glyph, Math.Max(9, Math.Round(size * 0.45)));
        Click += (_, _) => click();
        // This call must come after the glyph is assigned, since Refresh writes to it.
        Refresh();
        // An active button follows the state it shows, wherever that changes.
        if (active != null) Ticker.Every(this, Refresh);
    }

    public string Glyph { get => glyph.Text; set => glyph.Text = value; }

    public void Refresh()
    {
        bool on = active?.Invoke() == true;
        // Disabled wins over active, so a disabled active button still shows dim.
        glyph.Foreground = !IsEnabled ? U.Dim : on ? U.Accent : U.Text;
        // Without an active function the background is never touched, so the style's own
        // background stays.
        if (active != null) Background = on ? U.Solid(0x33ED2E40) : Brushes.Transparent;
    }
}
