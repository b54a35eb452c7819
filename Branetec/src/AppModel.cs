using System.IO;
using System.Reflection;
using System.Speech.Synthesis;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ZalleTor;
using ZalleTor.Annotations;
using ZalleTor.Pdfium;
using ZalleTor.Pdf;
using ZalleTor.Editing;

namespace Branetec;

/// <summary>The single source of truth for the window. The UI only reflects it.</summary>
public sealed class AppModel
{
    /// <summary>
    /// One instance for the whole process; building it creates the app data folder and reads the
    /// recent list.
    /// </summary>
    public static AppModel Shared { get; } = new();
    public List<DocTab> Tabs { get; } = [];
    public DocTab? Active { get; private set; }
    public ToolCategory? Category { get; set; }        // null = the Tools home grid
    public bool ShowToolsPanel { get; set; } = true;
    public RightPanel? RightPanel { get; set; } = Branetec.RightPanel.Thumbnails;
    public bool ReadMode { get; set; }
    public bool Speaking { get; private set; }
    public List<string> Recents { get; private set; } = new();

    public event Action? Changed;
    public event Action<string, bool>? Toast;           // message, isError
    public event Action<string?, double?>? Busy;       // text; null = stop, Indeterminate when null progress

    private readonly SpeechSynthesizer? speech;
    private static string AppData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Branetec");

    private AppModel()
    {
        Directory.CreateDirectory(AppData);
        LoadRecents();
        try
        {
            speech = new SpeechSynthesizer();
            // SpeakCompleted can arrive off the UI thread, so the flag is reset through the
            // dispatcher; during shutdown Current may be null and the update is skipped. A cancelled
            // prompt was already stopped by whoever cancelled it, and speech started since goes on.
            speech.SpeakCompleted += (_, e) => { if (!e.Cancelled) Application.Current?.Dispatcher.Invoke(() => { Speaking = false; Notify(); }); };
        }
        catch { speech = null; }
        // New annotations are stamped with the Windows user name.
        Annots.Author = Environment.UserName;
    }

    public void Notify() { Changed?.Invoke(); Ticker.Tick(); }

    /// <summary>Switching documents stops speech that belonged to the previous one.</summary>
    public void Activate(DocTab? tab)
    {
        // Re-activating the same tab keeps its speech going.
        if (!ReferenceEquals(tab, Active)) StopSpeech();
        Active = tab;
        // With no document open, the panel goes back to the Tools home grid.
        if (tab == null) Category = null;
        Notify();
    }

    public void Show(string text, bool error = false) => Toast?.Invoke(text, error);

    /// <summary>True while any long-running work (OCR, optimize, convert, sign) is in flight.</summary>
    public bool IsBusy => working > 0;

    /// <summary>Runs the heavy work off the UI thread and returns there to keep using it. The window
    /// stays responsive: indeterminate progress below the ribbon, or a percentage where the work reports
    /// one.</summary>
    private int working;
    private double? progress;
    /// <summary>
    /// The counter lets calls overlap; only the last one to finish sends Busy(null, null).
    /// </summary>
    public async Task<T> Work<T>(string label, Func<IProgress<double>?, T> body)
    {
        progress = null;
        working++;
        Busy?.Invoke(label, null);
        var report = new Progress<double>(v =>
        {
            progress = v;
            // Progress posts its reports later, so one can land after the work ended; the guard
            // stops it restarting the busy display.
            if (working > 0) Busy?.Invoke(label, v);
        });
        // An exception from body reaches the awaiting caller after the counter is lowered.
        try { return await Task.Run(() => body(report)); }
        finally
        {
            working--;
            if (working == 0) Busy?.Invoke(null, null);
        }
    }

    public static string OpenFilter =>
        "PDFs and convertible files|*.pdf;*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.tif;*.tiff;*.heic;*.webp;*.txt;*.md;*.rtf;*.docx;*.html;*.htm" +
        "|PDF|*.pdf|All files|*.*";

