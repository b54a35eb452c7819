/*
 * Connects UI actions to the core's document operations. Each edit runs through tab.Apply with an
 * undo label, a transform of the document bytes and a Change category, and selection updates
 * happen only when Apply reports success. Creating a field resolves the pending kind, sizes the
 * box, asks for choices, joins an existing radio group when one is selected, and names the field
 * before it is created. Editing text either rewrites an existing line in place or adds a FreeText
 * annotation. A line the core cannot rewrite is covered with a whiteout and retyped instead.
 */
using ZalleTor;
using ZalleTor.Annotations;
using ZalleTor.Convert;
using ZalleTor.Editing;

namespace Branetec;

/// <summary>Glue that drives the core's document operations from the UI.</summary>
public static class Integration
{
    public static byte[] Flatten(byte[] pdf) => Forms.FlattenAnnotations(pdf);
    public static byte[] PrepareForms(byte[] pdf) => Forms.EnsureAcroForm(pdf);

    /// <summary>
    /// The new rectangle is passed to Forms.Resize as (left, bottom, right, top).
    /// </summary>
    public static void MoveField(DocTab tab, AnnotInfo widget, PRect to)
        => tab.Apply("Move Field", d => Forms.Resize(d.Bytes, widget.Obj,
               (to.L, to.B, to.R, to.T)), Change.Content);

    public static void DeleteField(DocTab tab, AnnotInfo widget)
    {
        // The selection is cleared only if the delete succeeded, because the selected widget no
        // longer exists after that.
        if (tab.Apply("Delete Field", d => Forms.Delete(d.Bytes, widget.Obj), Change.Content))
        {
            tab.SelectedAnnot = null;
            tab.Notify();
        }
    }

    // ---------------------------------------------------------------- Create

    public static void CreateField(DocTab tab, int page, PRect rect)
    {
        // A missing or unparseable pending kind falls back to a text field.
        if (!Enum.TryParse<FieldKind>(tab.PendingFieldKind, out var kind)) kind = FieldKind.Text;
        // For example, with a default size of 150×20, a click at (100, 700) gives the box L100
        // B680 R250 T700.
        var size = FieldKinds.DefaultSize(kind);
        // A plain click gives a default-size box hanging down from the point.
        if (rect.W < 6 || rect.H < 6)
            rect = new PRect(rect.L, rect.T - size.H, rect.L + size.W, rect.T);

        string? name = null;
        IReadOnlyList<string>? choices = null;
        if (FieldKinds.NeedsOptions(kind))
        {
            // Cancelling the choices prompt cancels the whole creation.
            string? raw = Dialogs.Prompt(FieldKinds.Label(kind) + " choices",
                "One choice per line", "Option 1\nOption 2\nOption 3",
                multiline: true);
            if (raw == null) return;
            // Line breaks are normalised, entries are trimmed and blank lines dropped, so "A\r\n\n
            // B " gives ["A","B"].
            choices = raw.Replace("\r", "").Split('\n')
                         .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            // If every line is blank, no field is created.
            if (choices.Count == 0) return;
        }
        if (kind == FieldKind.Radio)
        {
            var selected = tab.SelectedAnnot;
            if (selected != null)
            {
                int sel = selected.Value;
                // When a radio widget is selected, the new widget reuses that group's full name
                // and so becomes another option in the same group.
                if (Forms.Fields(tab.Doc).FirstOrDefault(f =>
                        f.Kind == FieldKind.Radio && f.Widgets.Any(w => w.ObjectNumber == sel))
                    is { } existing) name = existing.FullName;
            }
        }

        // Any other field, or a radio with no radio group selected, gets a fresh unique name.
        name ??= Forms.UniqueName(tab.Doc, kind);
        // Set through Create's out parameter inside the Apply lambda, and read only after Apply
        // reports success.
        int obj = 0;
        if (tab.Apply("Add " + FieldKinds.Label(kind),
                      d => Forms.Create(d.Bytes, page, kind, (rect.L, rect.B, rect.R, rect.T),
                                        name, new FieldOptions { Choices = choices }, out obj),
                      Change.Content))
        {
            // The new widget is selected.
            tab.SelectedAnnot = obj;
            tab.Notify();
        }
    }

    // ------------------------------------------------------------------ Create

    public static byte[] BlankPdf() => Creator.Blank();

    public static byte[] CreateFromImages(IEnumerable<byte[]> images) =>
        Creator.FromImages(images);

    /// <summary>
    /// Both text and file creation use default CreateOptions.
    /// </summary>
    public static byte[] CreateFromText(string text) => Creator.FromPlainText(text, new CreateOptions());
    public static byte[] CreateFromFile(string path) => Creator.FromFile(path, new CreateOptions());

