/*
 * Lets the user fill in the form field under the cursor. It finds the field that owns the clicked
 * widget, then acts on the field's kind: checkboxes and radio options are set straight away,
 * choice fields get a context menu, and signatures open a dialog. Text kinds get an inline editor,
 * where Tab moves to the next fillable text field. Every value change goes through Fill, which
 * records one "Fill Field" edit on the tab.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalleTor;
using ZalleTor.Annotations;

namespace Branetec;

/// <summary>Use-mode fill for the field under the cursor: text editing for the
/// text fields, a small menu for choice fields, and a toggle for checkboxes and
/// radio options.</summary>
public static class FormFill
{
    public static void Begin(PageView view, DocTab tab, AnnotInfo widget, Rect at, Canvas surface)
    {
        // Finds the first field that has a widget with the clicked annotation's object number and
        // keeps both the field and that widget.
        var hit = Forms.Fields(tab.Doc)
            .Select(f => (field: f,
                widget: f.Widgets.FirstOrDefault(w => w.ObjectNumber == widget.Obj)))
            .FirstOrDefault(x => x.widget != null);
        // If no field owns the widget, the click does nothing.
        if (hit.field == null) return;
        var (field, w) = hit;

        if (field.ReadOnly) { AppModel.Shared.Show("This field is read-only.", false); return; }

        switch (field.Kind)
        {
            case FieldKind.CheckBox:
                // The checkbox turns on if it is empty or "Off", using the widget's own on-state
                // or "Yes"; any other value turns it off.
                Fill(tab, field.FullName,
                     field.Value is ("" or "Off") ? (w.OnState ?? "Yes") : "Off");
                break;
            case FieldKind.Radio:
                // Choosing a radio option stores that widget's on-state as the value of the whole
                // field.
                Fill(tab, field.FullName, w.OnState ?? "Off");
                break;
            case FieldKind.Dropdown or FieldKind.ListBox:
                var menu = new ContextMenu { PlacementTarget = view, Placement =
                    System.Windows.Controls.Primitives.PlacementMode.RelativePoint };
                for (int i = 0; i < field.Options.Count; i++)
                {
                    string label = field.Options[i];
                    // The export value is used when one exists at the same index, otherwise the
                    // label is used; options ["Yes","No"] with exports ["Y"] store "Y" and "No".
                    string value = i < field.OptionExports.Count ? field.OptionExports[i] : label;
                    // Labels are padded to the same indent so the check mark lines up against the
                    // current value.
                    var item = new MenuItem { Header = (field.Value == value ? "✓ " : "    ") + label };
                    item.Click += (_, _) => Fill(tab, field.FullName, value);
                    menu.Items.Add(item);
                }
                if (field.Kind == FieldKind.Dropdown)
                {
                    menu.Items.Add(new Separator());
                    var other = new MenuItem { Header = "    Type a value..." };
                    other.Click += (_, _) =>
                    {
                        // The prompt starts with the current value; a null result means it was
                        // cancelled and nothing is written.
                        string? v = Dialogs.Prompt(field.PartialName, "Value", field.Value);
                        if (v != null) Fill(tab, field.FullName, v);
                    };
                    menu.Items.Add(other);
                }
                // Converts the widget's bottom-left corner from surface coordinates to view
                // coordinates so the menu drops just below the field.
                var p = surface.TranslatePoint(new Point(at.X, at.Bottom), view);
                menu.HorizontalOffset = p.X; menu.VerticalOffset = p.Y;
                // The click that opened this is still travelling (PreviewMouseLeftButton
                // -> Click), and WPF would see it as the gesture that closes the popup and
                // close it again: a menu that cannot choose anything. If the button is
                // still down, open only once it has been let go.
                if (Mouse.LeftButton == MouseButtonState.Pressed)
                {
                    var win = Window.GetWindow(view);
                    if (win != null)
                    {
                        // Starts as null so the lambda can refer to itself and unsubscribe after
                        // the first release.
                        MouseButtonEventHandler? onUp = null;
                        onUp = (_, _) =>
                        {
                            win.PreviewMouseLeftButtonUp -= onUp!;
                            view.Dispatcher.BeginInvoke(
                                System.Windows.Threading.DispatcherPriority.Input,
                                () => menu.IsOpen = true);
                        };
                        win.PreviewMouseLeftButtonUp += onUp;
                        // Returns so the menu opens from the deferred handler, not now; with no
                        // window the code falls through and opens it at once.
                        return;
                    }
                }
                menu.IsOpen = true;
                break;
            case FieldKind.Signature:
                // The field name is stored on the tab before the signature dialog opens.
                tab.SignatureField = field.FullName;
                Dialogs.Signature(tab);
                break;
            case FieldKind.Button:
                break;
            default:
                // Every kind not listed above is filled through the inline text editor.
                EditText(view, tab, field, w);
                break;
        }
    }

    private static void EditText(PageView view, DocTab tab, FormField field, FormWidget w)
    {
        // With no font size set, the size is 0.65 of the widget height, kept between 8 and 14:
        // height 20 gives 13 and height 30 gives 14.
        double size = field.FontSize > 0 ? field.FontSize
                                         : Math.Clamp((w.T - w.B) * 0.65, 8, 14);
        view.OpenEditor(w.Page, new PRect(w.L, w.B, w.R, w.T), field.Value, text =>
        {
            // An unchanged value is not written back.
            if (text == field.Value) return;
            // Single-line fields drop CR and turn LF into a space, so "a\r\nb" becomes "a b".
            Fill(tab, field.FullName,
                 field.Kind == FieldKind.MultilineText ? text
                                                  : text.Replace("\r", "").Replace("\n", " "));
        }, size);
        // Tab to the next field so a whole form can be filled without the mouse.
        var box = view.Surface.Children.OfType<TextBox>().LastOrDefault();
        if (box == null) return;
        box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Tab) return;
            e.Handled = true;
            // Tab order covers writable text widgets by page, then top edge from the highest down,
            // then left edge.
            var fields = Forms.Fields(tab.Doc)
                .Where(f => f.Kind is FieldKind.Text or FieldKind.MultilineText && !f.ReadOnly)
                .SelectMany(f => f.Widgets.Select(x => (f, x)))
                .OrderBy(x => x.x.Page).ThenByDescending(x => x.x.T).ThenBy(x => x.x.L)
                .ToList();
            int at = fields.FindIndex(x => x.x.ObjectNumber == w.ObjectNumber);
            view.CloseEditor(true);
            if (fields.Count == 0) return;
            // The index wraps in both directions: with 3 widgets, Tab from index 2 gives (2+1+3)%3
            // = 0, and Shift+Tab from 0 gives 2.
            var next = fields[(at + (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1) + fields.Count) % fields.Count];
            // Looks up the field again in the current document so the next editor shows fresh
            // values, falling back to the old object if it is not found.
            var nf = Forms.Field(tab.Doc, next.f.FullName) ?? next.f;
            tab.Go(next.x.Page, new PRect(next.x.L, next.x.B, next.x.R, next.x.T));
            // Queued at Background priority, so the editor opens after the navigation from Go and
            // the closing of the previous editor have been handled.
            view.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                () => EditText(view, tab, nf, nf.Widgets.First(x => x.ObjectNumber == next.x.ObjectNumber)));
        };
    }

    /// <summary>
    /// Every fill is one "Fill Field" edit that passes a one-entry name-to-value map to Forms.Fill
    /// and is tagged Change.Forms.
    /// </summary>
    public static void Fill(DocTab tab, string name, string value)
        => tab.Apply("Fill Field", d => Forms.Fill(d.Bytes, new Dictionary<string, string> { [name] = value }),
                     Change.Forms);
}