    public void OpenDialog()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = OpenFilter, Multiselect = true, Title = "Open PDFs, or images and documents to convert" };
        if (dlg.ShowDialog() != true) return;
        foreach (var p in dlg.FileNames) Open(p);
    }

    /// <summary>Opens a path into a tab, decrypting as needed. Returns null on failure.</summary>
    public DocTab? Open(string path)
    {
        // Full paths compared without case, so the same file reached another way reuses its tab;
        // untitled tabs never match.
        var existing = Tabs.FirstOrDefault(t => t.Path != null && string.Equals(Path.GetFullPath(t.Path), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));
        if (existing != null) { Activate(existing); return existing; }

        try
        {
            // Anything that isn't a PDF is converted first.
            bool pdf = path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || LooksLikePdf(path);
            if (!pdf)
            {
                // Converted documents get no Path, so their first save asks where to write.
                var made = Integration.CreateFromFile(path);
                return OpenNew(made, Path.GetFileNameWithoutExtension(path));
            }

            var bytes = File.ReadAllBytes(path);
            string? password = null;
            // Repeats until the file opens or the password prompt is cancelled; the prompt text
            // switches once a password has been tried.
            while (true)
            {
                try
                {
                    var (doc, security) = ZDocument.Open(bytes, password);
                    var tab = new DocTab(doc) { Path = path, Security = security };
                    Tabs.Add(tab);
                    NoteRecent(path);
                    Activate(tab);
                    return tab;
                }
                catch (PdfPasswordException)
                {
                    password = Dialogs.Password("\"" + Path.GetFileName(path) + "\" is password protected",
                                                password == null ? "Enter the password to open it." : "That password didn't work. Try again.");
                    // Cancelling returns null without a toast.
                    if (password == null) return null;
                }
            }
        }
        catch (Exception ex)
        {
            Show("Could not open " + Path.GetFileName(path) + ": " + ex.Message, true);
            return null;
        }
    }

    private static bool LooksLikePdf(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var head = new byte[5];
            // Five bytes must be readable even though only four are compared.
            return fs.Read(head, 0, 5) == 5 && head[0] == '%' && head[1] == 'P' && head[2] == 'D' && head[3] == 'F';
        }
        catch { return false; }
    }

    /// <summary>Creates a new document from scratch (blank page or an image set) as its own tab.</summary>
    public DocTab OpenNew(byte[] bytes, string name)
    {
        var (doc, security) = ZDocument.Open(bytes, null);
        // Starts dirty so closing it asks to save.
        var tab = new DocTab(doc) { UntitledName = name, IsDirty = true, Security = security };
        Tabs.Add(tab);
        Activate(tab);
        return tab;
    }

    public void NewBlank() => OpenNew(Integration.BlankPdf(), "Untitled");

    /// <summary>Create PDF from the clipboard: a bitmap is encoded as PNG, text is laid out by the
    /// converter.</summary>
    public void CreateFromClipboard()
    {
        try
        {
            if (Clipboard.ContainsImage())
            {
                var source = Clipboard.GetImage()!;
                var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
                using var ms = new MemoryStream();
                enc.Save(ms);
                OpenNew(Integration.CreateFromImages([ms.ToArray()]), "Clipboard");
            }
            else if (Clipboard.ContainsText())
            {
                OpenNew(Integration.CreateFromText(Clipboard.GetText()), "Clipboard");
            }
            else Show("The clipboard has no image or text.", true);
        }
        catch (Exception ex) { Show(ex.Message, true); }
    }

    // ---- Recent files -------------------------------------------------------

    private void LoadRecents()
    {
        try
        {
            var f = Path.Combine(AppData, "recent.json");
            // A missing or unreadable file leaves an empty list.
            Recents = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(f)) ?? [];
        }
        catch { Recents = []; }
    }
    public void NoteRecent(string path)
    {
        // Duplicates removed without case, newest first, capped at 15 entries; write failures are
        // ignored.
        Recents.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        Recents.Insert(0, path);
        if (Recents.Count > 15) Recents.RemoveRange(15, Recents.Count - 15);
        SaveRecents();
    }
    public void ClearRecents() { Recents.Clear(); SaveRecents(); Notify(); }
    private void SaveRecents()
    {
        try { File.WriteAllText(Path.Combine(AppData, "recent.json"), JsonSerializer.Serialize(Recents)); } catch { }
    }

    // ---- Save ---------------------------------------------------------------

    /// <summary>The one place a document becomes file bytes. Every save path - Save, Save As, Save a Copy,
    /// Protect's save-with-password - goes through here.</summary>
    public static byte[] SaveBytes(DocTab tab)
    {
        var bytes = tab.Doc.Bytes;
        // Order matters: flatten, then prepare forms, and encrypt last so encryption covers the
        // final bytes.
        if (tab.FlattenOnSave) bytes = Integration.Flatten(bytes);
        bytes = Integration.PrepareForms(bytes);
        // RemoveSecurity beats NewSecurity, which beats keeping the security the file was opened
        // with.
        var save = tab.RemoveSecurity ? null : tab.NewSecurity ?? DocSecurity.Preserved(tab.Security);
        if (save != null && save.IsEncrypted) bytes = PdfSharpBridge.Encrypt(bytes, save);
        return bytes;
    }

    /// <returns>True if saved.</returns>
    public bool Save(DocTab tab, bool saveAs = false)
    {
        // Boxes the author is still typing live only in their editor until it loses focus. Commit first,
        // or the last thing typed is missing from the saved file.
        tab.CommitPendingEdit?.Invoke();

        // Redaction marks are deletable like any other annotation, so saving right after placing them
        // leaves the redacted text fully intact and nothing on screen says so. Warn rather than block.
        if (Redaction.HasMarks(tab.Doc)
            && Dialogs.Ask("Save with unapplied redaction marks?",
                "The text under the marks is still in the file. Apply Redactions in the Redact tools removes it.",
                ["Save Anyway", "Cancel"]) != 0)
        {
            // Any answer but Save Anyway (index 0), including dismissing the dialog, cancels.
            return false;
        }

        // A document opened with its permissions password does not know its open password. Settle it
        // up front instead of trusting that the right one got typed along the way.
        if (!tab.RemoveSecurity && tab.NewSecurity == null && tab.Security.OpenPasswordUnknown)
        {
            var typed = Dialogs.Password("Open password for \"" + tab.Title + "\"",
                "This document was unlocked with its permissions password. Type its open password to keep "
                + "it when saving. To set new passwords instead, cancel and use Protect.", button: "Save");
            if (typed == null) return false;
            if (!IsOpenPassword(tab, typed))
            {
                Show("That is not this document's open password. Nothing was saved.", true);
                return false;
            }
            // Stored on the tab so later saves do not ask again.
            tab.Security = tab.Security with { UserPassword = typed, OpenPasswordUnknown = false };
        }

        var path = tab.Path;
        if (saveAs || path == null)
        {
            // CreateTestFile off keeps the dialog from creating a probe file at the chosen path.
            var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "PDF|*.pdf", FileName = tab.Title + ".pdf", AddExtension = true, DefaultExt = ".pdf", CreateTestFile = false };
            if (FolderOf(tab) is { } dir) dlg.InitialDirectory = dir;
            if (dlg.ShowDialog() != true) return false;
            path = dlg.FileName;
        }

        try
        {
            tab.SelectedAnnot = null;       // don't ship our selection halo
            var output = SaveBytes(tab);

            // Write to a temp file first so a failure never destroys the original.
            WriteSafely(path, output);
            // Same precedence as SaveBytes, so the toast matches what was written.
            bool protect = !tab.RemoveSecurity && (tab.NewSecurity ?? DocSecurity.Preserved(tab.Security))?.IsEncrypted == true;
            // Assign the path only once the file is written, otherwise a failed Save As leaves the tab
            // pointing at a path that does not exist, and Close then throws it away as already saved.
            tab.MarkSaved(path);
            NoteRecent(path);
            Show(protect ? "Saved with password protection" : "Saved " + Path.GetFileName(path));
            Notify();
            return true;
        }
        catch (Exception ex) { Show("Save failed: " + WriteError(ex, path), error: true); return false; }
    }

    /// <summary>Whether <paramref name="password"/> is the document's own open password rather than the
    /// permissions key. True when it opens the file as a plain user, or when the file is not encrypted at
    /// all - in which case there is nothing to preserve and the caller should stop asking.</summary>
    private static bool IsOpenPassword(DocTab tab, string password)
    {
        // An empty password is never accepted.
        if (password.Length == 0) return false;
        byte[] bytes;
        try
        {
            // A missing or unreadable file counts as true, letting the save go ahead.
            if (tab.Path == null || !File.Exists(tab.Path)) return true;
            bytes = File.ReadAllBytes(tab.Path);
        }
        catch { return true; }
        try
        {
            if (!new PdfFile(bytes).IsEncrypted) return true;
            var (doc, info) = ZDocument.Open(bytes, password);
            doc.Dispose();
            // Opening as owner means the typed text was the permissions password.
            return !info.OpenedAsOwner;
        }
        catch (PdfPasswordException) { return false; }
        catch { return true; }
    }

    /// <summary>The folder a save dialog should open in - the document's own, so Save As lands where the
    /// file was, not in whatever the dialog last visited. Null when that folder is gone or unreadable.</summary>
    private static string? FolderOf(DocTab tab)
    {
        try
        {
            var dir = tab.Path == null ? null : Path.GetDirectoryName(tab.Path);
            return dir != null && Directory.Exists(dir) ? dir : null;
        }
        catch { return null; }
    }

    /// <summary>The write's exception, phrased as a next step when the cause is folder access.
    /// Anything else goes through as the exception's own message, rather than being guessed at.</summary>
    public static string WriteError(Exception e, string path)
    {
        try
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            // A message about folder access is given only when the folder exists; otherwise the
            // exception's own text is shown.
            bool denied = e is UnauthorizedAccessException or FileNotFoundException;
            bool folderExists = dir != null && Directory.Exists(dir);
            if (denied && folderExists)
            {
                return "Windows did not let Branetec write there. The file may be read-only, or "
                     + "Controlled folder access may be blocking Branetec (Windows Security, Ransomware "
                     + "protection). Allow Branetec there or choose another folder.";
            }
        }
        catch { }
        return e.Message;
    }

    /// <summary>Writes a file through a temp next to it, so a failed save never clobbers the original.</summary>
    public static void WriteSafely(string path, byte[] bytes)
    {
        // The temp sits in the target folder so Replace and Move stay on one volume; the dot and
        // GUID keep it from clashing.
        var tmp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, "." + Guid.NewGuid().ToString("N") + ".branetec-tmp.pdf");
        File.WriteAllBytes(tmp, bytes);
        try
        {
            // A null backup name means Replace keeps no backup copy.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
        catch
        {
            // Anti-virus or a cloud folder can hold the file open for a moment; fall back to a copy.
            try { File.Copy(tmp, path, overwrite: true); }
            finally { File.Delete(tmp); }
        }
    }

    /// <summary>Save a copy without changing which file this document is open as.</summary>
    public string? SaveCopy(byte[] bytes, string suggested, string filter = "PDF|*.pdf")
    {
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = filter, FileName = suggested, CreateTestFile = false };
        if (dlg.ShowDialog() != true) return null;
        // Written directly, and the tab's path, dirty flag and recent list are left unchanged.
        try { File.WriteAllBytes(dlg.FileName, bytes); return dlg.FileName; }
        catch (Exception ex) { Show("Save failed: " + WriteError(ex, dlg.FileName), error: true); return null; }
    }

    public bool Close(DocTab tab)
    {
        tab.CommitPendingEdit?.Invoke();
        if (tab.IsDirty)
        {
            int answer = Dialogs.Ask("Save changes to \"" + tab.Title + "\"?", "Your changes will be lost if you don't save them.",
                                     "Save", "Don't Save", "Cancel");
            // A failed or cancelled save keeps the tab open.
            if (answer == 0 && !Save(tab)) return false;
            // A negative answer means the dialog was dismissed.
            if (answer == 2 || answer < 0) return false;
        }
        int index = Tabs.IndexOf(tab);
        // Active can still point at the removed tab until it is reselected below.
        Tabs.Remove(tab);
        tab.AiRunning?.Cancel();
        tab.CommitPendingEdit = null;       // nobody is listening for its text any more
        if (ReferenceEquals(Active, tab)) StopSpeech();
        tab.DisposeHistory();
        tab.Doc.Dispose();
        if (ReferenceEquals(Active, tab))
            Activate(Tabs.Count == 0 ? null : Tabs[Math.Min(index, Tabs.Count - 1)]);
        else Notify();
        return true;
    }

    /// <summary>Asks about every unsaved tab in turn. False if the user cancelled.</summary>
    public bool ConfirmQuit()
    {
        // An open editor may belong to a tab other than the active one, so all are committed
        // before asking.
        foreach (var t in Tabs.ToList()) t.CommitPendingEdit?.Invoke();   // one may belong to any tab
        // ToList because Close removes from Tabs.
        foreach (var tab in Tabs.Where(t => t.IsDirty).ToList())
        {
            // Activated so the user sees which document the prompt is about.
            Activate(tab);
            if (!Close(tab)) return false;
        }
        return true;
    }

    // ---- Speech -------------------------------------------------------------
    /// <summary>Stops reading aloud, so speech doesn't carry on after its document is switched away
    /// or closed.</summary>
    private void StopSpeech()
    {
        // Does not notify; callers do.
        if (speech == null || !Speaking) return;
        speech.SpeakAsyncCancelAll();
        Speaking = false;
    }

    public void ToggleSpeech()
    {
        if (speech == null) { Show("Speech is not available on this PC.", true); return; }
        if (Speaking)
        {
            speech.SpeakAsyncCancelAll();
            Speaking = false;
            Notify();
            return;
        }
        var tab = Active;
        if (tab == null) return;
        // Reads from the current page to the end, e.g. current page 3 of 10 reads pages 3 to 9
        // joined by newlines.
        var text = string.Join("\n",
            Enumerable.Range(tab.CurrentPage, tab.PageCount - tab.CurrentPage).Select(i => tab.Doc.PageString(i)));
        if (string.IsNullOrWhiteSpace(text))
        {
            Show("No readable text from this page on. Run Scan & OCR first.", true);
            return;
        }
        Speaking = true;
        speech.SpeakAsync(text);
        Notify();
    }

    // ---- Categories ---------------------------------------------------------
    public void Select(ToolCategory cat)
    {
        Category = cat;
        ShowToolsPanel = true;
        // Tool categories that map onto a single tool select that tool.
        if (Active is { } tab)
        {
            // Both flags are cleared whenever another category is picked.
            tab.Organizing = cat == ToolCategory.Organize;
            tab.PreparingForm = cat == ToolCategory.PrepareForm;
            tab.Tool = cat switch
            {
                ToolCategory.Comment => Tool.Highlight,
                ToolCategory.Redact => Tool.RedactArea,
                ToolCategory.Edit => Tool.EditText,
                _ => Tool.Select,
            };
            tab.SelectedAnnot = null;
            tab.Notify();
        }
        Notify();
    }

    /// <summary>"2.0.0" out of a build that says "2.0.0+sha". The assembly version is a four-part
    /// number the About dialog would show as 2.0.0.0.</summary>
    public static string VersionText { get; } = ReadVersion();

    private static string ReadVersion()
    {
        var asm = typeof(AppModel).Assembly;
        // The informational version first; the assembly version is the fallback when it is missing.
        var full = asm.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                       ?.InformationalVersion ?? asm.GetName().Version?.ToString(3) ?? "";
        var plus = full.IndexOf('+');
        // Cuts at the first '+', e.g. "2.0.0+abc" gives "2.0.0"; without one the text is kept
        // whole.
        return plus < 0 ? full : full[..plus];
    }
}
