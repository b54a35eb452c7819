/*
 * Runs Velopack's lifecycle bootstrap before starting the WPF app, keeps per-user .pdf
 * associations in the registry, and handles background updates. The install and update hooks write
 * the associations, and the uninstall hook removes them. CheckForUpdates downloads any newer
 * release and stores it in a static field. ApplyPendingUpdate reads that field, so it does nothing
 * unless a check has finished a download first.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Velopack;
using Velopack.Sources;

namespace Branetec;

public static class Program
{
    // The static feed Velopack reads RELEASES and the packages it names from.
    public const string UpdateFeed = "https://updates.example/downloads/branetec/windows";

    /// <summary>
    /// Null until a download completes; the manager is kept with its update so that the same
    /// instance applies it.
    /// </summary>
    private static (UpdateManager Manager, UpdateInfo Update)? pending;

    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack's bootstrap must run first. It handles the install/update/
        // uninstall lifecycle hooks.
        VelopackApp.Build()
            .OnAfterInstallFastCallback(_ => RegisterFileTypes())
            .OnAfterUpdateFastCallback(_ => RegisterFileTypes())
            .OnBeforeUninstallFastCallback(_ => UnregisterFileTypes())
            .Run();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    // ---- File associations ----------------------------------------------

    private const string ProgId = "Branetec.Document";

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, int flags, nint item1, nint item2);

    /// <summary>
    /// Every key is written under HKEY_CURRENT_USER. Because the hook runs again after each update,
    /// the executable path is rewritten each time.
    /// </summary>
    private static void RegisterFileTypes()
    {
        try
        {
            string exe = System.Environment.ProcessPath!;
            using var classes = Registry.CurrentUser.CreateSubKey(@"Software\Classes");

            using (var prog = classes.CreateSubKey(ProgId))
            {
                prog.SetValue("", "PDF Document");
                prog.SetValue("FriendlyTypeName", "PDF Document");
                using (var icon = prog.CreateSubKey(@"DefaultIcon"))
                    icon.SetValue("", $"\"{exe}\",0");
                // %1 is quoted so that a path containing spaces arrives as a single argument.
                using (var open = prog.CreateSubKey(@"shell\open\command"))
                    open.SetValue("", $"\"{exe}\" \"%1\"");
            }

            // Lists the ProgId as an Open With candidate for .pdf without replacing the default
            // handler; the empty value with kind None is only a marker.
            using (var pdf = classes.CreateSubKey(@".pdf\OpenWithProgids"))
                pdf.SetValue(ProgId, Array.Empty<byte>(), RegistryValueKind.None);

            using (var app = classes.CreateSubKey(@"Applications\Branetec.exe"))
            {
                app.SetValue("FriendlyAppName", "Branetec");
                using (var types = app.CreateSubKey(@"SupportedTypes"))
                    types.SetValue(".pdf", "");
                using (var open = app.CreateSubKey(@"shell\open\command"))
                    open.SetValue("", $"\"{exe}\" \"%1\"");
            }

            // The Capabilities key, referenced from RegisteredApplications below, lets Windows
            // list the app as a choice for default programs.
            using (var caps = Registry.CurrentUser.CreateSubKey(@"Software\Fenmetix\Branetec\Capabilities"))
            {
                caps.SetValue("ApplicationName", "Branetec");
                caps.SetValue("ApplicationDescription", "PDF viewer and editor");
                using (var assoc = caps.CreateSubKey(@"FileAssociations"))
                    assoc.SetValue(".pdf", ProgId);
            }
            using (var apps = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications"))
                apps.SetValue("Branetec", @"Software\Fenmetix\Branetec\Capabilities");

            // Notifies the shell once, after all writes, with no item pointers.
            SHChangeNotify(0x08000000, 0, 0, 0);
        }
        catch { /* association registration is best-effort */ }
    }

    /// <summary>
    /// Reverses RegisterFileTypes. The false arguments and the null-conditional calls mean that
    /// missing keys or values are skipped instead of throwing.
    /// </summary>
    private static void UnregisterFileTypes()
    {
        try
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + ProgId, false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\Applications\Branetec.exe", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Fenmetix\Branetec", false);
            using (var pdf = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.pdf\OpenWithProgids", true))
                pdf?.DeleteValue(ProgId, false);
            using (var apps = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications", true))
                apps?.DeleteValue("Branetec", false);
            SHChangeNotify(0x08000000, 0, 0, 0);
        }
        catch { }
    }

    // Checks the update feed. Download is silent; the downloaded update is kept
    // pending and applied once the app has exited.
    public static async Task CheckForUpdates()
    {
        try
        {
            var mgr = new UpdateManager(new SimpleWebSource(UpdateFeed));
            // An uninstalled copy never checks or downloads.
            if (!mgr.IsInstalled) return;        // running from a build folder, not installed
            var update = await mgr.CheckForUpdatesAsync();
            if (update == null) return;          // already current

            await mgr.DownloadUpdatesAsync(update);
            pending = (mgr, update);
            // After the awaits, this may be running off the UI thread, so the message is
            // marshalled to the dispatcher; it is skipped when no Application exists.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                AppModel.Shared.Show($"Branetec {update.TargetFullRelease.Version} is ready. It installs when you close Branetec."));
        }
        catch { }                                 // offline or feed unavailable: stay quiet
    }

    public static void ApplyPendingUpdate()
    {
        if (pending is not { } p) return;
        // Waits for this process to exit, then applies the update silently without restarting the
        // app.
        try { p.Manager.WaitExitThenApplyUpdates(p.Update.TargetFullRelease, true, false); }
        catch { }
    }
}
