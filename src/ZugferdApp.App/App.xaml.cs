/*
 * Starts the WPF app: builds the shared services, applies localization before any window is
 * created, then shows the main window bound to its view model.
 */
using System.Windows;
using ZugferdApp.App.Services;
using ZugferdApp.App.ViewModels;
using ZugferdApp.App.Views;

namespace ZugferdApp.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var services = new AppServices();
        services.Localization.Apply();
        new MainWindow { DataContext = new MainViewModel(services) }.Show();
    }
}
