using Warehouse.Business;
using Warehouse.Business.Devices;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;
using Warehouse.Data;

namespace ValtaTro.Kiosk.Devices;

/// <summary>
/// The pole display set up in Central > Printer, through the device manager's external display.
/// With no display set up it shows nothing; a device error is logged and never stops the sale.
/// </summary>
public sealed class CustomerLed : ICustomerLed
{
    /// <summary>The one the counter and the set-up screen share.</summary>
    public static CustomerLed Instance { get; } = new();

    // Whether the display set up was already looked for (and connected, when it was not yet).
    private bool looked;

    public void SaleDetail(Operation operation, SaleDetail detail) =>
        Show(display => display.DisplayNameQttyPriceText(detail.ItemName, detail.Quantity, detail.PriceOut));

    public void Total(double total) => Show(display =>
    {
        display.DisplayUpperText(Translator.GetString("TOTAL"));
        display.DisplayNumber(Currency.ToString(total));
    });

    public void Payment(double total, double received) => Show(display =>
    {
        display.DisplayUpperText(Translator.GetString("TOTAL") + " " + Currency.ToString(total));
        display.DisplayLowerText(Translator.GetString("Tendered") + " " + Currency.ToString(received));
    });

    public void Clear() => Show(display => display.DisplayClear());

    /// <summary>The display set up is looked for again at the next use.</summary>
    public void Reconfigure() => looked = false;

    private void Show(Action<IExternalDisplayController> show)
    {
        try
        {
            var manager = BusinessDomain.DeviceManager;
            if (!looked)
            {
                looked = true;
                if (manager.ExternalDisplay == null && KioskDevices.Display() != null) manager.InitExternalDisplay();
            }
            if (manager.ExternalDisplay is { } display) show(display);
        }
        catch (Exception ex)
        {
            ErrorHandling.LogException(ex, ErrorSeverity.Warning);
        }
    }
}
