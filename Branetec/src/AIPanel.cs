/*
 * Builds a docked assistant sidebar that first checks for a running Ollama service, then shows
 * either a setup card or a chat view, depending on a small state field. Refresh sets that state
 * from AIClient, and Show turns it into visible controls. SetupCard, ModelRow and ProgressBlock
 * draw the setup screens. A model download lives in static fields so every panel sees the same
 * one: StartPull runs it on a worker and raises PullChanged, which each loaded panel handles in
 * OnPullChanged. Chat history and the running request's cancellation source live on the DocTab,
 * and Send streams a reply into that history and raises ChatChanged, which redraws only the panel
 * whose tab matches.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZalleTor;

namespace Branetec;

/// <summary>
/// Sidebar for the local assistant. Three situations, shown in order:
/// Ollama not installed (with a download button), Ollama installed but no
/// model installed (with suggested ones to pull), and then the chat.
///
/// The conversation belongs to the document tab; the chosen model and a
/// download in progress are shared by all tabs.
/// </summary>
public sealed class AIPanel : DockPanel
{
    /// <summary>
    /// Cancellation source for the current download; Cancel download signals it. It stays assigned
    /// after the pull ends and is replaced by the next StartPull.
    /// </summary>
    static CancellationTokenSource? pullCts;
    /// <summary>
    /// Tag of the model being pulled, or null when no pull runs. While it is set, every Download
    /// button is disabled and SetupCard shows progress instead of the last error.
    /// </summary>
    static string? pullName;
    static AIClient.PullProgress pullLast;
    /// <summary>
    /// Message from the last failed or canceled pull. StartPull clears it, and SetupCard shows it
    /// only while pullName is null.
    /// </summary>
    static string? pullError;

    /// <summary>
    /// Raised when a pull starts, reports progress or ends. Panels subscribe only while loaded.
    /// </summary>
    static event Action? PullChanged;

    /// <summary>
    /// Checking shows a waiting card, NoOllama the install steps, NoModels and Choose the download
    /// list (Choose adds a way back to chat), and Ready the chat.
    /// </summary>
    enum State { Checking, NoOllama, NoModels, Choose, Ready }

    State state = State.Checking;
    /// <summary>
    /// Replaced by each successful listing in Refresh, and cleared when Ollama cannot be reached.
    /// </summary>
    List<string> installed = new();
    readonly DocTab tab;
    readonly StackPanel messages = new() { Margin = new(12) };
    readonly ScrollViewer scroll;
    readonly ContentControl body = new();
    readonly Border inputBar;
    readonly StackPanel topBar;
    readonly TextBox input;
    readonly ComboBox models;
    readonly TextBlock error;
    readonly IconBtn send;
    /// <summary>
    /// Set while Show refills the combo box, so SelectionChanged ignores the changes Show itself
    /// causes instead of saving a model or switching state.
    /// </summary>
    bool filling;

    public AIPanel(DocTab tab)
    {
        this.tab = tab;
        topBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(10) };
        topBar.Children.Add(U.Icon(Ic.Cpu, 12, U.Dim));
        models = new() { MinWidth = 160, Margin = new(8, 0, 6, 0) };
        models.SelectionChanged += (_, _) =>
        {
            if (filling || models.SelectedItem is not ComboBoxItem item) return;
            // Only real model entries carry a Tag, which holds the full model name. Picking one
            // saves it for all tabs and, if the download list was open, returns to the chat.
            if (item.Tag is string tag)
            {
                savedModel = tag;
                SaveModel(tag);
                if (state == State.Choose) { state = State.Ready; Show(); }
            }
            else
            {
                // "Get another model..." is a list entry, not a model.
                state = State.Choose;
                Show();
            }
        };
        topBar.Children.Add(models);
        topBar.Children.Add(U.IconButton(Ic.Delete, "Clear chat", Clear));
        DockPanel.SetDock(topBar, Dock.Top);
        Children.Add(topBar);

        inputBar = new Border { Margin = new(10), Padding = new(10, 6, 6, 6), CornerRadius = new(12), Background = U.Chrome };
        var row = new DockPanel();
        send = U.IconButton(Ic.Send, "Send", () =>
        {
            // One button both sends and stops: while this tab holds a running request's
            // cancellation source it cancels it, otherwise it sends the box text.
            if (tab.AiRunning != null) Stop();
            else Send(input.Text);
        }, 28);
        send.Background = U.Brand;
        DockPanel.SetDock(send, Dock.Right);
        row.Children.Add(send);
        input = new TextBox { AcceptsReturn = false, TextWrapping = TextWrapping.Wrap, MaxHeight = 110, BorderThickness = new(0), Background = Brushes.Transparent, FontSize = 12.5 };
        U.Placeholder(input, "Ask about this document...");
        input.Background = Brushes.Transparent;
        input.KeyDown += (_, e) =>
        {
            // AcceptsReturn is false, so Enter sends rather than adding a line; marking the event
            // handled stops it being processed further.
            if (e.Key == Key.Enter) { Send(input.Text); e.Handled = true; }
        };
        row.Children.Add(input);
        inputBar.Child = row;
        // Dock the input bar before the fill area so it stays put.
        DockPanel.SetDock(inputBar, Dock.Bottom);
        Children.Add(inputBar);

        error = new TextBlock
        {
            Foreground = U.Solid(0xFFFF9F0A),
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new(12, 0, 12, 6)
        };
        // DockPanel stacks later bottom-docked children above earlier ones, so the error line sits
        // just above the input bar.
        DockPanel.SetDock(error, Dock.Bottom);
        Children.Add(error);

        scroll = U.Scroll(messages);
        // Added last, body fills the remaining space (DockPanel's LastChildFill defaults to true).
        // Show swaps its content between the message scroll and a setup card.
        Children.Add(body);

        // A pull started on another tab, or one that finished while this tab
        // was the one showing, still has to reach the screen.
        Action onPull = () => Dispatcher.BeginInvoke(OnPullChanged);
        // Both handlers are kept in variables so Unloaded removes the same delegates Loaded added.
        // An unloaded panel then stops reacting to the static events.
        Action<DocTab, bool> onChat = OnChatChanged;
        Loaded += (_, _) =>
        {
            PullChanged += onPull;
            ChatChanged += onChat;
            // The glyph is refreshed on load because a request may have started or ended while
            // this panel was not listening.
            send.Glyph = tab.AiRunning != null ? Ic.Stop : Ic.Send;
        };
        Unloaded += (_, _) =>
        {
            PullChanged -= onPull;
            ChatChanged -= onChat;
        };

        // Show draws the Checking card at once. Refresh then runs without being awaited and
        // redraws when the check finishes.
        Show();
        _ = Refresh();
    }

    // The model picked for chatting, remembered per machine.
    static string savedModel = LoadModel();

    /// <summary>
    /// The roaming application data folder, then Branetec\ai-model.txt.
    /// </summary>
    static string Settings => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Branetec", "ai-model.txt");

    /// <summary>
    /// Any read failure, including a missing file, yields an empty string, which Send treats as no
    /// model chosen.
    /// </summary>
    static string LoadModel() { try { return File.ReadAllText(Settings).Trim(); } catch { return ""; } }

    static void SaveModel(string m)
    {
        // Write failures are ignored; the choice then lasts only until the program restarts.
        try { Directory.CreateDirectory(Path.GetDirectoryName(Settings)!); File.WriteAllText(Settings, m); }
        catch { }
    }

    // MARK: Overview

    async Task Refresh()
    {
        // Only the running check and the model list are needed here, so no model name is given.
        var client = new AIClient("", null);
        if (!await client.IsRunningAsync())
        {
            installed.Clear();
            state = State.NoOllama;
        }
        else
        {
            // A failed listing counts as no models, so the panel lands in NoModels rather than
            // showing an error.
            try { installed = await client.ModelsAsync(); }
            catch { installed = new(); }
            // A model was saved earlier but has since been removed, or nothing
            // was saved at all: fall back to one that actually exists.
            var pick = AIClient.Pick(installed, savedModel);
            // The choice is written back only when Pick returns a non-null name that differs from
            // the saved one.
            if (pick != null && pick != savedModel) { savedModel = pick; SaveModel(pick); }
            state = installed.Count == 0 ? State.NoModels : State.Ready;
        }
        Show();
    }

    void Show()
    {
        filling = true;
        models.Items.Clear();
        // The display text drops ":latest", while the Tag keeps the full name for saving and for
        // the IndexOf lookup. For example, "llama3:latest" shows as "llama3".
        foreach (var m in installed)
            models.Items.Add(new ComboBoxItem { Content = m.Replace(":latest", ""), Tag = m });
        // This extra entry has no Tag, which the SelectionChanged handler reads as a request to
        // open the download list.
        if (state is State.Ready or State.Choose)
            models.Items.Add(new ComboBoxItem { Content = "Get another model...", Foreground = U.Accent });
        // While picking one to download, show nothing as selected, so the list
        // reads as a menu rather than as some installed model being overwritten.
        models.SelectedIndex = state == State.Ready ? Math.Max(0, installed.IndexOf(savedModel)) : -1;
        // In Ready, if the saved model is not in the list, IndexOf gives -1 and Math.Max selects
        // entry 0 instead. Because filling is still true during that change, nothing is saved.
        filling = false;

        // The picker row stays hidden until at least one model exists, so the NoOllama and
        // NoModels cards stand alone.
        topBar.Visibility = installed.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        inputBar.Visibility = state == State.Ready ? Visibility.Visible : Visibility.Collapsed;
        // Any error shown is cleared on every redraw; callers that want one set it after Show.
        error.Text = "";

        // Ready reuses the same message list. Every other state builds a fresh setup card.
        if (state == State.Ready) { body.Content = scroll; Render(); }
        else body.Content = U.Scroll(SetupCard());
    }

    FrameworkElement SetupCard()
    {
        var c = new StackPanel { Margin = new(14) };
        var head = new StackPanel { Orientation = Orientation.Horizontal };
        head.Children.Add(new TextBlock { Text = "✦", Foreground = U.Accent, FontSize = 14 });
        head.Children.Add(new TextBlock { Text = "AI Assistant", FontSize = 14, FontWeight = FontWeights.Bold, Foreground = U.Text, Margin = new(6, 0, 0, 0) });
        c.Children.Add(head);

        if (state == State.Checking)
        {
            c.Children.Add(Para("Looking for Ollama on this PC..."));
            return c;
        }

        c.Children.Add(Para("The assistant runs a free AI model on your own PC with Ollama. Your documents never leave your computer, and nothing is sent to Branetec or anyone else."));

        if (state == State.NoOllama)
        {
            c.Children.Add(Step("1", "Install Ollama", "Free, from ollama.com. About 1 GB."));
            c.Children.Add(Btn("Download Ollama", true, () => OpenUrl("https://ollama.com/download")));

            c.Children.Add(Step("2", "Start Ollama", "Open it from the Start menu once. It keeps running in the system tray, next to the clock."));
            c.Children.Add(Step("3", "Come back here", "Then choose a model. Branetec downloads it for you."));
            // This first redraws as Checking, so the waiting card appears, and then checks again.
            c.Children.Add(Btn("Check again", false, () => { state = State.Checking; Show(); _ = Refresh(); }));

            c.Children.Add(Para("Needs Windows 10 or 11 and at least 8 GB of memory. Each model takes 2 to 8 GB of disk space.", true));
            return c;
        }

        // Ollama is running, but no model is installed: pick one to download.
        c.Children.Add(new TextBlock
        {
            Text = state == State.NoModels ? "Ollama is running. Now pick a model to download:" : "Download another model:",
            FontWeight = FontWeights.SemiBold,
            Foreground = U.Text,
            Margin = new(0, 4, 0, 8),
            TextWrapping = TextWrapping.Wrap
        });
        foreach (var s in AIClient.SuggestedModels)
            c.Children.Add(ModelRow(s));
        // A running pull hides the previous error; the error reappears only once no pull is
        // active.
        if (pullName != null) c.Children.Add(ProgressBlock());
        else if (pullError != null)
            c.Children.Add(new TextBlock { Text = pullError, Foreground = U.Solid(0xFFFF9F0A), FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 6) });

        c.Children.Add(Para("Want a different one? Pick any model at ollama.com/library and run \"ollama pull <name>\" in a terminal, then click Check again.", true));
        var more = new WrapPanel();
        more.Children.Add(Btn("Browse models", false, () => OpenUrl("https://ollama.com/library")));
        // Unlike the NoOllama button, this refreshes without passing through Checking, so the list
        // stays on screen until the result arrives.
        more.Children.Add(Btn("Check again", false, () => _ = Refresh()));
        if (state == State.Choose)
            more.Children.Add(Btn("Back to chat", false, () => { state = State.Ready; Show(); }));
        c.Children.Add(more);
        return c;
    }

    FrameworkElement ModelRow(AIClient.Suggested s)
    {
        // A suggestion counts as installed if its bare tag or the tag plus ":latest" is listed.
        bool have = installed.Any(m => m == s.Tag || m == s.Tag + ":latest");
        var row = new DockPanel { Margin = new(0, 0, 0, 8) };
        // The button is disabled when the model is already installed or any pull is running, so
        // this list starts at most one download at a time.
        var btn = new Button
        {
            Style = (Style)Application.Current.Resources[have ? "SecondaryButton" : "PrimaryButton"],
            Content = have ? "Installed" : "Download",
            MinWidth = 90,
            Margin = new(8, 0, 0, 0),
            IsEnabled = !have && pullName == null,
            VerticalAlignment = VerticalAlignment.Center
        };
        btn.Click += (_, _) => StartPull(s.Tag);
        DockPanel.SetDock(btn, Dock.Right);
        row.Children.Add(btn);
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = s.Name + "  ·  " + s.Size, Foreground = U.Text, FontWeight = FontWeights.SemiBold, FontSize = 12.5 });
        text.Children.Add(new TextBlock { Text = s.Note, Foreground = U.Dim, FontSize = 11.5, TextWrapping = TextWrapping.Wrap });
        row.Children.Add(text);
        return new Border { Child = row, Padding = new(10), CornerRadius = new(10), Background = U.Panel2, Margin = new(0, 0, 0, 6) };
    }

    FrameworkElement ProgressBlock()
    {
        var c = new StackPanel { Margin = new(0, 6, 0, 8) };
        // Fraction runs from 0 to 1, and "0" rounds the percentage, so 0.427 shows " 43%". A null
        // fraction shows no percentage and makes the bar indeterminate.
        string pct = pullLast.Fraction is double f ? $" {f * 100:0}%" : "";
        c.Children.Add(new TextBlock { Text = "Downloading " + pullName + "..." + pct, Foreground = U.Text, FontSize = 12 });
        c.Children.Add(new ProgressBar
        {
            Height = 6,
            Margin = new(0, 6, 0, 4),
            Minimum = 0,
            Maximum = 1,
            Value = pullLast.Fraction ?? 0,
            IsIndeterminate = pullLast.Fraction == null,
            Foreground = U.Brand,
            Background = U.Chrome,
            BorderThickness = new(0)
        });
        if (!string.IsNullOrEmpty(pullLast.Status))
            c.Children.Add(new TextBlock { Text = pullLast.Status, Foreground = U.Dim, FontSize = 11 });
        // This only signals the token. The worker's catch then sets the canceled message and its
        // finally clears pullName.
        c.Children.Add(Btn("Cancel download", false, () => pullCts?.Cancel()));
        return c;
    }

    void StartPull(string tag)
    {
        if (pullName != null) return; // one at a time, whatever wins the click
        pullName = tag;
        pullError = null;
        // The first report has no fraction, so the first redraw shows an indeterminate bar.
        pullLast = new("Starting", null);
        pullCts = new();
        var token = pullCts.Token;
        // Raised here on the caller's thread, so every loaded panel disables its buttons and shows
        // progress straight away.
        PullChanged?.Invoke();

        // Progress captures the UI context of the caller, so progress reports arrive on the
        // dispatcher, while the final PullChanged from the worker's finally block does not; the
        // subscriber marshals with BeginInvoke for that reason. A report that lands after the pull
        // ended is dropped, so it is not taken for a second completion.
        var progress = new Progress<AIClient.PullProgress>(p => { if (pullName != tag) return; pullLast = p; PullChanged?.Invoke(); });
        // The task is discarded and never awaited, so each outcome is turned into either a saved
        // model or pullError inside it.
        _ = Task.Run(async () =>
        {
            // The finally clears pullName before raising PullChanged, so handlers see the pull as
            // ended however it finished.
            try
            {
                await new AIClient("", null).PullAsync(tag, progress, token);
                // A finished model becomes the chat model on disk and for all tabs before
                // PullChanged fires. The following Refresh then keeps it when it calls Pick.
                savedModel = tag;
                SaveModel(tag);
            }
            catch (OperationCanceledException) { pullError = "Download canceled."; }
            catch (HttpRequestException)
            {
                pullError = "Lost the connection to Ollama. Make sure it is running, then try again.";
            }
            catch (Exception e) { pullError = "Download failed: " + e.Message; }
            finally { pullName = null; PullChanged?.Invoke(); }
        });
    }

    /// <summary>
    /// Runs on the dispatcher through BeginInvoke. After a pull ends it reloads the models and
    /// shows the success message only if there was no error and the chat is ready. During a pull,
    /// only setup screens are redrawn.
    /// </summary>
    async void OnPullChanged()
    {
        if (pullName == null)
        {
            await Refresh();
            if (pullError == null && state == State.Ready) AppModel.Shared.Show("Model ready. Ask away.", false);
            return;
        }
        if (state is State.NoModels or State.Choose) body.Content = U.Scroll(SetupCard());
    }

    static TextBlock Para(string text, bool small = false) => new()
    {
        Text = text,
        FontSize = small ? 11 : 11.5,
        Foreground = U.Dim,
        TextWrapping = TextWrapping.Wrap,
        Margin = new(0, 8, 0, 8)
    };

    /// <summary>
    /// Returns one row: a round numbered badge docked left, with the title above the wrapped
    /// detail.
    /// </summary>
    static FrameworkElement Step(string n, string title, string detail)
    {
        var row = new DockPanel { Margin = new(0, 8, 0, 4) };
        var dot = new Border
        {
            Width = 20,
            Height = 20,
            CornerRadius = new(10),
            Background = U.Brand,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new(0, 0, 8, 0),
            Child = new TextBlock { Text = n, Foreground = Brushes.White, FontSize = 11, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        DockPanel.SetDock(dot, Dock.Left);
        row.Children.Add(dot);
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = title, Foreground = U.Text, FontWeight = FontWeights.SemiBold, FontSize = 12.5 });
        text.Children.Add(new TextBlock { Text = detail, Foreground = U.Dim, FontSize = 11.5, TextWrapping = TextWrapping.Wrap });
        row.Children.Add(text);
        return row;
    }

    /// <summary>
    /// Returns a button styled from the application resources, left-aligned, that runs click when
    /// pressed.
    /// </summary>
    static Button Btn(string text, bool primary, Action click)
    {
        var b = new Button
        {
            Style = (Style)Application.Current.Resources[primary ? "PrimaryButton" : "SecondaryButton"],
            Content = text,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new(0, 4, 8, 4)
        };
        b.Click += (_, _) => click();
        return b;
    }

    static void OpenUrl(string url)
    {
        // With shell execute, the URL goes to the system's default handler. Any launch failure is
        // ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    // MARK: Chat

    void Render()
    {
        // Every bubble is rebuilt from the tab's history, so this view never holds chat state of
        // its own.
        messages.Children.Clear();
        // An empty history shows suggestion buttons that send their text directly, and returns
        // before scrolling.
        if (tab.AiChat.Count == 0)
        {
            var hint = new StackPanel();
            var head = new StackPanel { Orientation = Orientation.Horizontal };
            head.Children.Add(new TextBlock { Text = "✦", Foreground = U.Accent, FontSize = 14 });
            head.Children.Add(new TextBlock { Text = "AI Assistant", FontSize = 14, FontWeight = FontWeights.Bold, Foreground = U.Text, Margin = new(6, 0, 0, 0) });
            hint.Children.Add(head);
            hint.Children.Add(new TextBlock { Text = "Runs on this PC through Ollama. Your document never leaves your computer.", FontSize = 11.5, Foreground = U.Dim, TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 8) });
            string[] suggestions =
            {
                "Summarize this document",
                "List the key points",
                "What are the action items and deadlines?",
                "Explain this in simple terms",
                "Draft a reply email about this document"
            };
            foreach (var s in suggestions)
            {
                var b = new Button { Style = (Style)Application.Current.Resources["SecondaryButton"], Content = new TextBlock { Text = s, TextWrapping = TextWrapping.Wrap }, HorizontalContentAlignment = HorizontalAlignment.Left, Margin = new(0, 0, 0, 6) };
                b.Click += (_, _) => Send(s);
                hint.Children.Add(b);
            }
            messages.Children.Add(hint);
            return;
        }
        else
        {
            foreach (var m in tab.AiChat) messages.Children.Add(Bubble(m));
        }
        scroll.ScrollToEnd();
    }

    static FrameworkElement Bubble(AIClient.Message m)
    {
        // Only the "user" role gets the right-aligned brand bubble; every other role is drawn
        // left-aligned.
        bool user = m.Role == "user";
        // An empty reply shows "..." until text arrives. The read-only TextBox still lets the user
        // select the text.
        var text = new TextBox
        {
            Text = m.Content.Length == 0 ? "..." : m.Content,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            BorderThickness = new(0),
            Background = Brushes.Transparent,
            Foreground = user ? Brushes.White : U.Text,
            FontSize = 12.5,
            Padding = new(0)
        };
        return new Border
        {
            Child = text,
            Padding = new(10),
            Margin = new(user ? 30 : 0, 0, user ? 0 : 10, 10),
            CornerRadius = new(12),
            Background = user ? U.Brand : U.Panel2,
            HorizontalAlignment = user ? HorizontalAlignment.Right : HorizontalAlignment.Left
        };
    }

    /// <summary>
    /// Streams one answer into the tab's history, raising ChatChanged with full=true on start and
    /// end and with false for each piece.
    /// </summary>
    async void Send(string q)
    {
        q = q.Trim();
        // Returns silently on blank text, a request already running on this tab, a state other
        // than Ready, or no saved model. The Enter key and the suggestion buttons rely on this.
        if (q.Length == 0 || tab.AiRunning != null || state != State.Ready || savedModel.Length == 0) return;
        // history is the tab's own list, so the reply keeps filling even if this panel unloads.
        var history = tab.AiChat;
        input.Text = "";
        error.Text = "";

        // The system prompt is rebuilt from the tab's page texts on every send. When every page is
        // blank or whitespace, a note suggesting Scan & OCR is used instead.
        var texts = tab.PageTexts();
        string system = AIClient.SystemPrompt(
            texts.All(string.IsNullOrWhiteSpace) ? "(This document has no text layer. Suggest running Scan & OCR.)" : AIClient.PagedText(texts),
            tab.Title, 60000);

        history.Add(new("user", q));
        // The system message goes only into the request and is never stored in the history.
        var msgs = new List<AIClient.Message> { new("system", system) };
        msgs.AddRange(history);
        // An empty assistant message is added before streaming, so a "..." bubble shows at once.
        var answer = new AIClient.Message("assistant", "");
        history.Add(answer);

        var cts = new CancellationTokenSource();
        // Kept on the tab so Stop, Clear and the send button can reach it.
        tab.AiRunning = cts;
        ChatChanged?.Invoke(tab, true);

        var client = new AIClient(savedModel, null);
        var sb = new System.Text.StringBuilder();
        try
        {
            await foreach (var piece in client.ChatAsync(msgs, cts.Token))
            {
                // Looked up by reference on each piece, because every piece replaces the message
                // and Clear may have emptied the list. If it is gone, the loop stops.
                int i = history.FindIndex(m => ReferenceEquals(m, answer));
                if (i < 0 || cts.IsCancellationRequested) break; // the chat was cleared while this was streaming
                sb.Append(piece);
                // The new message replaces the old one, so answer must be reassigned for the
                // reference search to keep finding it.
                answer = new("assistant", sb.ToString());
                history[i] = answer;
                ChatChanged?.Invoke(tab, false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            // A failure before any text arrived removes the placeholder answer.
            if (sb.Length == 0)
            {
                int i = history.FindIndex(m => ReferenceEquals(m, answer));
                if (i >= 0) history.RemoveAt(i);
            }
            ChatChanged?.Invoke(tab, true);
            // Only a loaded panel shows the error. On an HTTP failure, Refresh runs first because
            // Show clears the error text; the message is set afterwards.
            if (IsLoaded)
            {
                if (e is HttpRequestException)
                {
                    await Refresh();
                    error.Text = "Ollama stopped answering. Start it again, then retry.";
                }
                else error.Text = e.Message;
            }
        }
        finally
        {
            // A reply that produced no text, such as one stopped before its first piece, is
            // dropped so no empty bubble remains.
            if (sb.Length == 0)
            {
                int i = history.FindIndex(m => ReferenceEquals(m, answer));
                if (i >= 0) history.RemoveAt(i);
            }
            // The source is cleared only if it is still this request's. Clear may already have
            // nulled it, and a newer send may have set its own.
            if (ReferenceEquals(tab.AiRunning, cts)) tab.AiRunning = null;
            ChatChanged?.Invoke(tab, true);
        }
    }

    /// <summary>
    /// A single static event serves every panel; each handler filters by tab.
    /// </summary>
    static event Action<DocTab, bool>? ChatChanged; // (tab, whether the whole list changed)

    void OnChatChanged(DocTab t, bool full)
    {
        if (!ReferenceEquals(t, tab)) return;
        send.Glyph = tab.AiRunning != null ? Ic.Stop : Ic.Send;
        // A full redraw happens when asked for, when the history is empty, or when the bubble
        // count differs. Otherwise only the last bubble's text is replaced, which keeps streaming
        // cheap.
        if (full || tab.AiChat.Count == 0 || messages.Children.Count != tab.AiChat.Count) Render();
        else if (messages.Children[^1] is Border b && b.Child is TextBox tb)
            tb.Text = tab.AiChat[^1].Content.Length == 0 ? "..." : tab.AiChat[^1].Content;
        scroll.ScrollToEnd();
    }

    /// <summary>
    /// Only signals cancellation; Send's loop and finally block do the cleanup.
    /// </summary>
    void Stop() => tab.AiRunning?.Cancel();

    void Clear()
    {
        // The running request is canceled and dropped so a new send can start at once. Its
        // streaming loop stops because its answer is no longer in the cleared list.
        tab.AiRunning?.Cancel();
        tab.AiRunning = null;
        tab.AiChat.Clear();
        error.Text = "";
        ChatChanged?.Invoke(tab, true);
    }
}
