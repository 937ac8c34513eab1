/*
 * Starts the desktop app by setting localization and the Win11Light theme. If the elevated helper
 * argument is present, it runs that helper and exits with its result. Otherwise it shows a splash
 * while the service coordinator reports progress, then opens the main window. Shutdown mode
 * changes to main-window-close only at that point, so closing the splash or the error dialog never
 * ends the process. A startup failure shows a recovery dialog: confirming retries with the splash,
 * and any other answer shuts down.
 */
using DevExpress.Mvvm;
using DevExpress.Xpf.Core;
using System.Linq;
using System.Windows;

namespace BelviFen.Desktop;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        Localization.Initialize();
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        ApplicationThemeHelper.ApplicationThemeName = "Win11Light";
        base.OnStartup(e);

        if (e.Args.Contains(ServiceStartupCoordinator.ElevatedHelperArgument, StringComparer.OrdinalIgnoreCase))
        {
            Shutdown(await ServiceStartupCoordinator.RunElevatedHelperAsync());
            return;
        }

        var splashModel = new DXSplashScreenViewModel
        {
            Title = "BelviFen",
            Subtitle = "Your cloud. A real disk.",
            Status = Localization.T("Uruchamianie BelviFen...", "Starting BelviFen..."),
            IsIndeterminate = true,
            Copyright = string.Empty
        };

        var splash = SplashScreenManager.Create(() => new BrandSplashWindow(), splashModel);
        var splashVisible = System.Diagnostics.Stopwatch.StartNew();
        splash.Show(null, WindowStartupLocation.CenterScreen, true, InputBlockMode.None, 700);
        while (true)
        {
            try
            {
                await ServiceStartupCoordinator.EnsureReadyAsync(status => splashModel.Status = Localization.Translate(status));
                splashModel.Status = Localization.T("Gotowe.", "Ready.");

                // Keeps the splash up for at least 1800 ms in total; for example, if getting ready
                // took 500 ms, it waits another 1300 ms, and past 1800 ms it waits not at all.
                var minimumVisibleTime = TimeSpan.FromMilliseconds(1800) - splashVisible.Elapsed;
                if (minimumVisibleTime > TimeSpan.Zero)
                    await Task.Delay(minimumVisibleTime);

                splash.Close(false);
                var window = new MainWindow();
                MainWindow = window;
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                window.Show();
                break;
            }
            catch (Exception ex)
            {
                splash.Close(false);
                var recovery = new StartupErrorWindow(ex);
                // Only a true result means retry: the loop shows the splash again and repeats
                // EnsureReadyAsync.
                if (recovery.ShowDialog() != true)
                {
                    Shutdown();
                    break;
                }

                splash.Show(null, WindowStartupLocation.CenterScreen, true, InputBlockMode.None, 700);
            }
        }
    }
}
