using System.Windows;
using BridaVex.Restaurant.ViewModels;
using BridaVex.Shared.Helpers;
using BridaVex.Shared.Services;

namespace BridaVex.Restaurant;

public partial class App : Application
{
    private AppSingleInstance? _singleInstance;
    private MainWindow? _window;

    /// <summary>A second copy brings the running one forward and quits before opening anything.</summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        ShutdownMode = ShutdownMode.OnMainWindowClose;
        UiDensity.ApplyAtStartup();

        if (!AppSingleInstance.TryAcquire(BridaVexApp.Restaurant, out _singleInstance))
        {
            MessageBox.Show("BridaVex Restoran zaten çalışıyor. Mevcut pencere öne getirildi.", "BridaVex Restoran",
                MessageBoxButton.OK, MessageBoxImage.Information);
            AppProcessExit.ForceQuit(200);
            return;
        }

        // A UI-thread error is shown and handled so the tables stay open.
        DispatcherUnhandledException += (_, args) =>
        {
            try
            {
                MessageBox.Show(args.Exception.Message, "BridaVex Restoran – beklenmeyen hata",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch
            {
                /* ignore */
            }

            args.Handled = true;
        };

        _window = new MainWindow();
        MainWindow = _window;
        _window.Show();
    }

    /// <summary>The forced kill is scheduled first, so a hung host stop cannot keep the process alive.</summary>
    protected override void OnExit(ExitEventArgs e)
    {
        AppProcessExit.ScheduleKillAfterExit(1000);
        if (_window?.DataContext is MainViewModel main)
            main.StopYazarkasaHosts();
        _singleInstance?.Dispose();
        _singleInstance = null;
        base.OnExit(e);
    }
}
