using Avalonia.Controls;
using ValtaTro.Kiosk;

namespace ValtaTro.Mobile.Views;

/// <summary>The desktop shell: one window around <see cref="MainView"/>.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Al cerrar: nada queda sincronizando, la ventana al cliente se suelta y la base vuelve a su diario.
        Closing += (_, _) =>
        {
            BackgroundSync.Instance.Stop();
            CustomerDisplay.Instance?.Stop();
            KioskDatabase.Close(line => DeviceLog.Write("database", line));
        };
    }
}
