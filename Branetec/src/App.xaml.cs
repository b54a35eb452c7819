using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using ZalleTor;
using ZalleTor.Pdfium;

namespace Branetec;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Never hide: if this isn't wired, a WPF exception closes the whole app without a word.
        DispatcherUnhandledException += OnError;
        PdfiumDocument.Init();            // Pdfium bindings and the renderer both need this once.
        PdfSharpBridge.EnsureFonts();     // PdfSharp needs it before any PDF can be opened.
        var args = e.Args;

        if (args.Contains("--selftest"))  // headless engine round-trip
        {
            // Only the argument right after --selftest is passed on, or null when there is none;
            // exit code 0 means the round-trip passed. The test closes its own window, so only
            // the explicit Shutdown below may end the app.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            bool ok = SelfTest.Run(args.SkipWhile(a => a != "--selftest").Skip(1).FirstOrDefault());
            Shutdown(ok ? 0 : 1);
            return;
        }
        if (args.Length >= 2 && args[0] == "--acrobat-pack")
        {
            // The third argument is optional and passed as null when absent; this mode exits
            // without ever creating a window.
            Shutdown(AcrobatPack.Run(args[1], args.Length >= 3 ? args[2] : null) ? 0 : 1);
            return;
        }

        var window = new MainWindow();
        MainWindow = window;
        // Open on-screen. The window is capped to the visible area and centred; on a small display
        // it is maximised.
        var work = SystemParameters.WorkArea;
        // Each side is capped at 92% of the work area, e.g. a 1400x900 window on a 1280x720 work
        // area becomes about 1178x662.
        window.Width = Math.Min(window.Width, work.Width * 0.92);
        window.Height = Math.Min(window.Height, work.Height * 0.92);
        window.Left = work.Left + (work.Width - window.Width) / 2;
        window.Top = work.Top + (work.Height - window.Height) / 2;
        // The test is on the work area rather than the window, so small displays always open
        // maximised.
        if (work.Width < 1100 || work.Height < 700)
        {
            window.WindowState = WindowState.Maximized;
        }
        window.Show();
        // A window that comes up minimised would leave Activate with nothing visible to bring
        // forward.
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }
        window.Activate();

        if (args.Length >= 3 && args[0] == "--compare")
        {
            Dialogs.Compare(args[1], args[2]);
        }
        else
        {
            // Anything else we were handed is taken as a file to open.
            foreach (var arg in args.Where(a => !a.StartsWith("--") && File.Exists(a)))
            {
                AppModel.Shared.Open(arg);
            }
        }

        // Runs after the window and any files are open, so the update check never delays the first
        // view.
        Program.CheckForUpdates();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Runs before the base exit, while the app can still act on the update.
        Program.ApplyPendingUpdate();
        base.OnExit(e);
    }

    private void OnError(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Branetec", "errors.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, $"{DateTime.Now:u} {e.Exception}\n\n");
        }
        catch { }
        AppModel.Shared.Show("Something went wrong: " + e.Exception.Message, true);
        // Handled keeps the app running; a failed log write is swallowed so the toast still
        // appears.
        e.Handled = true;
    }
}
