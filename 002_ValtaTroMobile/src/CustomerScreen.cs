using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;

namespace ValtaTro.Mobile;

public sealed record CustomerScreen(string Id, string Name, int Width, int Height)
{
    public override string ToString()
        => Width > 0 && Height > 0 ? $"{Name} · {Width}×{Height}" : Name;
}

public sealed record CustomerFrameLine(string Name, string Quantity, string Price, string Total);

/// <summary>What the customer sees at one moment: the lines, the total and a message.</summary>
public sealed record CustomerFrame(IReadOnlyList<CustomerFrameLine> Lines, string Total, string Message)
{
    /// <summary>The cart as the customer reads it; no cart is an empty frame with the message.</summary>
    public static CustomerFrame Of(ValtaTro.Kiosk.ICart? cart, string message)
    {
        if (cart is null || cart.IsEmpty) return new CustomerFrame(Array.Empty<CustomerFrameLine>(), string.Empty, message);
        var lines = cart.Lines.Select(l => new CustomerFrameLine(l.Name, l.Quantity.ToString("0.###"),
                                                                 l.PriceOut.ToString("N2"), l.Total.ToString("N2"))).ToList();
        return new CustomerFrame(lines, cart.TotalPlusVAT.ToString("N2"), message);
    }
}

/// <summary>
/// The window towards the customer: the cart as it changes, on the screen the
/// device settings name (through the platform host), and its total on the pole
/// display when there is one.
/// </summary>
public sealed class CustomerDisplay
{
    private readonly IPlatformHost? host;
    private readonly Func<MobileSettings> settings;
    private readonly ValtaTro.Kiosk.ICart? cart;
    private readonly string greeting;
    private readonly ValtaTro.Kiosk.Devices.ICustomerLed? led;
    private string message = string.Empty;
    private bool started;

    public static CustomerDisplay Instance { get; set; }

    public CustomerDisplay(IPlatformHost? host, Func<MobileSettings> settings, ValtaTro.Kiosk.ICart? cart,
                           string? greeting, ValtaTro.Kiosk.Devices.ICustomerLed? led)
    {
        this.host = host;
        this.settings = settings;
        this.cart = cart;
        this.greeting = greeting ?? string.Empty;
        this.led = led;
    }

    private IPlatformHost? Host => host ?? PlatformHost.Current;

    /// <summary>Starts (or repaints) the customer's window with the message; an empty one shows the greeting.</summary>
    public void Start(string message)
    {
        this.message = string.IsNullOrEmpty(message) ? greeting : message;
        if (!started && cart is not null) cart.Changed += Show;
        started = true;
        led?.Clear();
        Show();
    }

    /// <summary>Lets the cart go and blanks the pole display.</summary>
    public void Stop()
    {
        if (started && cart is not null) cart.Changed -= Show;
        started = false;
        led?.Clear();
    }

    private void Show()
    {
        if (cart is not null) led?.Total(cart.TotalPlusVAT);
        var device = settings();
        if (device is null || !device.CustomerScreen || string.IsNullOrEmpty(device.CustomerDisplayId)) return;
        var frame = CustomerFrame.Of(cart, message);
        if (Dispatcher.UIThread.CheckAccess()) Host?.ShowCustomerFrame(device.CustomerDisplayId, frame);
        else Dispatcher.UIThread.Post(() => Host?.ShowCustomerFrame(device.CustomerDisplayId, frame));
    }
}