    // ------------------------------------------------------- edit existing text

    /// <summary>Two routes into the content editor: a real text line is rewritten
    /// in place, keeping its size, weight, slant and colour; any other spot in the
    /// page opens a plain place-and-type box, added as a FreeText annotation — no
    /// editing of existing text at all.</summary>
    public static void BeginEditText(PageView view, DocTab tab, int page, double x, double y)
    {
        // Stops before any editor opens if content changes are not allowed on this tab.
        if (!tab.EnsureAllowed(Change.Content)) return;

        // A null result means there is no editable text line at the point, so the Add Text route
        // is taken.
        var line = ContentEditor.EditableLine(tab.Doc, page, x, y);
        if (line == null)
        {
            // Add Text at a spot that isn't a line: a small box whose result is
            // fitted to the words and added as a FreeText annotation above the page.
            var box = new PRect(x, y - tab.FontSize, x + 160, y + tab.FontSize * 0.3);
            // The box is 160 wide and runs from one font size below y to 0.3 of a font size above
            // it: size 12 at y = 500 gives B488 and T503.6.
            view.OpenEditor(page, box, "", text =>
            {
                // Blank or whitespace-only input adds nothing.
                if (string.IsNullOrWhiteSpace(text)) return;
                var fitted = Annots.FittedTextRect(text, tab.FontSize, x, y + tab.FontSize * 0.2);
                tab.Apply("Add Text", d => Annots.Add(d.Bytes, page, new AnnotSpec
                {
                    Kind = AnnotKind.FreeText, Rect = fitted, Contents = text,
                    Color = tab.TextColor, FontSize = tab.FontSize, Width = 0
                }).Pdf, Change.Comments);
            }, 0);
            return;
        }
        var r = line.Rect;
        // Uses the line's own font size if known, otherwise 0.8 of the line height with a minimum
        // of 6: height 15 gives 12, height 5 gives 6.
        double size = line.Font?.Size ?? Math.Max(6, (r.T - r.B) * 0.8);
        bool readable = ContentEditor.IsReadable(line.Text);
        if (!readable)
            AppModel.Shared.Show(
                "Branetec can't read the letters in this line. Type the new text and it will cover the old line.",
                false);
        // An unreadable line opens an empty editor instead of showing its garbled text.
        view.OpenEditor(page, new PRect(r.L, r.B, r.R, r.T), readable ? line.Text : "",
            text =>
            {
                // Nothing is written if the text is unchanged, or if the line was unreadable and
                // the new text is blank.
                if (text == line.Text || (!readable && text.Trim().Length == 0)) return;
                // The replacement keeps the size, bold and italic of the original line but always
                // uses Arial.
                var font = new FontChoice("Arial",
                                          size, line.Font?.Bold == true, line.Font?.Italic == true);
                uint color = line.Font?.Color ?? 0xFF000000;
                // A colour with zero alpha is made opaque, so 0x00FF0000 becomes 0xFFFF0000; an
                // unknown colour defaults to opaque black.
                if ((color >> 24) == 0) color |= 0xFF000000;
                try
                {
                    var edited = ContentEditor.EditLine(tab.Doc, page, r, line.Text, text, font, color);
                    tab.Commit(edited, "Edit Text");
                }
                catch (EditException)
                {
                    // Safe fallback: cover the unreadable line and retype the text
                    // in its place, so nothing the file could not parse is damaged.
                    tab.Apply("Edit Text", d =>
                    {
                        var doc = new ZalleTor.Pdf.PdfUpdate(d.File);
                        // The whiteout extends 1 point past the line on every side so no edge of
                        // the old glyphs shows.
                        var cover = new PRect(r.L - 1, r.B - 1, r.R + 1, r.T + 1);
                        Annots.Add(doc, page, new AnnotSpec { Kind = AnnotKind.Whiteout, Rect = cover });
                        if (text.Trim().Length > 0)
                        {
                            // The retyped text starts 4 points left of the line and 3 above its
                            // top, and is at least 40 wide or the line width plus 8.
                            var tr = Annots.FittedTextRect(text, size, r.L - 4, r.T + 3,
                                                           Math.Max(40, r.R - r.L + 8));
                            Annots.Add(doc, page, new AnnotSpec { Kind = AnnotKind.FreeText,
                                Rect = tr, Contents = text, Color = color, FontSize = size, Width = 0 });
                        }
                        return doc.ToBytes();
                    }, Change.Content);
                    // This notice follows the fallback edit so the user knows the line was
                    // covered, not rewritten.
                    AppModel.Shared.Show(
                        "This line is stored in a way Branetec can't rewrite; it was covered and retyped instead.", false);
                }
                catch (Exception ex) { AppModel.Shared.Show(ex.Message, true); }
            }, size);
    }
}
