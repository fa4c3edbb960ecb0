/*
 * Starts the Avalonia application. It loads settings once and applies the theme from them. It
 * creates the shared customer display and starts it unless the light install flag is set. It then
 * gives the platform lifetime a main view or window. The same settings instance feeds the
 * display's settings callback and every view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ValtaTro.Mobile.ViewModels;
using ValtaTro.Mobile.Views;

namespace ValtaTro.Mobile;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        var settings = MobileSettings.Load();
        Theme.Apply(settings);
        // ventana al cliente: solo arranca en puestos full; la instalacion liviana no la inicia.
        CustomerDisplay.Instance = new CustomerDisplay(null, () => settings, null, null, null);
        if (!AppFlavor.PuestoOnly)
            CustomerDisplay.Instance.Start("");

        if (ApplicationLifetime is IActivityApplicationLifetime activity)
        {
            // The activity lifetime gets a factory rather than a view, so each call builds a new
            // view and view model.
            activity.MainViewFactory = () => new MainView { DataContext = new MainViewModel(settings) };
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime single)
        {
            single.MainView = new MainView { DataContext = new MainViewModel(settings) };
        }
        else if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Light PC: single-window desktop shell (MainWindow), not MainView.
            desktop.MainWindow = new MainWindow { DataContext = new MainViewModel(settings) };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
