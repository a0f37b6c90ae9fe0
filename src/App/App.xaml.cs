/*
 * Runs the app as a single-instance tray application: a named mutex ends any second copy,
 * unhandled errors are shown in message boxes, and the database is initialized before the stored
 * license is checked. With no active license, a license dialog must succeed or the app exits. An
 * active trial with no questions left shows a paywall first. The tray icon and the main window are
 * then created, and a background update check runs. The main window is hidden rather than closed,
 * so the app ends only through the tray menu's Exit or a restart after an update.
 */
using System.Windows;
using System.Windows.Forms;
using System.Drawing;
using Apricot.Core.Services;
using Apricot.Data;

namespace Apricot.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Tray icon created by SetupTrayIcon; its menu and double-click are the only ways back to a
    /// hidden main window.
    /// </summary>
    private NotifyIcon? _notifyIcon;
    /// <summary>
    /// Single main window, created on first show and then hidden and reshown rather than recreated.
    /// </summary>
    private MainWindow? _mainWindow;
    /// <summary>
    /// Held for the whole process so later launches see the name as taken; cleared when this
    /// instance is not the first.
    /// </summary>
    private System.Threading.Mutex? _instanceMutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Prevent multiple instances — if already running, just exit silently
        const string mutexName = "ApricotAI_SingleInstance";
        // With initiallyOwned true, the first process creates and owns the mutex, and
        // isNewInstance reports whether it was newly created.
        _instanceMutex = new System.Threading.Mutex(true, mutexName, out bool isNewInstance);
        if (!isNewInstance)
        {
            // Cleared so that OnExit does not release a mutex this process never owned.
            _instanceMutex.Dispose();
            _instanceMutex = null;
            Shutdown();
            return;
        }

        // Keep the app running in the system tray after the main window is hidden
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Only reports the error; this handler cannot stop the process from terminating.
        AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
        {
            var ex = args.ExceptionObject as Exception;
            System.Windows.MessageBox.Show(
                $"Apricot encountered an error:\n\n{ex?.Message}\n\nStack trace:\n{ex?.StackTrace}",
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        };

        DispatcherUnhandledException += (sender, args) =>
        {
            System.Windows.MessageBox.Show(
                $"Apricot encountered an error:\n\n{args.Exception.Message}\n\nStack trace:\n{args.Exception.StackTrace}",
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marks UI-thread exceptions as handled so the app keeps running after the message
            // box.
            args.Handled = true;
        };

        DatabaseInitializer.Initialize();

        // Always check license state at startup so paywall shows on restart too
        var existingLicense = LicenseService.GetStoredLicense();
        bool justActivated = false;

        // A missing or inactive license requires the license dialog; the app continues only if the
        // dialog returns true and reports activation.
        if (existingLicense == null || !existingLicense.IsActive)
        {
            var licenseWindow = new LicenseWindow();
            var result = licenseWindow.ShowDialog();

            if (result != true || !licenseWindow.IsActivated)
            {
                System.Windows.MessageBox.Show(
                    "Apricot requires a valid license to run.\n\nVisit www.product-site.example/ai to purchase a license, or email us at info@product-site.example.",
                    "License Required", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }
            justActivated = true;
        }
        else if (existingLicense.IsTrial && existingLicense.QuestionsRemaining <= 0)
        {
            // Trial with no questions left — show paywall
            var paywall = new PaywallWindow();
            paywall.ShowDialog();

            // If the paywall ends any other way, or key entry does not succeed, startup still
            // continues to the tray and main window with justActivated false.
            if (paywall.Result == PaywallWindow.PaywallResult.EnteredLicenseKey)
            {
                // They clicked "Have a License Key" — show license entry
                var licenseWindow = new LicenseWindow();
                var result = licenseWindow.ShowDialog();
                if (result == true && licenseWindow.IsActivated)
                {
                    justActivated = true;
                }
            }
        }

        SetupTrayIcon();
        ShowMainWindow();

        // Force the main window to take focus after activation so the user
        // doesn't need to click once before they can type
        if (justActivated)
        {
            // Queued at Loaded priority so Activate and Focus run after the newly shown window has
            // been laid out.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            {
                _mainWindow?.Activate();
                _mainWindow?.Focus();
            });
        }

        // Check for updates in the background after startup
        _ = CheckForUpdatesAsync();
    }

    /// <summary>
    /// Fire-and-forget: every exception is swallowed, and a null result from the service means no
    /// update is offered.
    /// </summary>
    private async System.Threading.Tasks.Task CheckForUpdatesAsync()
    {
        try
        {
            var update = await UpdateService.CheckForUpdateAsync();
            if (update == null) return;

            Dispatcher.Invoke(() =>
            {
                var msg = $"Apricot {update.Version} is available!\n\n";
                if (!string.IsNullOrEmpty(update.ReleaseNotes))
                    msg += $"What's new:\n{update.ReleaseNotes}\n\n";
                msg += "Install now? Apricot will restart automatically.";

                var result = System.Windows.MessageBox.Show(msg, "Update Available",
                    MessageBoxButton.YesNo, MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    // The continuation shuts the app down once ApplyUpdateAsync finishes, whether
                    // the task succeeded or faulted.
                    _ = UpdateService.ApplyUpdateAsync(update, null)
                        .ContinueWith(_ => Dispatcher.Invoke(() => Shutdown()));
                }
            });
        }
        catch { } // Fail silently
    }

    /// <summary>
    /// Tries an embedded resource whose name ends in apricot.ico, then apricot.ico beside the
    /// executable, then the stock application icon. Any exception falls back to the stock icon, so
    /// _notifyIcon is always set before the handlers are attached.
    /// </summary>
    private void SetupTrayIcon()
    {
        try
        {
            System.Drawing.Icon? trayIcon = null;

            // 1. Try loading from embedded resource via assembly resource stream
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(r => r.EndsWith("apricot.ico"));
            if (resourceName != null)
            {
                using var stream = assembly.GetManifestResourceStream(resourceName);
                if (stream != null)
                    trayIcon = new System.Drawing.Icon(stream);
            }

            // 2. Try loading from disk (dev run)
            if (trayIcon == null)
            {
                var iconPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "apricot.ico");
                if (System.IO.File.Exists(iconPath))
                    trayIcon = new System.Drawing.Icon(iconPath);
            }

            _notifyIcon = new NotifyIcon
            {
                Icon = trayIcon ?? System.Drawing.SystemIcons.Application,
                Text = "Apricot - AI Tech Support",
                Visible = true
            };
        }
        catch
        {
            _notifyIcon = new NotifyIcon
            {
                Icon = System.Drawing.SystemIcons.Application,
                Text = "Apricot - AI Tech Support",
                Visible = true
            };
        }

        _notifyIcon.DoubleClick += (s, args) => ShowMainWindow();

        var contextMenu = new ContextMenuStrip();
        contextMenu.Items.Add("Open Apricot", null, (s, args) => ShowMainWindow());
        contextMenu.Items.Add("Manage License", null, (s, args) => ShowLicenseWindow());
        contextMenu.Items.Add("Exit", null, (s, args) => Shutdown());
        _notifyIcon.ContextMenuStrip = contextMenu;
    }

    private void ShowLicenseWindow()
    {
        var licenseWindow = new LicenseWindow();
        licenseWindow.ShowDialog();
    }

    /// <summary>
    /// Handles three cases: first call creates and shows the window; hidden shows and activates it;
    /// visible only activates it.
    /// </summary>
    private void ShowMainWindow()
    {
        if (_mainWindow == null)
        {
            _mainWindow = new MainWindow();
            // Cancelling Close and hiding keeps the same window instance alive, so its state
            // survives between opens.
            _mainWindow.Closing += (s, e) => { e.Cancel = true; _mainWindow.Hide(); };
            _mainWindow.Show();
            _mainWindow.Activate();
        }
        else if (!_mainWindow.IsVisible)
        {
            _mainWindow.Show();
            _mainWindow.Activate();
        }
        else
        {
            _mainWindow.Activate();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _notifyIcon?.Dispose();
        // Releases the mutex only in the owning instance; for a second instance the field is
        // already null.
        _instanceMutex?.ReleaseMutex();
        _instanceMutex?.Dispose();
        base.OnExit(e);
    }
}
