/*
 * Builds the tools panel as a new WPF element tree each time Build is called: a header with back
 * and hide buttons, a divider, and a scrolling stack whose contents depend on
 * AppModel.Shared.Category. With no category, the stack lists every category. Picking one either
 * opens a whole-file dialog or selects that category. With a category set, Options hands the
 * shared StackPanel to one builder per category, and each builder appends sections, buttons,
 * toggles and steppers. Most controls act on the passed DocTab and then call Notify on it or on
 * the app model. Some labels are computed once at build time, so they are only current after a
 * rebuild, while ToolGrid and Organize register refresh callbacks with Ticker.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ZalleTor;
using ZalleTor.Annotations;
using ZalleTor.Editing;

namespace Branetec;

/// <summary>
/// The panel for the selected category: every option for every tool group, in one place.
/// </summary>
public static class ToolsSidebar
{
    /// <summary>
    /// Read on every access, so each handler sees whatever AppModel.Shared holds when the handler
    /// runs, not when the panel was built.
    /// </summary>
    static AppModel App => AppModel.Shared;

    /// <summary>
    /// Returns the whole panel with nothing cached, so counts and labels computed here are only
    /// refreshed by calling Build again. Children of root are added in dock order: the header and
    /// the rule are docked to the top, and the scroller is added last so it fills the remaining
    /// space.
    /// </summary>
    public static FrameworkElement Build(MainWindow win)
    {
        var root = new DockPanel();

        // Header with the category and a way back to the grid.
        var header = new DockPanel { Height = 46, Margin = new Thickness(14, 0, 10, 0) };
        if (App.Category is { } c)
        {
            // Leaving a category also resets the active tab, if there is one, to the Select tool
            // and turns off its page grid and form preparation modes, so no category-specific mode
            // survives the return to the list. Both the tab and the app are notified.
            var back = U.IconButton(Ic.ChevronLeft, "All tools", () => { App.Category = null; var a = App.Active; if (a != null) { a.Organizing = false; a.PreparingForm = false; a.Tool = Tool.Select; a.Notify(); } App.Notify(); }, 24);
            DockPanel.SetDock(back, Dock.Left); header.Children.Add(back);
        }
        var close = U.IconButton(Ic.Sidebar, "Hide panel", () => { App.ShowToolsPanel = false; App.Notify(); }, 24);
        DockPanel.SetDock(close, Dock.Right); header.Children.Add(close);
        // This is added last in the header so it takes the space between the back and hide
        // buttons. The title falls back to All tools both when no category is set and when
        // Categories.Title returns null.
        header.Children.Add(new TextBlock
        {
            Text = (App.Category is { } shown ? Categories.Title(shown) : null) ?? "All tools",
            FontSize = 14, FontWeight = FontWeights.Bold, Foreground = U.Text,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0),
        });
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var rule = new Border { Height = 1, Background = U.LineBrush };
        DockPanel.SetDock(rule, Dock.Top);
        root.Children.Add(rule);

        // Every option body below appends to this panel in order, and the panel is wrapped in a
        // scroller at the end.
        var stack = new StackPanel { Margin = new Thickness(12) };

        if (App.Category is { } cat)
        {
            // A category that needs a document shows an open prompt instead of its options while
            // no tab is active. Categories that do not need a document reach Options even with a
            // null tab.
            if (Categories.NeedsDocument(cat) && App.Active == null)
            {
                stack.Children.Add(U.Label($"Open a PDF to use {Categories.Title(cat)}.", 12, true, null, true));
                stack.Children.Add(U.Primary("Open File", App.OpenDialog));
            }
            else
            {
                Options(stack, cat, App.Active, win);
            }
        }
        else
        {
            // No category chosen: show every category as a list to pick from.
            foreach (var cc in Categories.All)
            {
                // cc is a new variable on each iteration, so each button's lambda picks its own
                // category.
                stack.Children.Add(U.PanelButton(Categories.Glyph(cc), Categories.Title(cc), Categories.Blurb(cc), () => Pick(cc), Categories.Tint(cc)));
            }
        }

        root.Children.Add(U.Scroll(stack));
        return root;
    }

    // Combine and Compare work on whole files, so they open a dialog rather than pointing the
    // current document.
    static void Pick(ToolCategory c)
    {
        // Combine and Compare are the only cases routed to dialogs. Every other category becomes
        // the app's selected category through App.Select.
        switch (c)
        {
            case ToolCategory.Combine: Dialogs.Combine(); break;
            case ToolCategory.Compare: Dialogs.Compare(); break;
            default: App.Select(c); break;
        }
    }

    // ---------------- Per-category option bodies ----------------

    static void Options(StackPanel p, ToolCategory cat, DocTab? tab, MainWindow win)
    {
        // Each case appends that category's controls to p. The tab! forms only satisfy the
        // nullable check, and the value passed is whatever App.Active held in Build.
        switch (cat)
        {
            case ToolCategory.Comment: Comment(p, tab!); break;
            case ToolCategory.Edit: Edit(p, tab!); break;
            case ToolCategory.FillSign: FillSign(p, tab!); break;
            case ToolCategory.PrepareForm: FormsPanel.Build(p, tab!); break;
            case ToolCategory.Organize: Organize(p, tab!); break;
            case ToolCategory.Redact: Redact(p, tab!); break;
            case ToolCategory.Protect: Protect(p, tab!); break;
            case ToolCategory.Ocr: Ocr(p, tab!); break;
            case ToolCategory.Export: Export(p, tab!); break;
            // Compress and Compare have no option body of their own: each gets a one-line
            // description and a button that opens the matching dialog.
            case ToolCategory.Compress: p.Children.Add(U.Label("Make a smaller copy of this PDF for email and sharing.", 12, true, null, true)); p.Children.Add(Spaced(U.Primary("Compress...", () => Dialogs.Compress(tab!)))); break;
            case ToolCategory.Compare: p.Children.Add(U.Label("Compare two versions of a document and see every word added or removed, page by page.", 12, true, null, true)); p.Children.Add(Spaced(U.Primary("Compare Files...", () => Dialogs.Compare()))); break;
            case ToolCategory.Stamps: Stamps(p, tab!); break;
            case ToolCategory.View: View(p, tab!, win); break;
            case ToolCategory.Combine: p.Children.Add(U.Primary("Choose Files to Combine", Dialogs.Combine)); break;
            // Create offers four ways to make a new document, and none of them uses the current
            // tab.
            case ToolCategory.Create:
                p.Children.Add(U.PanelButton(Ic.Document, "From files", "Images, Word, RTF, text, HTML", Actions.CreateFromFiles));
                p.Children.Add(U.PanelButton(Ic.Copy, "From clipboard", null, App.CreateFromClipboard));
                p.Children.Add(U.PanelButton(Ic.Document, "Blank page", null, App.NewBlank));
                p.Children.Add(U.PanelButton(Ic.Combine, "Combine files", null, Dialogs.Combine));
                break;
        }
    }

    /// <summary>
    /// Changes the element it is given and returns the same instance, so a constructor call can be
    /// wrapped inline. Left alignment keeps the button at its own width instead of stretching it
    /// across the panel.
    /// </summary>
    static FrameworkElement Spaced(FrameworkElement e) { e.Margin = new Thickness(0, 8, 0, 0); e.HorizontalAlignment = HorizontalAlignment.Left; return e; }

    // How the markup tools show up: a compact icon tile. Selected is solid brand color,
    // otherwise a soft panel tone.
    static FrameworkElement ToolGrid(DocTab tab, params Tool[] tools)
    {
        // Tiles are 77 wide and 56 high. The gap goes only into the right and bottom margins, so
        // tiles in the WrapPanel end up 6 apart without extra space on the outer left and top.
        const double size = 77, gap = 6;
        var grid = new WrapPanel();
        foreach (var tt in tools)
        {
            var icon = U.Icon(ToolInfo.Glyph(tt), 16);
            var label = new TextBlock
            {
                Text = ToolInfo.Title(tt), FontSize = 10.5, Foreground = U.Text,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 5, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis,
            };
            var inner = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            inner.Children.Add(icon);
            inner.Children.Add(label);
            var b = new Border { Width = size, Height = 56, Margin = new Thickness(0, 0, gap, gap), CornerRadius = new CornerRadius(9), Child = inner, Cursor = Cursors.Hand };
            // Recomputes the tile's look from tab.Tool. When this tile's tool is the current one,
            // it gets the brand background with a white icon and label; otherwise it gets the
            // panel tone with normal text.
            void Refresh()
            {
                bool s = tab.Tool == tt;
                b.Background = s ? U.Brand : U.Panel2;
                icon.Foreground = label.Foreground = s ? Brushes.White : U.Text;
            }
            Refresh();
            // Refresh runs once now for the initial state and is registered with Ticker against
            // the tile, so the highlight can follow tool changes made through other controls
            // without rebuilding the grid.
            Ticker.Every(b, Refresh);
            // Choosing a tool here also leaves the page grid and drops the selected annotation
            // before the tab is notified.
            b.MouseLeftButtonUp += (_, _) => { tab.Tool = tt; tab.Organizing = false; tab.SelectedAnnot = null; tab.Notify(); };
            grid.Children.Add(b);
        }
        return grid;
    }

    static void Comment(StackPanel p, DocTab tab)
    {
        p.Children.Add(U.Section("Markup"));
        // Thirteen tools are offered, and Select is included so the user can return to selecting
        // without leaving the category.
        p.Children.Add(ToolGrid(tab, Tool.Highlight, Tool.Underline, Tool.Strikeout, Tool.Squiggly, Tool.Note, Tool.Text, Tool.Draw, Tool.Rectangle, Tool.Oval, Tool.Line, Tool.Arrow, Tool.Eraser, Tool.Select));

        p.Children.Add(U.Section("Highlight color"));
        // Each swatch row reads and writes its own color on the tab through a getter and setter
        // pair, so highlight, stroke and text colors stay independent.
        p.Children.Add(U.Swatches(() => tab.MarkColor, c => tab.MarkColor = c));
        p.Children.Add(U.Section("Pen & shape color"));
        p.Children.Add(U.Swatches(() => tab.StrokeColor, c => tab.StrokeColor = c));
        p.Children.Add(U.Section("Text color"));
        p.Children.Add(U.Swatches(() => tab.TextColor, c => tab.TextColor = c));

        p.Children.Add(U.Stepper("Line width", () => tab.LineWidth, v => tab.LineWidth = v, 1, 20, 1, " pt"));
        p.Children.Add(U.Stepper("Text size", () => tab.FontSize, v => tab.FontSize = v, 6, 96, 1, " pt"));

        p.Children.Add(U.Section("Manage"));
        // Showing all comments switches the app's right panel and changes nothing on the tab.
        p.Children.Add(U.PanelButton(Ic.Comment, "Show all comments", null, () => { App.RightPanel = RightPanel.Comments; App.Notify(); }));
        p.Children.Add(U.PanelButton(Ic.Document, "Export comment summary", null, () => Actions.ExportCommentSummary(tab)));
        p.Children.Add(U.PanelButton(Ic.Delete, "Delete all comments", null, () => Actions.DeleteAllComments(tab), U.Red));
        var tip = U.Label("Tip: drag across text with a markup tool. Double-click a text box or note to edit it. Drag to move, use the corner handles to resize, Delete removes.", 11, true, null, true);
        tip.Margin = new Thickness(0, 8, 0, 0);
        p.Children.Add(tip);
    }

    static void Edit(StackPanel p, DocTab tab)
    {
        p.Children.Add(U.Section("Edit content"));
        // The trailing lambda passed to U.PanelButton tests whether that button's tool is the
        // tab's current tool. Only the buttons that switch tools pass one; the buttons that run
        // actions or open dialogs do not.
        p.Children.Add(U.PanelButton(Ic.Edit, "Edit text", "Click any line to rewrite it", () => SetTool(tab, Tool.EditText), 0xFFED2E40, () => tab.Tool == Tool.EditText));
        p.Children.Add(U.PanelButton(Ic.Text, "Add text", "Click anywhere to type", () => SetTool(tab, Tool.Text), 0xFFED2E40, () => tab.Tool == Tool.Text));
        p.Children.Add(U.PanelButton(Ic.Image, "Add image", "Place a picture or logo", () => Actions.PlaceImageFromFile(tab)));
        p.Children.Add(U.PanelButton(Ic.Link, "Add link", "Drag a box, link to web or page", () => SetTool(tab, Tool.Link), 0xFFED2E40, () => tab.Tool == Tool.Link));
        p.Children.Add(U.PanelButton(Ic.Crop, "Crop pages", "Drag the area to keep", () => SetTool(tab, Tool.Crop), 0xFFED2E40, () => tab.Tool == Tool.Crop));
        // Remove crop runs PageOps.Crop over every page index with a null area, inside a tab.Apply
        // step named Remove Crop and flagged Change.Pages. For a three-page document, the indices
        // passed are 0, 1 and 2.
        p.Children.Add(U.PanelButton(Ic.Undo, "Remove crop", "Restore full pages", () => tab.Apply("Remove Crop", d => PageOps.Crop(d.Bytes, Enumerable.Range(0, d.PageCount), null), Change.Pages)));

        p.Children.Add(U.Section("Page design"));
        p.Children.Add(U.PanelButton(Ic.Drop, "Watermark", "Text or image across pages", () => Dialogs.Watermark(tab), 0xFF0A84FF));
        p.Children.Add(U.PanelButton(Ic.Header, "Header & footer", "Page numbers, dates, Bates", () => Dialogs.HeaderFooter(tab), 0xFF0A84FF));
        p.Children.Add(U.PanelButton(Ic.Number, "Add page numbers", "\"Page 1 of N\" at the bottom", () =>
        {
            // tab.Apply returns a bool, and the confirmation message appears only when it is true.
            // The template's page and total placeholders are passed to Stamping.AddPageNumbers
            // exactly as written.
            if (tab.Apply("Add Page Numbers", d => Stamping.AddPageNumbers(d, "Page <<page>> of <<total>>"), Change.Content)) App.Show("Page numbers added");
        }, 0xFF0A84FF));
        p.Children.Add(U.PanelButton(Ic.Info, "Document properties", "Title, author, keywords", () => Dialogs.Metadata(tab), U.Muted));
    }

    /// <summary>
    /// Used by the tool buttons. Switching tools also sets SelectedAnnot to null so the new tool
    /// starts with nothing selected, and then the tab is notified.
    /// </summary>
    static void SetTool(DocTab tab, Tool t) { tab.Tool = t; tab.SelectedAnnot = null; tab.Notify(); }

    static void FillSign(StackPanel p, DocTab tab)
    {
        p.Children.Add(U.Section("Fill"));
        p.Children.Add(U.Label("Click any form field on the page to fill it in. Tab moves between fields.", 11.5, true, null, true));
        p.Children.Add(U.PanelButton(Ic.Text, "Add text", "Type on non-fillable forms", () => SetTool(tab, Tool.Text), 0xFFED2E40, () => tab.Tool == Tool.Text));
        // Switches to the Text tool and preloads TextPrefill with the current local date in the
        // current culture: abbreviated month, day without a leading zero, then a four-digit year.
        // The message then asks the user to click where the date goes.
        p.Children.Add(U.PanelButton(Ic.Calendar, "Add today's date", null, () => { SetTool(tab, Tool.Text); tab.TextPrefill = System.DateTime.Now.ToString("MMM d, yyyy"); App.Show("Click where the date goes"); }));
        p.Children.Add(U.PanelButton(Ic.Check, "Checkmark", null, () => Actions.PlaceSymbol(tab, "✓")));
        p.Children.Add(U.PanelButton(Ic.Cross, "Cross", null, () => Actions.PlaceSymbol(tab, "✗")));
        p.Children.Add(U.PanelButton(Ic.Dot, "Dot", null, () => Actions.PlaceSymbol(tab, "●")));

        p.Children.Add(U.Section("Sign"));
        // Sets SignatureField to null before opening the signature dialog, so a field chosen
        // earlier on this tab is not carried into this request.
        p.Children.Add(U.PanelButton(Ic.Signature, "Add signature", "Draw, type or import", () => { tab.SignatureField = null; Dialogs.Signature(tab); }, 0xFFAF52DE));

        // Every signature you have kept, one click away.
        SavedSignatures(p, tab);
    }

    // Draw a signature once, keep it, then stamp it on with a single click anywhere.
    static void SavedSignatures(StackPanel p, DocTab tab)
    {
        var saved = SignatureStore.Items();
        // With no saved items, nothing at all is added, not even the section header or the hint
        // line.
        if (saved.Count == 0) return;

        p.Children.Add(U.Section("Saved signatures"));
        foreach (var file in saved)
        {
            var img = new Image { Source = SignatureStore.Bitmap(file), Height = 36, Stretch = Stretch.Uniform };
            var card = new Border { Background = Brushes.White, CornerRadius = new CornerRadius(7), Padding = new Thickness(4), Child = img, Cursor = Cursors.Hand };
            // Each click reads the file's bytes and size again and hands them to
            // Actions.SetPending as a pending Signature. The message then asks for the click on
            // the page.
            card.MouseLeftButtonUp += (_, _) =>
            {
                var (w, h) = SignatureStore.Size(file);
                Actions.SetPending(tab, File.ReadAllBytes(file), w, h, "Signature");
                App.Show("Click the page to sign");
            };
            // Deleting a file changes the list, so after notifying the app the main window is
            // rebuilt to drop this row. If the application's main window is not a MainWindow, the
            // cast yields null and nothing is rebuilt.
            var del = U.IconButton(Ic.Delete, "Delete", () => { SignatureStore.Delete(file); App.Notify(); (System.Windows.Application.Current.MainWindow as MainWindow)?.Rebuild(); }, 26);
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            DockPanel.SetDock(del, Dock.Right);
            row.Children.Add(del);
            row.Children.Add(card);
            p.Children.Add(row);
        }
        p.Children.Add(U.Label("Click a signature, then click the page.", 11, true, null, true));
    }

    static void Organize(StackPanel p, DocTab tab)
    {
        p.Children.Add(U.Toggle("Page grid view", tab.Organizing, v => { tab.Organizing = v; tab.Notify(); App.Notify(); }));

        var status = U.Label("", 11.5, true, null, true);
        // With no selection, the status names the current page counting from 1, so CurrentPage 0
        // shows as page 1; otherwise it counts the selected pages. Registering with Ticker lets
        // the text keep up with selection changes after the panel is built.
        void Status() => status.Text = tab.SelectedPages.Count == 0 ? $"Acting on the current page ({tab.CurrentPage + 1})." : $"{tab.SelectedPages.Count} page(s) selected.";
        Status();
        Ticker.Every(status, Status);
        p.Children.Add(status);

        p.Children.Add(U.Section("Pages"));
        // Each page action reads tab.Targets when it is clicked, not when the panel is built.
        p.Children.Add(U.PanelButton(Ic.RotateLeft, "Rotate left", null, () => tab.Rotate(tab.Targets, -90), 0xFF34C759));
        p.Children.Add(U.PanelButton(Ic.Rotate, "Rotate right", null, () => tab.Rotate(tab.Targets, 90), 0xFF34C759));
        p.Children.Add(U.PanelButton(Ic.Delete, "Delete", null, () => tab.DeletePages(tab.Targets), U.Red));
        p.Children.Add(U.PanelButton(Ic.Duplicate, "Duplicate", null, () => tab.Duplicate(tab.Targets), 0xFF34C759));
        // New pages go after the highest target index: with targets 2 and 5, the insert position
        // is 6.
        p.Children.Add(U.PanelButton(Ic.Add, "Insert blank page", null, () => tab.InsertBlank(tab.Targets.Max() + 1), 0xFF34C759));
        p.Children.Add(U.PanelButton(Ic.Insert, "Insert from file", "PDF, images, Word, text", () => Actions.InsertFromFile(tab, tab.Targets.Max() + 1), 0xFF34C759));
        p.Children.Add(U.PanelButton(Ic.Reverse, "Reverse page order", null, tab.Reverse, 0xFF34C759));

        p.Children.Add(U.Section("Split & extract"));
        p.Children.Add(U.PanelButton(Ic.Extract, "Extract selected pages", "Opens them in a new tab", () => Actions.Extract(tab, tab.Targets), 0xFF34C759));
        p.Children.Add(U.PanelButton(Ic.Split, "Split document", "By page count or ranges", () => Dialogs.Split(tab), 0xFF34C759));
    }

    static void Redact(StackPanel p, DocTab tab)
    {
        p.Children.Add(U.Section("Mark"));
        p.Children.Add(U.PanelButton(Ic.Rect, "Mark areas", "Drag over text or images", () => SetTool(tab, Tool.RedactArea), U.Red, () => tab.Tool == Tool.RedactArea));
        p.Children.Add(U.PanelButton(Ic.Text, "Mark selected text", "Select text first with the Select tool", () => Actions.MarkSelectionForRedaction(tab), U.Red));

        p.Children.Add(U.Section("Find text & redact"));
        var find = U.Field("", "Word or phrase", 170);
        bool matchCase = false;
        // Pressing Enter in the field and clicking the Mark button run the same RedactText call
        // with the field's current text.
        find.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Actions.RedactText(tab, find.Text, matchCase); };
        var row = new DockPanel();
        var go = U.Secondary("Mark", () => Actions.RedactText(tab, find.Text, matchCase));
        go.Margin = new Thickness(6, 0, 0, 0);
        DockPanel.SetDock(go, Dock.Right);
        row.Children.Add(go);
        row.Children.Add(find);
        p.Children.Add(row);
        // matchCase is a local captured by all three lambdas, so flipping the toggle changes what
        // the next Enter or Mark uses. It starts false, matching the toggle's initial state.
        p.Children.Add(U.Toggle("Match case", false, v => matchCase = v));

        p.Children.Add(U.Section("Sensitive info"));
        // Adds one button per entry in Redaction.Patterns, each passing its own pattern and
        // display name.
        foreach (var (name, pattern) in Redaction.Patterns)
        {
            p.Children.Add(U.PanelButton(Ic.Search, name, null, () => Actions.RedactPattern(tab, pattern, name), 0xFFFF9500));
        }

        p.Children.Add(U.Section("Apply"));
        // The count is read once while building, so it only changes when the panel is rebuilt.
        p.Children.Add(U.Label($"{Actions.MarkCount(tab)} area(s) marked", 12, false, FontWeights.Medium, true));
        var wrap = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        wrap.Children.Add(U.Primary("Apply Redactions", () => Actions.ApplyRedactions(tab)));
        // Clearing deletes every annotation of kind Redact, inside a tab.Apply step named Clear
        // Redaction Marks and flagged as a comments change.
        var clear = U.Secondary("Clear Marks", () => tab.Apply("Clear Redaction Marks", d => Annots.DeleteWhere(d, a => a.Kind == AnnotKind.Redact), Change.Comments), null);
        clear.Margin = new Thickness(8, 0, 0, 0);
        wrap.Children.Add(clear);
        p.Children.Add(wrap);
        var warn = U.Label("Applying burns black boxes in and deletes the content under them. Undo works until you save.", 11, true, null, true);
        warn.Margin = new Thickness(0, 8, 0, 0);
        p.Children.Add(warn);
    }

    static void Protect(StackPanel p, DocTab tab)
    {
        p.Children.Add(U.Section("Status"));
        // RemoveSecurity wins outright. Otherwise a pending NewSecurity is used, falling back to
        // DocSecurity.Preserved of the current security, and a null result counts as not
        // encrypted. For example, with RemoveSecurity false, no NewSecurity and an encrypted
        // preserved setting, the result is true.
        bool encryptedOnSave = !tab.RemoveSecurity && (tab.NewSecurity ?? DocSecurity.Preserved(tab.Security))?.IsEncrypted == true;
        var st = new StackPanel { Orientation = Orientation.Horizontal };
        st.Children.Add(U.Icon(encryptedOnSave ? Ic.Lock : Ic.Unlock, 13, encryptedOnSave ? U.Solid(0xFF39A064) : U.Dim));
        st.Children.Add(new TextBlock
        {
            Text = encryptedOnSave ? (tab.IsDirty ? "Password protection on save" : "Password protected")
                         : (tab.RemoveSecurity ? "Security removed on save" : "Not protected"),
            FontSize = 12.5, Foreground = U.Text, Margin = new Thickness(8, 0, 0, 0),
        });
        p.Children.Add(st);
        // This note appears only when the tab's current security reports restricted changes.
        if (tab.Security.Restricted)
            p.Children.Add(U.Label("The owner restricts some changes. Branetec asks for the permissions password when needed.", 11, true, null, true));

        p.Children.Add(U.Section("Protect"));
        p.Children.Add(U.PanelButton(Ic.Lock, "Protect with password", "Open password and permissions", () => Dialogs.Protect(tab)));
        p.Children.Add(U.PanelButton(Ic.Unlock, "Remove security", "Save without a password", () => Actions.RemoveSecurity(tab)));

        p.Children.Add(U.Section("Privacy"));
        p.Children.Add(U.PanelButton(Ic.EyeOff, "Remove hidden information", "Metadata, scripts, authors, hidden content", () => Actions.Sanitize(tab), U.Red));
        p.Children.Add(U.PanelButton(Ic.EyeOff, "Redact content", "Black out and delete", () => App.Select(ToolCategory.Redact), U.Red));
        p.Children.Add(U.PanelButton(Ic.Info, "Document properties", null, () => Dialogs.Metadata(tab), U.Muted));
        // Changing the flatten choice marks the tab dirty, because it alters what the next save
        // writes even though page content is untouched. The content is replaced with a wrapping
        // TextBlock carrying the same text so the long label can wrap.
        var flat = U.Toggle("Flatten comments and form fields on save", tab.FlattenOnSave, v => { tab.FlattenOnSave = v; tab.IsDirty = true; tab.Notify(); });
        flat.Content = new TextBlock { Text = "Flatten comments and form fields on save", TextWrapping = TextWrapping.Wrap };
        flat.Margin = new Thickness(0, 10, 0, 0);
        p.Children.Add(flat);
    }

    static void Ocr(StackPanel p, DocTab tab)
    {
        // Counts the pages that ZalleTor's OCR check reports as needing recognition. This runs
        // once per build and checks every page.
        int need = Enumerable.Range(0, tab.PageCount).Count(i => ZalleTor.Convert.Ocr.NeedsOcr(tab.Doc, i));
        p.Children.Add(U.Label($"{need} of {tab.PageCount} page(s) have no searchable text.", 12.5, false, null, true));

        p.Children.Add(U.Section("Options"));
        // These are plain locals captured by the radio and toggle handlers and read when Recognize
        // Text is clicked. Each starts true, matching the initial state of the controls.
        bool all = true, skip = true, accurate = true;
        var allPages = new RadioButton { Content = "All pages", IsChecked = true, GroupName = "ocrpages" };
        var onePage = new RadioButton { Content = "Current page", GroupName = "ocrpages" };
        allPages.Checked += (_, _) => all = true;
        onePage.Checked += (_, _) => all = false;
        p.Children.Add(allPages);
        p.Children.Add(onePage);
        p.Children.Add(U.Toggle("Skip pages that already have text", true, v => skip = v));
        p.Children.Add(U.Toggle("Accurate (slower)", true, v => accurate = v));
        // All pages is passed as null, and Current page as a one-element array holding the page
        // index at the moment of the click.
        p.Children.Add(Spaced(U.Primary("Recognize Text", () => Actions.Ocr(tab, all ? null : new[] { tab.CurrentPage }, skip, accurate))));

        var note = U.Label("Uses the OCR built into Windows. Adds an invisible text layer so scans become searchable, selectable and readable aloud.", 11, true, null, true);
        note.Margin = new Thickness(0, 8, 0, 0);
        p.Children.Add(note);
        // This is only a hint: the Recognize Text button is added whether or not OCR is available.
        if (!ZalleTor.Convert.Ocr.IsAvailable)
            p.Children.Add(U.Label("No OCR language is installed. Add one in Settings > Time & language > Language & region.", 11, false, null, true));
    }

    static void Export(StackPanel p, DocTab tab)
    {
        p.Children.Add(U.Section("Convert to"));
        // Adds one button per ExportFormat value, in enum order. Image formats get an image icon
        // and the rest a document icon, and each lambda captures its own f.
        foreach (var f in (ZalleTor.Convert.ExportFormat[])Enum.GetValues(typeof(ZalleTor.Convert.ExportFormat)))
        {
            p.Children.Add(U.PanelButton(ZalleTor.Convert.Exporter.IsImage(f) ? Ic.Image : Ic.Document, ZalleTor.Convert.Exporter.DisplayName(f), null, () => Actions.QuickExport(tab, f), 0xFFFF9500));
        }
        p.Children.Add(U.PanelButton(Ic.More, "More options...", null, () => Dialogs.Export(tab), U.Muted));
    }

    static void Stamps(StackPanel p, DocTab tab)
    {
        p.Children.Add(U.Section("Standard stamps"));
        // Stamp cards are laid out in two equal columns.
        var grid = new UniformGrid { Columns = 2 };
        foreach (var (name, color) in ZalleTor.Annotations.Annots.StandardStamps)
        {
            // The card shows the name upper-cased, but PlaceStamp receives the name as stored,
            // together with its color.
            var txt = new TextBlock
            {
                Text = name.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeights.Black,
                Foreground = U.Solid(color), HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, FontFamily = new FontFamily("Arial Black"),
            };
            var box = new Border
            {
                BorderBrush = U.Solid(color), BorderThickness = new Thickness(2.5), CornerRadius = new CornerRadius(6),
                Child = txt, Padding = new Thickness(6, 3, 6, 3), HorizontalAlignment = HorizontalAlignment.Center,
            };
            var card = new Border
            {
                Background = U.Solid(0xEBFFFFFF), CornerRadius = new CornerRadius(8), Padding = new Thickness(6),
                Child = box, Cursor = Cursors.Hand, Height = 44, Margin = new Thickness(0, 0, 8, 8),
            };
            card.MouseLeftButtonUp += (_, _) => Actions.PlaceStamp(tab, name, color);
            grid.Children.Add(card);
        }
        p.Children.Add(grid);
        p.Children.Add(U.Section("Custom"));
        // The prompt offers PAID as the default text. A null, empty or whitespace answer places
        // nothing.
        p.Children.Add(U.PanelButton(Ic.Text, "Custom text stamp", null, () => { var s = Dialogs.Prompt("Custom stamp", "Stamp text", "PAID"); if (!string.IsNullOrWhiteSpace(s)) Actions.PlaceStamp(tab, s!, 0xFFD9262E); }, 0xFFFF9500));
        p.Children.Add(U.PanelButton(Ic.Image, "Image stamp", null, () => Actions.PlaceImageFromFile(tab), 0xFFFF9500));
    }

    static void View(StackPanel p, DocTab tab, MainWindow win)
    {
        p.Children.Add(U.Section("Page display"));
        // A new zoom is requested only while FitWidth is on, so a width-fitted zoom is recomputed
        // for the new layout and a fixed zoom is left as it is.
        p.Children.Add(U.Choice(new[] { ("Single Page", DisplayMode.Single), ("Continuous", DisplayMode.Continuous), ("Two Page", DisplayMode.TwoUp), ("Two Page Continuous", DisplayMode.TwoUpContinuous) }, tab.DisplayMode, m => { tab.DisplayMode = m; if (tab.FitWidth) tab.RequestZoom(); tab.Notify(); }));

        p.Children.Add(U.Section("Zoom"));
        var wrap = new WrapPanel();
        // The zoom buttons act on the window's ActiveView and do nothing when there is none.
        wrap.Children.Add(U.Secondary("Fit Width", () => win.ActiveView?.FitWidth()));
        var fp = U.Secondary("Fit Page", () => win.ActiveView?.FitPage()); fp.Margin = new Thickness(6, 0, 0, 0);
        wrap.Children.Add(fp);
        // The 100% button clears FitWidth on the tab before zooming to 1.
        var hundred = U.Secondary("100%", () => { tab.FitWidth = false; win.ActiveView?.ZoomTo(1); }); hundred.Margin = new Thickness(6, 0, 0, 0);
        wrap.Children.Add(hundred);
        p.Children.Add(wrap);

        p.Children.Add(U.Section("Reading"));
        p.Children.Add(U.Toggle("Night mode", tab.NightMode, v => { tab.NightMode = v; tab.Notify(); }));
        // The label is chosen from App.Speaking at build time, which is why toggling speech also
        // rebuilds the window.
        p.Children.Add(U.PanelButton(Ic.Speaker, App.Speaking ? "Stop reading" : "Read out loud", "From the current page",
            () => { App.ToggleSpeech(); win.Rebuild(); }, U.Muted));
        // Read mode only sets the app flag and notifies the app.
        p.Children.Add(U.PanelButton(Ic.Book, "Read mode", "Hide panels (Ctrl+Shift+R, Esc to leave)", () => { App.ReadMode = true; App.Notify(); }, U.Muted));
        p.Children.Add(U.PanelButton(Ic.FullScreen, "Full screen", "F11", win.ToggleFullScreen, U.Muted));
        p.Children.Add(U.PanelButton(Ic.Print, "Print", null, () => Printing.Print(tab), U.Muted));
    }
}
