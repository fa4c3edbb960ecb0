/*
 * Wraps a DriverInfo and reads its Attributes dictionary to give a display name, capability flags,
 * a connection rank and typed defaults. The name is fixed once in the constructor, while every
 * other member reads the attributes on each access. A flag counts only when its attribute holds
 * boolean true, and a missing dictionary or key reads as false.
 */
using Warehouse.Business.Devices;

namespace ValtaTro.Kiosk.Devices;

/// <summary>A printer driver as described by its own attributes.</summary>
public sealed class PrinterDriver
{
    public PrinterDriver(DriverInfo info)
    {
        Info = info;
        // The label wins only when it is a non-blank string.
        if (info.Attributes != null && info.Attributes.TryGetValue("DRIVER_LABEL", out var label) && label is string text && !string.IsNullOrWhiteSpace(text))
            Name = text;
        else
        {
            var model = info.SupportedDevices?.FirstOrDefault();
            // With Make "Epson", Model "Epson TM-T20" gives "Epson TM-T20", and Model "TM-T20"
            // gives "Epson TM-T20". With no devices, DriverTypeName "A.B, Asm" gives "A.B".
            Name = model != null
                ? (!string.IsNullOrWhiteSpace(model.Make) && (model.Model ?? "").StartsWith(model.Make, StringComparison.OrdinalIgnoreCase)
                    ? model.Model
                    : string.Join(" ", new[] { model.Make, model.Model }.Where(s => !string.IsNullOrWhiteSpace(s))))
                : info.DriverTypeName.Split(',')[0];
        }
    }

    public DriverInfo Info { get; }
    public string Name { get; }

    public bool UsesSerialPort => Has("USES_SERIAL_PORT");
    public bool UsesBaudRate => Has("USES_BAUD_RATE");
    public bool UsesNetwork => Has("USES_NETWORK_ADDRESS");
    public bool UsesBluetooth => Has("USES_BLUETOOTH");
    public bool UsesUsb => Has("USES_USB");
    public bool UsesLinuxLp => Has("USES_LINUX_DEV_USB_LP");
    public bool UsesDocumentPrinter => Has("USES_DOCUMENT_PRINTER");
    public bool UsesCharsInLine => Has("USES_CHARS_IN_LINE");
    public bool UsesHeaderAndFooter => Has("USES_HEADER_AND_FOOTER");
    public bool UsesEncoding => Has("USES_ENCODING");
    /// <summary>True unless the driver explicitly declares that it has no fiscal memory.</summary>
    public bool HasFiscalMemory
    {
        get
        {
            // A missing dictionary, a missing key or a non-bool value all give true, so only
            // boolean false gives false.
            return Info.Attributes == null
                || !Info.Attributes.TryGetValue("HAS_FISCAL_MEMORY", out var v)
                || v is not bool || (bool)v;
        }
    }

    /// <summary>Nearer to the real printer ranks above farther: Bluetooth first, then
    /// Serial, network, USB, the document printer, and everything else last.</summary>
    public int Rank
    {
        get
        {
            // The first match wins, so a driver using both Bluetooth and USB ranks 0.
            if (UsesBluetooth) return 0;
            if (UsesSerialPort) return 1;
            if (UsesNetwork) return 2;
            if (UsesUsb || UsesLinuxLp) return 3;
            return UsesDocumentPrinter ? 4 : 5;
        }
    }

    /// <summary>
    /// A null value falls back, but a value that cannot convert, such as the text "abc", throws
    /// from Convert.ToInt32.
    /// </summary>
    public int Default(string key, int fallback) => Info.Attributes != null
        && Info.Attributes.TryGetValue(key, out var v) && v != null ? Convert.ToInt32(v) : fallback;

    public string DefaultText(string key, string fallback) => Info.Attributes != null
        && Info.Attributes.TryGetValue(key, out var v) && v != null ? Convert.ToString(v) ?? fallback : fallback;

    private bool Has(string key) => Info.Attributes != null && Info.Attributes.TryGetValue(key, out var v) && v is true;

    public override string ToString() => Name;
}
