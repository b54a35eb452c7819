/*
 * Builds the form-editing part of a side panel into the given StackPanel from one DocTab's current
 * state: buttons that arm the form-field tool with a pending kind, a detection action, a list of
 * the document's fields, and form data actions. Every document change goes through tab.Apply with
 * an undo-style label, a function over the document bytes and Change.Content, and success messages
 * appear only when Apply returns true. The field list is read once per Build call. Clicking a row
 * switches to Select, selects the field's first widget by object number and navigates to its
 * rectangle, which is also what decides whether a property card is shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using ZalleTor;
using ZalleTor.Annotations;

namespace Branetec;

/// <summary>
/// The Form group of the side panel: placing new fields, detecting blanks, the field list
/// with the selected field's properties, and form data import and export.
/// </summary>
public static class FormsPanel
{
    public static void Build(StackPanel p, DocTab tab)
    {
        p.Children.Add(U.Section("Add a field"));
        p.Children.Add(U.Label("Pick a kind, then drag on the page (or click for the default size).", 11.5, true, null, true));

        var kinds = new UniformGrid { Columns = 2, Margin = new Thickness(0, 6, 0, 0) };
        foreach (var kind in FieldKinds.Creatable)
        {
            var button = U.PanelButton(Glyph(kind), FieldKinds.Label(kind), null, () =>
            {
                // The pending kind is stored as the enum's name, and the highlight predicate below
                // compares with kind.ToString() the same way, so both must keep that form.
                tab.PendingFieldKind = kind.ToString();
                tab.Tool = Tool.FormField;
                tab.Notify();
            }, 0xFF0A84FF, () => tab.Tool == Tool.FormField && tab.PendingFieldKind == kind.ToString());
            kinds.Children.Add(button);
        }
        p.Children.Add(kinds);

        p.Children.Add(U.PanelButton(Ic.Select, "Select and move fields", "Drag to move, corners resize, Delete removes", () =>
        {
            tab.Tool = Tool.Select;
            tab.Notify();
        }, 0xFF0A84FF, () => tab.Tool == Tool.Select));

        p.Children.Add(U.Section("Auto-detect"));
        p.Children.Add(U.PanelButton(Ic.Magic, "Detect fields", "Blank lines, boxes and labels", async () =>
        {
            // Detection runs through AppModel.Shared.Work with a status message; a null result is
            // treated like an empty one.
            var found = await AppModel.Shared.Work<IReadOnlyList<DetectedField>>(
                "Looking for blanks...", _ => Forms.Detect(tab.Doc));
            if (found == null || found.Count == 0)
            {
                AppModel.Shared.Show("No new fields found.", false);
                return;
            }
            // The message reports found.Count, the number detected, and appears only when Apply
            // returns true.
            if (tab.Apply("Detect Fields", d => Forms.CreateMany(d.Bytes, found), Change.Content))
                AppModel.Shared.Show($"Added {found.Count} field(s)", false);
        }, 0xFF0A84FF, null));

        // Captured once, so the header count and rows reflect the document as it was when Build
        // ran.
        var fields = Forms.Fields(tab.Doc);
        p.Children.Add(U.Section($"Fields ({fields.Count})"));

        if (tab.SelectedAnnot is { } sel)
        {
            // The selection is a widget object number, so a field matches if any of its widgets
            // has that number; the card gets the widget number rather than the field name, and its
            // edits target that widget.
            var selected = fields.FirstOrDefault(f => f.Widgets.Any(w => w.ObjectNumber == sel));
            if (selected != null)
                p.Children.Add(Properties(tab, selected, sel));
        }

        // Only the first 200 fields get rows, while the header above still shows the full count.
        foreach (var field in fields.Take(200))
        {
            var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };

            // Deletion is keyed by the field's FullName, captured per iteration.
            var delete = U.IconButton(Ic.Delete, "Delete field",
                () => tab.Apply("Delete Field", d => Forms.DeleteField(d.Bytes, field.FullName), Change.Content),
                24, null);
            DockPanel.SetDock(delete, Dock.Right);
            row.Children.Add(delete);

            var open = new Button
            {
                Style = (Style)Application.Current.Resources["FlatButton"],
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(6, 4, 6, 4),
            };
            var line = new StackPanel { Orientation = Orientation.Horizontal };
            line.Children.Add(U.Icon(Glyph(field.Kind), 12, U.Solid(0xFF0A84FF)));
            line.Children.Add(new TextBlock
            {
                Text = field.FullName,
                FontSize = 12,
                Foreground = U.Text,
                Margin = new Thickness(8, 0, 0, 0),
                MaxWidth = 150,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // Empty values and "Off" are not shown, so a field whose value is "Off" shows only its
            // name.
            if (field.Value.Length > 0 && field.Value != "Off")
            {
                line.Children.Add(new TextBlock
                {
                    Text = "  " + field.Value,
                    FontSize = 11,
                    Foreground = U.Dim,
                    MaxWidth = 60,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
            }
            open.Content = line;
            open.Click += (_, _) =>
            {
                // Assumes each listed field has at least one widget; the rectangle is built in
                // left, bottom, right, top order.
                var widget = field.Widgets.First();
                tab.Tool = Tool.Select;
                tab.SelectedAnnot = widget.ObjectNumber;
                tab.Go(widget.Page, new PRect(widget.L, widget.B, widget.R, widget.T));
            };
            row.Children.Add(open);

            p.Children.Add(row);
        }

        p.Children.Add(U.Section("Form data"));
        p.Children.Add(U.PanelButton(Ic.Clear, "Clear form", "Empty every field",
            () => tab.Apply("Clear Form", d => Forms.ClearAll(d.Bytes), Change.Content), U.Muted, null));
        p.Children.Add(U.PanelButton(Ic.Export, "Export data (JSON)", null, () =>
        {
            string json = Forms.ExportJson(tab.Doc);
            // SaveCopy returning null means nothing was saved, so no message is shown; the JSON is
            // written as UTF-8 under a name derived from the tab title.
            if (AppModel.Shared.SaveCopy(Encoding.UTF8.GetBytes(json), tab.Title + " form data.json", "JSON|*.json") != null)
                AppModel.Shared.Show("Form data exported", false);
        }, U.Muted, null));
        p.Children.Add(U.PanelButton(Ic.Download, "Import data (JSON)", null, () =>
        {
            var dialog = new OpenFileDialog { Filter = "JSON|*.json" };
            if (dialog.ShowDialog() != true) return;
            // ImportJson reports the count through this ref local inside the Apply lambda, and it
            // is read only after Apply returns; the file itself is read inside the lambda, during
            // Apply.
            int filled = 0;
            if (tab.Apply("Import Form Data",
                    d => Forms.ImportJson(d.Bytes, File.ReadAllText(dialog.FileName), ref filled),
                    Change.Content))
                AppModel.Shared.Show($"Filled {filled} field(s)", false);
        }, U.Muted, null));
    }

    /// <summary>The property card of the selected field: name, flags and choices.</summary>
    private static FrameworkElement Properties(DocTab tab, FormField f, int widget)
    {
        var card = new StackPanel();
        card.Children.Add(U.Label(FieldKinds.Label(f.Kind) + " selected", 12, false, FontWeights.SemiBold, true));

        var name = U.Field(f.FullName, "", double.NaN);
        name.Margin = new Thickness(0, 6, 0, 0);
        name.KeyDown += (_, e) =>
        {
            // Only Enter commits, and only when the trimmed text is non-empty and differs from the
            // current full name.
            if (e.Key != Key.Enter || name.Text.Trim() == f.FullName || name.Text.Trim().Length == 0)
                return;
            tab.Apply("Rename Field", d => Forms.Rename(d.Bytes, widget, name.Text.Trim()), Change.Content);
        };
        card.Children.Add(name);
        card.Children.Add(U.Label("Press Enter to rename.", 10.5, true, null, true));

        // Each toggle sends a FieldEdit with just one property set.
        card.Children.Add(U.Toggle("Required", f.Required, v =>
            tab.Apply("Field Required", d => Forms.Edit(d.Bytes, widget, new FieldEdit { Required = v }), Change.Content)));
        card.Children.Add(U.Toggle("Read-only", f.ReadOnly, v =>
            tab.Apply("Field Read-only", d => Forms.Edit(d.Bytes, widget, new FieldEdit { ReadOnly = v }), Change.Content)));

        if (FieldKinds.NeedsOptions(f.Kind))
        {
            var choices = U.Secondary("Edit choices...", () =>
            {
                // Current options are joined one per line; a null result means the prompt was
                // dismissed, and nothing changes.
                string? text = Dialogs.Prompt("Choices", "One choice per line", string.Join("\n", f.Options), true);
                if (text == null) return;
                // Carriage returns are removed before splitting so Windows line endings work; for
                // example "A\r\n\r\n B" becomes ["A", "B"].
                var list = text.Replace("\r", "").Split('\n')
                    .Select(s => s.Trim())
                    .Where(s => s.Length > 0)
                    .ToList();
                // An all-blank entry leaves the existing choices untouched.
                if (list.Count > 0)
                    tab.Apply("Edit Choices", d => Forms.SetOptions(d.Bytes, widget, list), Change.Content);
            }, null);
            choices.Margin = new Thickness(0, 6, 0, 0);
            choices.HorizontalAlignment = HorizontalAlignment.Left;
            card.Children.Add(choices);
        }

        return new Border
        {
            Child = card,
            Background = U.Panel2,
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 8),
            BorderBrush = U.Solid(0x660A84FF),
            BorderThickness = new Thickness(1),
        };
    }

    /// <summary>
    /// Kinds without their own case fall back to the Ic.Form icon.
    /// </summary>
    private static string Glyph(FieldKind k) => k switch
    {
        FieldKind.Text => Ic.Text,
        FieldKind.CheckBox => "\uE8A5",
        FieldKind.Radio => Ic.Check,
        FieldKind.Button => Ic.Dot,
        FieldKind.Dropdown => Ic.ChevronDown,
        FieldKind.ListBox => "\uE8A1",
        FieldKind.Signature => Ic.Signature,
        _ => Ic.Form,
    };
}
