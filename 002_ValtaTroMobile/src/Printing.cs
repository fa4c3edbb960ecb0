using System;
using System.Linq;
using System.Threading.Tasks;
using Warehouse.Business.Entities;
using ValtaTro.Kiosk.Devices;

namespace ValtaTro.Mobile;

/// <summary>
/// Receipt, kitchen and label printing for the app, through the printers
/// configured in Central and driven by <see cref="ValtaTro.Kiosk.Devices.KioskDevices"/>.
/// </summary>
public static class Printing
{
    private static bool? hasPrinter;
    private static bool hasKitchen;
    private static bool autoPrint;
    private static bool hasLabelPrinter;

    /// <summary>Whether Central has a receipt printer at all.</summary>
    public static bool HasPrinter => hasPrinter == true;

    /// <summary>The printer's own setting: print a cash sale's receipt the
    /// moment it is finished.</summary>
    public static bool AutoPrint => autoPrint;

    /// <summary>Whether Central has a kitchen printer.</summary>
    public static bool HasKitchenPrinter => hasKitchen;

    /// <summary>Whether Central has a label printer.</summary>
    public static bool HasLabelPrinter => hasLabelPrinter;

    /// <summary>
    /// Reads what Central has set up; any failure reads as no printers.
    /// </summary>
    public static void Refresh()
    {
        try
        {
            var device = KioskDevices.Printer();
            hasPrinter = device is not null;
            autoPrint = device?.AlwaysPrintCashReceipts ?? false;
            hasKitchen = KioskDevices.KitchenPrinter() is not null;
            hasLabelPrinter = KioskDevices.LabelPrinter() is not null;
        }
        catch
        {
            hasPrinter = false;
            autoPrint = false;
            hasKitchen = false;
            hasLabelPrinter = false;
        }
    }

    /// <summary>
    /// Prints a sale's receipt off the UI thread.
    /// </summary>
    public static Task PrintSaleAsync(long saleId, double change = 0) =>
        Task.Run(() => KioskDevices.PrintSale(saleId, change));

    /// <summary>
    /// The reprint of a finished sale, marked as a reprint; throws when there is
    /// no receipt printer.
    /// </summary>
    public static Task PrintSaleCopyAsync(long saleId) =>
        Task.Run(() =>
        {
            var device = KioskDevices.Printer()
                ?? throw new InvalidOperationException(
                    Tr.T("There is no receipt printer set up (Central > Printer)."));
            var text = ValtaTro.Kiosk.Ticket.Text(ValtaTro.Kiosk.Ticket.ForSale(saleId),
                new ValtaTro.Kiosk.ReceiptOptions
                {
                    Columns = Math.Max(24, device.CharactersInLine),
                    Reprint = true
                });
            KioskDevices.PrintText(device, text.Split('\n').Select(l => l.TrimEnd()));
        });

    /// <summary>
    /// A return's ticket, on the receipt printer; throws when there is no
    /// receipt printer.
    /// </summary>
    public static Task PrintReturnAsync(long returnId) =>
        Task.Run(() =>
        {
            var device = KioskDevices.Printer()
                ?? throw new InvalidOperationException(
                    Tr.T("There is no receipt printer set up (Central > Printer)."));
            var text = ValtaTro.Kiosk.Ticket.Text(ValtaTro.Kiosk.Ticket.ForReturn(returnId),
                new ValtaTro.Kiosk.ReceiptOptions { Columns = Math.Max(24, device.CharactersInLine) });
            KioskDevices.PrintText(device, text.Split('\n').Select(l => l.TrimEnd()));
        });

    /// <summary>
    /// A test page that shows whether the port and the encoding are right.
    /// </summary>
    public static Task PrintTestAsync(Device device) =>
        Task.Run(() => KioskDevices.PrintText(device, new[]
        {
            Tr.T("ValtaTro printing test"),
            Tr.T("If this can be read, the port and the"),
            Tr.T("encoding are right."),
            "Áéíóú ñÑ ¿? ¡! € 1.234,56"
        }, "ValtaTro"));

    /// <summary>
    /// A sample label on the label printer; the task carries the printer's warnings.
    /// </summary>
    public static Task<IEnumerable<Warehouse.Business.Labels.LabelPrintWarning>> PrintLabelTestAsync(Device device) =>
        Task.Run(() => KioskDevices.PrintLabel(device, ValtaTro.Kiosk.Labels.KioskLabels.Sample(), 2, 1));
}
