/*
 * Starts the POS desktop app and cleans it up on exit. Startup allows only one running instance
 * and wakes local services unless in terminal role. It keeps the app alive after UI-thread
 * exceptions, shows the main window, and then starts the API bootstrap and update check without
 * awaiting them. OnExit releases the handle that startup stored in _singleInstance.
 */
using System;
using System.Windows;
using BridaVex.Shared.Helpers;
using BridaVex.Shared.Services;
using BridaVex.Pos.ViewModels;

namespace BridaVex.Pos;

public partial class App : Application
{
    private AppSingleInstance? _singleInstance;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Closing the main window ends the app even while other windows are still open.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        UiDensity.ApplyAtStartup();

        // If the lock is not acquired, the user is told, the process is forced to quit, and return
        // stops the rest of startup.
        if (!AppSingleInstance.TryAcquire(BridaVexApp.Pos, out _singleInstance))
        {
            MessageBox.Show(
                "BridaVex POS zaten çalışıyor. Mevcut pencere öne getirildi.",
                "BridaVex POS",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            AppProcessExit.ForceQuit(200);
            return;
        }

        if (!InstallComponents.IsTerminalRole(null))
        {
            WindowsServiceManager.KickLocalServices();
        }

        DispatcherUnhandledException += (_, args) =>
        {
            try
            {
                MessageBox.Show(args.Exception.Message, "BridaVex POS – beklenmeyen hata",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch
            {
                /* ignore */
            }

            // Set outside the try, so the exception is swallowed even when the message box itself
            // fails.
            args.Handled = true;
        };

        var main = new MainWindow();
        // Assigned before Show so that shutdown-on-close and OnExit's DataContext lookup both use
        // this window.
        MainWindow = main;
        main.Show();

        // Not awaited, so startup does not wait on the API. Errors are caught inside and only
        // shown as a warning.
        _ = BootstrapApiInBackgroundAsync(main);

        _ = AppSelfUpdate.CheckAndPromptAsync(main, default);
    }

    private static async Task BootstrapApiInBackgroundAsync(Window owner)
    {
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the warning box in catch needs.
            await AppBootstrap.EnsureApiOnStartupAsync(owner).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            try
            {
                MessageBox.Show(
                    owner,
                    $"API / veritabanı başlatılırken hata:\n\n{ex.Message}\n\n" +
                    "POS açık kalır. Kontrol Paneli → Servisler ile API’yi hazırlayın.",
                    "BridaVex POS",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch
            {
                /* pencere kapanmış olabilir; sessiz devam et */
            }
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Scheduled before cleanup. Each later step has its own try, so one failure cannot skip
        // the next steps or base.OnExit.
        AppProcessExit.ScheduleKillAfterExit(1000);
        try
        {
            if (Current.MainWindow?.DataContext is MainViewModel mainViewModel)
            {
                mainViewModel.StopYazarkasaHosts();
            }
        }
        catch
        {
            /* best-effort */
        }

        try
        {
            _singleInstance?.Dispose();
        }
        catch
        {
            /* ignore */
        }

        _singleInstance = null;

        base.OnExit(e);
    }
}
