/*
 * Starts the ERP desktop application. It applies UI density, allows only one running copy per user
 * through AppSingleInstance, turns UI-thread exceptions into message boxes, and then shows the
 * main window. OnExit disposes the single-instance handle taken at startup.
 */
using System.Windows;
using BridaVex.Shared.Helpers;
using BridaVex.Shared.Services;

namespace BridaVex.Erp;

public partial class App : Application
{
    private AppSingleInstance? _singleInstance;

    /// <summary>One copy per user; the density is applied before the first window.</summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The application ends when MainWindow closes, even if other windows are still open.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        UiDensity.ApplyAtStartup();

        // On success the handle stays in _singleInstance for the life of the process and is
        // disposed in OnExit.
        if (!AppSingleInstance.TryAcquire(BridaVexApp.Erp, out _singleInstance))
        {
            MessageBox.Show("BridaVex ERP zaten çalışıyor. Mevcut pencere öne getirildi.", "BridaVex ERP",
                MessageBoxButton.OK, MessageBoxImage.Information);
            // Quits this second copy. The return below stops the rest of startup from running if
            // ForceQuit comes back.
            AppProcessExit.ForceQuit(200);
            return;
        }

        // UI-thread errors are shown and marked handled so the program stays open.
        DispatcherUnhandledException += (_, args) =>
        {
            try
            {
                MessageBox.Show(args.Exception.Message, "BridaVex ERP – beklenmeyen hata",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch
            {
                /* ignore */
            }

            args.Handled = true;
        };

        MainWindow = new MainWindow();
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposes the single-instance handle and clears the field, so a second OnExit call does
        // nothing.
        _singleInstance?.Dispose();
        _singleInstance = null;
        base.OnExit(e);
    }
}
