/*
 * Builds the application's object graph at startup: it loads the stored configuration, creates one
 * serial bridge and the two view models, and links the overlay window to the main view model
 * through events. Dragging the overlay saves its position, and starting or stopping the bridge
 * shows or hides the overlay. On exit the bridge is disposed, which stops it if it is running.
 */
using System.Windows;
using LordaVan.Win.Services;
using LordaVan.Win.ViewModels;
using LordaVan.Win.Views;

namespace LordaVan.Win;

public partial class App : Application
{
    private SerialBridgeService? bridgeService;
    private SettingsStore? settingsStore;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        settingsStore = new SettingsStore();
        var configuration = settingsStore.Load();
        bridgeService = new SerialBridgeService();
        var overlayViewModel = new OverlayViewModel(configuration.OverlayLeft, configuration.OverlayTop);
        var mainViewModel = new MainWindowViewModel(bridgeService, settingsStore, configuration, overlayViewModel);
        var mainWindow = new MainWindow
        {
            DataContext = mainViewModel
        };
        var overlayWindow = new OverlayWindow(overlayViewModel);
        overlayWindow.PositionChanged += (_, position) => mainViewModel.UpdateOverlayPosition(position.Left, position.Top);
        mainViewModel.OverlayVisibilityChanged += (_, visible) =>
        {
            if (visible)
            {
                if (!overlayWindow.IsVisible)
                {
                    overlayWindow.Show();
                }

                // Runs on every show, not only the first, so the overlay goes back to the position
                // held in its view model.
                overlayWindow.ApplyStoredPosition();
                return;
            }

            if (overlayWindow.IsVisible)
            {
                overlayWindow.Hide();
            }
        };
        MainWindow = mainWindow;
        mainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        bridgeService?.Dispose();
        base.OnExit(e);
    }
}
