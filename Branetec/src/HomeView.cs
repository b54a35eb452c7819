/*
 * Builds a scrolling start page whose sections are an intro banner with open and create buttons, a
 * grid of tool cards, and a list of recent file paths. Every button and click handler goes through
 * the AppModel instance held in the app field, or through the static Dialogs and Actions helpers.
 * The sections are built once in the constructor, so the recent rows reflect app.Recents as it
 * stood when the view was created. AutoFitGrid lays out the tool cards in as many equal-width
 * columns as at least 230 pixels each allows.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace Branetec;

/// <summary>Landing screen with quick actions, featured tools and recent files.</summary>
public sealed class HomeView : ScrollViewer
{
    /// <summary>
    /// The order here is the order the cards appear in the grid, filled row by row; there are
    /// twelve entries.
    /// </summary>
    private static readonly ToolCategory[] Featured =
    {
        ToolCategory.Edit, ToolCategory.Comment, ToolCategory.FillSign, ToolCategory.Organize,
        ToolCategory.Combine, ToolCategory.Create, ToolCategory.Ocr, ToolCategory.Redact,
        ToolCategory.Protect, ToolCategory.Compress, ToolCategory.Export, ToolCategory.Compare,
    };

    private readonly AppModel app = AppModel.Shared;

    public HomeView()
    {
        Background = U.Chrome;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

        var col = new StackPanel { Margin = new Thickness(32), MaxWidth = 1100 };
        col.Children.Add(Hero());

        col.Children.Add(new TextBlock
        {
            Text = "Tools", FontSize = 17, FontWeight = FontWeights.Bold, Foreground = U.Text,
            Margin = new Thickness(0, 26, 0, 12),
        });
        var grid = new AutoFitGrid();
        foreach (var c in Featured) grid.Children.Add(ToolCard(c));
        col.Children.Add(grid);

        var head = new DockPanel { Margin = new Thickness(0, 26, 0, 10) };
        // The Clear button is added only when there are recent files to clear.
        if (app.Recents.Count > 0)
        {
            var clear = new Button
            {
                Style = (Style)Application.Current.Resources["FlatButton"],
                Content = "Clear", Foreground = U.Dim, Padding = new Thickness(8, 3, 8, 3),
            };
            clear.Click += (_, _) => app.ClearRecents();
            DockPanel.SetDock(clear, Dock.Right);
            // The docked-right button is added before the title because a DockPanel's last child
            // fills the remaining space, which leaves the title the left part of the row.
            head.Children.Add(clear);
        }
        head.Children.Add(new TextBlock
        {
            Text = "Recent files", FontSize = 17, FontWeight = FontWeights.Bold, Foreground = U.Text,
        });
        col.Children.Add(head);

        var list = new StackPanel();
        // An empty recents list gets a placeholder line instead of rows, so the panel below never
        // renders as an empty box.
        if (app.Recents.Count == 0)
        {
            list.Children.Add(new TextBlock
            {
                Text = "Files you open appear here.", Foreground = U.Dim, FontSize = 12.5,
                Margin = new Thickness(0, 26, 0, 26), HorizontalAlignment = HorizontalAlignment.Center,
            });
        }
        else
        {
            foreach (var p in app.Recents) list.Children.Add(RecentRow(p));
        }
        col.Children.Add(new Border
        {
            Child = list, Padding = new Thickness(0, 4, 0, 4), Background = U.Panel,
            CornerRadius = new CornerRadius(12),
        });

        col.Children.Add(new TextBlock
        {
            Text = "Branetec " + AppModel.VersionText + " for Windows", Foreground = U.Dim, FontSize = 11.5,
            Margin = new Thickness(0, 22, 0, 0), HorizontalAlignment = HorizontalAlignment.Center,
        });
        Content = col;
    }

    private FrameworkElement Hero()
    {
        var shell = new DockPanel();

        // Fixed 180 by 120 box with a dashed rounded outline; it is docked right in the banner.
        var dropZone = new Grid { Width = 180, Height = 120 };
        dropZone.Children.Add(new Rectangle
        {
            RadiusX = 14, RadiusY = 14,
            Stroke = U.Solid(0x40FFFFFFu), StrokeThickness = 1.5,
            StrokeDashArray = new DoubleCollection { 4, 3 },
        });
        var drop = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        drop.Children.Add(U.Icon(Ic.Download, 28, U.Accent));
        drop.Children.Add(new TextBlock
        {
            Text = "Drop files anywhere", Foreground = U.Dim, FontSize = 12, FontWeight = FontWeights.Medium,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0),
        });
        dropZone.Children.Add(drop);
        // Docked children go in first (drop zone right, logo left) so the text block, added last,
        // fills the space between them.
        DockPanel.SetDock(dropZone, Dock.Right);
        shell.Children.Add(dropZone);

        var logo = U.BranetecLogo(64);
        logo.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(logo, Dock.Left);
        shell.Children.Add(logo);

        var text = new StackPanel { Margin = new Thickness(22, 0, 12, 0) };
        text.Children.Add(new TextBlock
        {
            Text = "Welcome to Branetec", FontSize = 28, FontWeight = FontWeights.Heavy, Foreground = U.Text,
        });
        text.Children.Add(new TextBlock
        {
            Text = "View, edit, sign, organize, protect and convert PDFs. Everything runs on your PC.",
            FontSize = 13.5, Foreground = U.Dim, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
        });
        var row = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        // Each quick-action button gets its handler as a method group, so a click calls that
        // method directly.
        var open = U.Primary("Open File", app.OpenDialog, Ic.Folder);
        var blank = U.Secondary("New Blank PDF", app.NewBlank, Ic.Document);
        blank.Margin = new Thickness(10, 0, 0, 0);
        var create = U.Secondary("Create PDF", Actions.CreateFromFiles, Ic.Create);
        create.Margin = new Thickness(10, 0, 0, 0);
        row.Children.Add(open);
        row.Children.Add(blank);
        row.Children.Add(create);
        text.Children.Add(row);
        shell.Children.Add(text);

        // The gradient runs diagonally from top-left to bottom-right, from two translucent colours
        // into an opaque one at the end.
        var wash = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        wash.GradientStops.Add(new GradientStop(Color.FromArgb(0x38, 0xED, 0x2E, 0x40), 0));
        wash.GradientStops.Add(new GradientStop(Color.FromArgb(0x1A, 0xC7, 0x29, 0x9E), 0.45));
        wash.GradientStops.Add(new GradientStop(Color.FromRgb(0x25, 0x25, 0x29), 1));
        return new Border
        {
            Child = shell, Padding = new Thickness(26), CornerRadius = new CornerRadius(18),
            Background = wash, BorderBrush = U.LineBrush, BorderThickness = new Thickness(1),
        };
    }

    private FrameworkElement ToolCard(ToolCategory c)
    {
        var iconBg = new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(10),
            Background = U.Solid(Categories.Tint(c)),
            Child = U.Icon(Categories.Glyph(c), 17, Brushes.White),
        };
        var text = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = Categories.Title(c), FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = U.Text,
        });
        text.Children.Add(new TextBlock
        {
            Text = Categories.Blurb(c), FontSize = 11, Foreground = U.Dim, TextWrapping = TextWrapping.Wrap,
        });
        var row = new DockPanel();
        DockPanel.SetDock(iconBg, Dock.Left);
        row.Children.Add(iconBg);
        row.Children.Add(text);

        var card = new Border
        {
            Child = row, Padding = new Thickness(12), Height = 72,
            Margin = new Thickness(0, 0, 12, 12), CornerRadius = new CornerRadius(12),
            Background = U.Panel, BorderBrush = U.LineBrush, BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
        };
        card.MouseEnter += (_, _) =>
        {
            card.Background = U.Panel2;
            // Keeps the tint's low 24 bits and replaces the top byte with 0x99, so the hover
            // border follows each category's own tint.
            card.BorderBrush = U.Solid((Categories.Tint(c) & 0x00FFFFFFu) | 0x99000000u);
        };
        card.MouseLeave += (_, _) => { card.Background = U.Panel; card.BorderBrush = U.LineBrush; };
        card.MouseLeftButtonUp += (_, _) =>
        {
            // Combine, Create and Compare start their own flows and need no open document; every
            // other category acts on the active document.
            switch (c)
            {
                case ToolCategory.Combine: Dialogs.Combine(); break;
                case ToolCategory.Create: Actions.CreateFromFiles(); break;
                case ToolCategory.Compare: Dialogs.Compare(); break;
                default:
                    // With no active document the file dialog opens first, and app.Active is
                    // checked again afterwards so the tool is selected only if a document is now
                    // active; cancelling leaves nothing selected.
                    if (app.Active == null)
                    {
                        app.OpenDialog();
                        if (app.Active != null) app.Select(c);
                    }
                    else app.Select(c);
                    break;
            }
        };
        return card;
    }

    private FrameworkElement RecentRow(string path)
    {
        var row = new DockPanel { Margin = new Thickness(14, 8, 14, 8) };
        var icon = U.Icon(Ic.Document, 15, U.Accent);
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);

        // Existence is checked when the row is built, so a missing file shows no date and a dimmed
        // name.
        if (File.Exists(path))
        {
            var date = new TextBlock
            {
                Text = File.GetLastWriteTime(path).ToString("MMM d, yyyy"), FontSize = 11,
                Foreground = U.Dim, VerticalAlignment = VerticalAlignment.Center,
            };
            // The date is docked right before the text stack is added, so the stack takes the
            // remaining width and its directory line can be trimmed with an ellipsis.
            DockPanel.SetDock(date, Dock.Right);
            row.Children.Add(date);
        }

        var texts = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
        texts.Children.Add(new TextBlock
        {
            Text = Path.GetFileName(path), FontSize = 12.5, FontWeight = FontWeights.Medium,
            Foreground = File.Exists(path) ? U.Text : U.Dim,
        });
        texts.Children.Add(new TextBlock
        {
            Text = ShortDir(path), FontSize = 10.5, Foreground = U.Dim,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        row.Children.Add(texts);

        // A transparent background, rather than none, lets the whole row area receive mouse events
        // and not just the drawn text and icon.
        var host = new Border { Child = row, Background = Brushes.Transparent, Cursor = Cursors.Hand };
        host.MouseEnter += (_, _) => host.Background = U.Solid(0x12FFFFFFu);
        host.MouseLeave += (_, _) => host.Background = Brushes.Transparent;
        host.MouseLeftButtonUp += (_, _) =>
        {
            // The file is checked again at click time, since it may have been moved or deleted
            // after the row was built.
            if (File.Exists(path)) app.Open(path);
            else app.Show("That file was moved or deleted.", true);
        };
        return host;
    }

    /// <summary>
    /// Shortens a path's directory by replacing the user profile prefix with "~". With a profile of
    /// C:\Users\a, C:\Users\a\Docs\f.pdf gives "~\Docs", C:\Users\a\f.pdf gives "~", and
    /// C:\Users\ab\f.pdf stays "C:\Users\ab".
    /// </summary>
    private static string ShortDir(string path)
    {
        // A root path has no directory name, and it becomes an empty string here.
        var dir = Path.GetDirectoryName(path) ?? "";
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The separator test makes sure the prefix ends at a whole folder name; without it, a
        // sibling folder such as C:\Users\ab would also match the profile C:\Users\a.
        return dir.StartsWith(home, StringComparison.OrdinalIgnoreCase) && (dir.Length == home.Length || dir[home.Length] is '\\' or '/')
            ? "~" + dir[home.Length..]
            : dir;
    }
}

/// <summary>Grid that fits as many 230-pixel-wide columns as the available width allows.</summary>
public sealed class AutoFitGrid : Panel
{
    protected override Size MeasureOverride(Size available)
    {
        // Column count is the whole number of 230-pixel columns that fit, with a minimum of one,
        // and the width is split evenly among them. At 700 pixels: 3 columns of about 233.3 each.
        var cols = Math.Max(1, (int)(available.Width / 230));
        var cellW = available.Width / cols;
        double height = 0;
        int i = 0;
        foreach (UIElement child in InternalChildren)
        {
            child.Measure(new Size(cellW, double.PositiveInfinity));
            // Only the first child of each row adds its height. Twelve cards at 72 plus a 12
            // bottom margin (84 each) in 3 columns make 4 rows, so the total is 336.
            if (i++ % cols == 0) height += child.DesiredSize.Height;
        }
        // An infinite offered width cannot be returned as a size, so 900 is reported in its place.
        return new Size(double.IsInfinity(available.Width) ? 900 : available.Width, height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        // Recomputes the same column layout from the final width, so arrangement matches what was
        // measured whenever the widths agree.
        var cols = Math.Max(1, (int)(final.Width / 230));
        var cellW = final.Width / cols;
        double y = 0, rowH = 0;
        int i = 0;
        foreach (UIElement child in InternalChildren)
        {
            var col = i % cols;
            // A new row starts at each column zero after the first child, moving down by the
            // tallest child of the row just finished.
            if (col == 0 && i > 0) { y += rowH; rowH = 0; }
            // Each child gets the full cell width but only its own desired height, so shorter
            // children in a row stay top-aligned.
            child.Arrange(new Rect(col * cellW, y, cellW, child.DesiredSize.Height));
            rowH = Math.Max(rowH, child.DesiredSize.Height);
            i++;
        }
        return final;
    }
}
