using Avalonia;
using Avalonia.Controls;

namespace ValtaTro.Mobile;

public static class Program
{
    /// <summary>The desktop head: its flavour and platform host before Avalonia, then one window.</summary>
    [STAThread]
    public static int Main(string[] args)
    {
        AppFlavor.Desktop = true;
        PlatformHost.Current = new DesktopPlatformHost();
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnMainWindowClose);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
