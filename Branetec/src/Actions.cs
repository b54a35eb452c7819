/*
 * Runs the user's commands on the active document tab. Each command shows a file or folder dialog
 * or a confirmation if it needs one, and checks the document's permissions where the owner can
 * restrict them. It then either passes an edit to the tab's Apply or ApplyAsync, with an undo
 * label and a Change kind, or runs background work through App.Work and opens or saves the result.
 * Messages and errors reach the user through App.Show. Placing images, stamps and symbols only
 * stores pending data on the tab and switches its tool; the later click on the page does the
 * placing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using ZalleTor;
using ZalleTor.Annotations;
using ZalleTor.Convert;
using ZalleTor.Editing;
using ZalleTor.Pdf;

namespace Branetec;

/// <summary>Things the user does to the current document.</summary>
public static class Actions
{
    static AppModel App => AppModel.Shared;
    /// <summary>
    /// Null when the main window is not a MainWindow or has no active view.
    /// </summary>
    static PageView? View => (Application.Current.MainWindow as MainWindow)?.ActiveView;

    #region Files

    public static void CreateFromFiles()
    {
        var dlg = new OpenFileDialog { Multiselect = true, Filter = Creator.DialogFilter, Title = "Create a PDF from images, Word, RTF, text or HTML" };
        if (dlg.ShowDialog() != true) return;
        // The task is not awaited, so the dialog handler returns at once; CreateFrom catches and
        // reports its own errors.
        CreateFrom(dlg.FileNames);
    }

    static async Task CreateFrom(string[] files)
    {
        try
        {
            var bytes = await App.Work("Creating PDF...", _ =>
                files.Length == 1 ? Creator.FromFile(files[0]) : Creator.Combine(files));
            if (bytes != null) App.OpenNew(bytes, files.Length == 1 ? Path.GetFileNameWithoutExtension(files[0]) : "Combined");
        }
        catch (Exception ex) { App.Show(ex.Message, true); }
    }

    /// <summary>Splices another PDF (or an image, Word file, ...) in at <paramref name="at"/>.</summary>
    public static void InsertFromFile(DocTab tab, int at)
    {
        // The filter joins the PDF pattern with one "*.ext" pattern per supported extension in a
        // single group, followed by an all-files group.
        var dlg = new OpenFileDialog { Multiselect = true, Filter = "PDFs and convertible files|*.pdf;" + string.Join(";", Creator.SupportedExtensions.Select(e => "*." + e)) + "|All files|*.*" };
        if (dlg.ShowDialog() != true) return;
        var files = dlg.FileNames;

        tab.ApplyAsync("Insert Pages", "Inserting pages...", (doc, _) =>
        {
            var bytes = doc.Bytes;
            // index tracks where the next file goes; it grows by each inserted file's page count
            // so files keep their chosen order, e.g. at=2 with a 3-page file puts the next file at
            // 5.
            var index = at;
            foreach (var file in files)
            {
                var other = file.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? File.ReadAllBytes(file) : Creator.FromFile(file);
                if (new PdfFile(other).IsEncrypted)
                {
                    // The password prompt goes through the dispatcher because this lambda may run
                    // off the UI thread.
                    var pwd = Application.Current.Dispatcher.Invoke(() =>
                        Dialogs.Password($"\"{Path.GetFileName(file)}\" is protected", "Enter its password to insert it."));
                    // Cancelling the prompt skips only this file; the rest are still inserted.
                    if (pwd == null) continue;
                    other = ZDocument.Open(other, pwd).Item1.Bytes;
                }
                var count = ZDocument.Open(other).Item1.PageCount;
                bytes = PageOps.InsertFrom(bytes, index, other);
                index += count;
            }
            return bytes;
        }, Change.Pages);
    }

    #endregion

    #region Pages

    public static void Extract(DocTab tab, IEnumerable<int> pages)
    {
        // Sorting keeps the new document in page order whatever order the pages were selected in;
        // the title shows them 1-based, e.g. pages 0 and 2 become "(pages 1,3)".
        var list = pages.OrderBy(i => i).ToList();
        if (tab.Security.Restricted && !tab.Security.Permissions.Copying)
        {
            App.Show("The owner of this document doesn't allow extracting pages.", true);
            return;
        }
        try
        {
            var bytes = PageOps.Extract(tab.Doc.Bytes, list);
            App.OpenNew(bytes, $"{tab.Title} (pages {string.Join(",", list.Select(i => i + 1))})");
        }
        catch (Exception ex) { App.Show(ex.Message, true); }
    }

    #endregion

    #region Comments

    public static void ExportCommentSummary(DocTab tab)
    {
        var summary = Annots.Summary(tab.Doc);
        // The summary is written as UTF-8 text, and the confirmation appears only when SaveCopy
        // returns a path.
        if (App.SaveCopy(System.Text.Encoding.UTF8.GetBytes(summary), tab.Title + " comments.txt", "Text|*.txt") != null)
            App.Show("Comment summary saved", false);
    }

    public static void DeleteAllComments(DocTab tab)
    {
        if (Dialogs.Ask("Delete all comments?", "Every comment, highlight and drawing in this document will be removed. Undo can bring them back.",
                        "Delete All", "Cancel") != 0) return;
        tab.Apply("Delete All Comments",
                  d => Annots.DeleteWhere(d, a => a.IsComment && a.Kind != AnnotKind.Redact), Change.Comments);
    }

    #endregion

    #region Placing objects

    public static void PlaceImageFromFile(DocTab tab)
    {
        var dlg = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // Only the first decoded image is used, and it is stored as PNG whatever its source
            // format.
            var img = Raster.Decode(File.ReadAllBytes(dlg.FileName), 1)[0];
            var png = Raster.Encode(img, ImageFormat.Png, 0.9);
            // Width in points is pixels × 72 / dpi, with dpi floored at 72 and the result capped
            // at 240; e.g. 1200 px at 300 dpi gives 288, capped to 240. Height keeps the aspect
            // ratio, and Max(1, …) avoids dividing by zero.
            var width = Math.Min(240, img.Width * 72.0 / Math.Max(72, img.DpiX));
            var height = width * img.Height / Math.Max(1, img.Width);
            SetPending(tab, png, width, height, Path.GetFileNameWithoutExtension(dlg.FileName));
            App.Show("Click the page to place the image", false);
        }
        catch (Exception ex) { App.Show(ex.Message, true); }
    }

    public static void SetPending(DocTab tab, byte[] png, double w, double h, string name)
    {
        tab.PendingImage = png;
        tab.PendingImageSize = (w, h);
        tab.PendingName = name;
        // An image and a stamp are never pending together: this clears the stamp text, and
        // PlaceStamp clears the image.
        tab.PendingStampText = null;
        tab.Tool = Tool.Place;
        tab.Notify();
    }

    public static void PlaceStamp(DocTab tab, string text, uint color)
    {
        tab.PendingStampText = text;
        tab.PendingStampColor = color;
        tab.PendingImage = null;
        tab.PendingName = text;
        tab.Tool = Tool.Place;
        tab.Notify();
        App.Show("Click the page to place the stamp", false);
    }

    /// <summary>Sends a symbol or emoji to the text tool.</summary>
    public static void PlaceSymbol(DocTab tab, string symbol)
    {
        tab.Tool = Tool.Text;
        // The symbol becomes the text tool's starting text rather than being placed directly.
        tab.TextPrefill = symbol;
        tab.Notify();
        App.Show("Click where it goes", false);
    }

    #endregion

    #region Redaction

    public static void MarkSelectionForRedaction(DocTab tab)
    {
        // Shows the hint when there is no active view or when the view reports that nothing was
        // marked.
        if (View?.MarkSelectionForRedaction() != true)
            App.Show("Select text first with the Select tool.", true);
    }

    public static void RedactText(DocTab tab, string query, bool matchCase)
    {
        // A blank query is ignored without a message.
        if (string.IsNullOrWhiteSpace(query)) return;
        MarkMatches(tab, Redaction.FindText(tab.Doc, query, matchCase), $"\"{query}\"");
    }

    public static void RedactPattern(DocTab tab, string pattern, string label)
    {
        MarkMatches(tab, Redaction.FindPattern(tab.Doc, pattern), label.ToLowerInvariant());
    }

    static void MarkMatches(DocTab tab, List<ZalleTor.Editing.TextMatch> matches, string what)
    {
        if (matches.Count == 0) { App.Show($"No {what} found.", false); return; }
        // All matches are added in one Apply, so they form a single undo step; each match's
        // rectangles become the quads of one Redact annotation on its page. The success message
        // appears only when Apply returns true.
        if (tab.Apply("Mark for Redaction", d => Annots.AddMany(d.Bytes,
                matches.Select(m => (m.Page, new AnnotSpec { Kind = AnnotKind.Redact, Quads = m.Rects.Select(r => new PRect(r.L, r.B, r.R, r.T)).ToList() })))
            .Item1, Change.Comments))
            App.Show($"Marked {matches.Count} match(es) for redaction", false);
    }

    /// <summary>
    /// Counts marks by walking every page, so its cost grows with the page count.
    /// </summary>
    public static int MarkCount(DocTab tab) => Enumerable.Range(0, tab.PageCount).Sum(i => Redaction.Marks(tab.Doc, i).Count);

    public static async void ApplyRedactions(DocTab tab)
    {
        if (!Redaction.HasMarks(tab.Doc))
        { App.Show("Nothing is marked. Mark areas or text first.", true); return; }
        // Redaction is the only step here that removes content for good, so it asks first; it can
        // still be undone until the document is saved.
        if (Dialogs.Ask("Apply redactions?", "The marked content is removed for good when you save. Undo works until then.",
                        "Apply", "Cancel") != 0) return;
        if (await tab.ApplyAsync("Apply Redactions", "Redacting...", (d, _) => Redaction.Apply(d), Change.Content))
            App.Show("Redactions applied", false);
    }

    #endregion

    #region Privacy

    public static void RemoveSecurity(DocTab tab)
    {
        // There is nothing to remove when the file was not encrypted and no new security is
        // pending.
        if (!tab.Security.WasEncrypted && tab.NewSecurity == null)
        { App.Show("This document has no password.", false); return; }
        // Stops only when the permissions check fails and the document is restricted.
        if (!tab.EnsureAllowed(Change.Permissions) && tab.Security.Restricted) return;
        // No bytes change here: the tab is marked dirty with removal requested, and the window is
        // rebuilt to show the new state.
        tab.NewSecurity = null;
        tab.RemoveSecurity = true;
        tab.IsDirty = true;
        tab.Notify();
        App.Notify();
        (Application.Current.MainWindow as MainWindow)?.Rebuild();
        App.Show("Security will be removed when you save", false);
    }

    public static void Sanitize(DocTab tab)
    {
        // removed is filled inside the edit lambda so the count can be shown after Apply succeeds.
        var removed = 0;
        if (tab.Apply("Remove Hidden Information", d =>
        {
            // Metadata, scripts, annotation authors and hidden content are removed, while comments
            // and attachments are kept.
            var (bytes, n) = DocSecurity.Sanitize(d, new DocSecurity.SanitizeOptions(Metadata: true, Scripts: true,
                Comments: false, Attachments: false, AnnotationAuthors: true, Hidden: true));
            removed = n;
            return bytes;
        }, Change.Content))
            App.Show($"Removed {removed} hidden item(s)", false);
    }

    #endregion

    #region OCR

    /// <summary>Recognises the text of scanned pages.</summary>
    public static async void Ocr(DocTab tab, IEnumerable<int>? pages, bool skipWithText, bool accurate)
    {
        if (!ZalleTor.Convert.Ocr.IsAvailable)
        {
            App.Show("No OCR language is installed. Add one in Windows Settings > Time & language > Language.", true);
            return;
        }
        // A null page list means every page of the document.
        var list = (pages ?? Enumerable.Range(0, tab.PageCount)).ToList();
        // When skipping pages that already have text, this check returns early before any work
        // starts if no page needs recognition.
        if (skipWithText && !list.Any(i => ZalleTor.Convert.Ocr.NeedsOcr(tab.Doc, i)))
        {
            App.Show(list.Count == 1 ? "This page already has text." : "Every page already has text.", false);
            return;
        }
        if (await tab.ApplyAsync("Recognize Text", "Recognizing text...",
                (d, p) => ZalleTor.Convert.Ocr.Recognize(d, list, skipWithText, p, accurate ? OcrAccuracy.Accurate : OcrAccuracy.Fast), Change.Content))
            App.Show("Text recognized. The pages are now searchable.", false);
    }

    #endregion

    #region Export

    public static async void QuickExport(DocTab tab, ZalleTor.Convert.ExportFormat f, IEnumerable<int>? pages = null)
    {
        // Exporting copies content, so it is blocked by the same restriction as extracting pages.
        if (tab.Security.Restricted && !tab.Security.Permissions.Copying)
        {
            App.Show("The owner of this document doesn't allow copying its content.", true);
            return;
        }
        if (Exporter.IsImage(f))
        {
            // Image formats go to a folder rather than a single file, and the message reports how
            // many files were written.
            var dlg = new OpenFolderDialog { Title = "Choose a folder for the images" };
            if (dlg.ShowDialog() != true) return;
            var folder = dlg.FolderName;
            var names = await App.Work("Exporting images...", p => Exporter.ExportImages(tab.Doc, pages, f, folder: folder,
                                                                                         baseName: tab.Title, progress: p));
            if (names != null) App.Show($"Saved {names.Count} file(s) to {folder}", false);
            return;
        }
        // The default name is the tab title plus the format's extension, and the filter offers
        // only that format.
        var save = new SaveFileDialog { FileName = tab.Title + Exporter.Extension(f), Filter = $"{Exporter.DisplayName(f)}|*{Exporter.Extension(f)}", CreateTestFile = false };
        if (save.ShowDialog() != true) return;
        var bytes = await App.Work("Exporting...", _ => Exporter.Document(tab.Doc, f, pages, tab.Title));
        // A null result means the export produced nothing, so no file is written.
        if (bytes == null) return;
        try { File.WriteAllBytes(save.FileName, bytes); App.Show($"Saved {Path.GetFileName(save.FileName)}", false); }
        catch (Exception ex) { App.Show($"Export failed: {AppModel.WriteError(ex, save.FileName)}", true); }
    }

    #endregion
}
