/*
 * Builds each non-fiscal ESC/POS receipt in memory and prints it as one text at close. Connect
 * reads the encoding, blank lines, drawer command, header and footer before the base connect.
 * OpenNonFiscal resets receiptDocument and copies those settings into it. The title, text and item
 * calls then add lines and keep the total. CloseNonFiscal runs the templates, lines, total, footer
 * and cutter through the document's script and sends the result. Subclasses set their connection
 * target only on a connector not yet connected.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using Warehouse.Business;
using Warehouse.Business.Devices;
using Warehouse.Business.Entities;
using Warehouse.Data;
using Warehouse.Hardware.Drivers;

namespace Warehouse.Hardware.Peldevio.Printers;

/// <summary>
/// A receipt printer of ESC/POS commands, without fiscal memory. The lines of a receipt are kept
/// until it is closed and then go out at once through the receipt script: the header template
/// (the company's by default, the kitchen's for a kitchen order), the title and lines, the total,
/// the footer template and the cut.
/// </summary>
[Obfuscation(Exclude = false, Feature = "-rename")]
public abstract class GenericESCPOSBase<TCon> : CashReceiptPrinterBase<TCon> where TCon : DeviceConnector, new()
{
    /// <summary>
    /// Holds the current receipt between OpenNonFiscal, which resets it, and CloseNonFiscal, which
    /// prints it.
    /// </summary>
    protected ReceiptContent receiptDocument = new(false);
    /// <summary>
    /// Starts at 4 blank lines; Connect replaces it when the setting is given.
    /// </summary>
    protected int linesBeforePaperCut = 4;
    /// <summary>
    /// Null when the setting is missing or is not a string; CloseNonFiscal then uses the default
    /// header or prints no footer.
    /// </summary>
    string header;
    string footer;
    string drawerCommand = string.Empty;

    public override List<DeviceCommands> SupportedCommands => new()
    {
        DeviceCommands.OpenNonFiscalReceipt, DeviceCommands.AddNonFiscalTextLine, DeviceCommands.AddItemToReceipt, DeviceCommands.CloseNonFiscal
    };

    public override void Connect(ConnectParametersCollection parameters)
    {
        SetEncoding(parameters);
        // Only a present setting replaces the default; Convert.ToInt32 throws on non-numeric text.
        if (parameters[ConnectParameters.BlankLinesBeforeCut] is { } lines)
            linesBeforePaperCut = Convert.ToInt32(lines, CultureInfo.InvariantCulture);
        // Convert.ToString turns a missing setting into an empty string.
        drawerCommand = Convert.ToString(parameters[ConnectParameters.DrawerCommand], CultureInfo.InvariantCulture);
        header = parameters[ConnectParameters.Header] as string;
        footer = parameters[ConnectParameters.Footer] as string;
        base.Connect(parameters);
    }

    /// <summary>Resets the printer.</summary>
    public override void Initialize()
    {
        base.Initialize();
        SendMessage(GetTextBytes(receiptDocument.CmdResetPrinter));
    }

    protected void SendMessage(params byte[] data)
    {
        // A failed send is reported as GeneralError and thrown, with no retry.
        if (Connector.SendMessage(data))
            return;
        lastErrorState.SetError("GeneralError");
        throw new HardwareErrorException(lastErrorState);
    }

    public override void OpenNonFiscal(bool isKitchenReceipt)
    {
        // Clears the previous receipt and copies the settings in on every open, so values from a
        // later Connect reach the next receipt.
        receiptDocument.ReInitialize();
        receiptDocument.IsKitchenReceipt = isKitchenReceipt;
        receiptDocument.NonFiscalTextCharsPerLine = NonFiscalTextCharsPerLine;
        receiptDocument.LinesBeforePaperCut = linesBeforePaperCut;
        receiptDocument.CmdCashDrawer = drawerCommand;
    }

    public override void PrintTitleNonFiscal(string text)
    {
        receiptDocument.Title = text;
        // Also adds the title, centred, to HeaderLines, which print before the detail lines.
        receiptDocument.HeaderLines.Add(Str.AlignCenter(text, NonFiscalTextCharsPerLine));
    }

    public override void PrintTextNonFiscal(string text) => receiptDocument.DetailsLines.Add(GetAlignedString(text, NonFiscalTextCharsPerLine, TextAlign.Left));

    /// <summary>A sale line (name, then quantity x price = total), or on a kitchen order the quantity, name and modifiers.</summary>
    public override void AddItemNonFiscal(string itemCode, string itemName, double quantity, string measUnit, double price,
        double vatPercent, double extraPercent, long itemGroupId, FiscalPrinterTaxGroup taxGroup, string[] modifiers)
    {
        var lines = receiptDocument.DetailsLines;
        if (receiptDocument.IsKitchenReceipt)
        {
            // A kitchen line is the quantity and name, with each modifier on its own line starting
            // with "->". Null modifiers count as none, and no total is kept.
            lines.Add(GetAlignedString(Quantity.ToString(quantity) + "  " + itemName, NonFiscalTextCharsPerLine, TextAlign.Left));
            lines.AddRange((modifiers ?? Array.Empty<string>()).Select(m => GetAlignedString("-> " + m, NonFiscalTextCharsPerLine, TextAlign.Left)));
            return;
        }
        // Folds extraPercent into the unit price before the line total, e.g. 10.00 at -10 percent
        // becomes 9.00, and 3 of them make 27.00, each rounded by Currency.Round.
        price = Currency.Round(price * (1 + extraPercent / 100));
        var total = Currency.Round(price * quantity);
        lines.Add(GetAlignedString(itemName, NonFiscalTextCharsPerLine, TextAlign.Left));
        lines.Add(GetAlignedString($"{Quantity.ToString(quantity)} x {Currency.ToString(price)} = {Currency.ToString(total)}", NonFiscalTextCharsPerLine, TextAlign.Right));
        receiptDocument.ItemsQtty += quantity;
        // Rounds the total after each addition; ItemsQtty decides at close whether the total line
        // prints.
        receiptDocument.Total = Currency.Round(receiptDocument.Total + total);
    }

    public override void CloseNonFiscal()
    {
        var document = receiptDocument;
        document.ReceiptCode = receiptCode;
        document.Operator = operatorName;
        document.Location = locationName;
        document.Partner = partner;
        var text = new StringBuilder();
        // Kitchen orders always use the kitchen template. Otherwise the configured header is used,
        // one template per line, or the default company template when that setting is blank.
        var headerLines = document.IsKitchenReceipt
            ? new[] { "<Center>" + Translator.GetString("KITCHEN ORDER"), "<Date><Stretch><Time>", Translator.GetString("Location:") + " <Table>", Translator.GetString("Operator:") + " <Operator>" }
            : !string.IsNullOrWhiteSpace(header) ? header.Split('\n')
            : new[] { "<Center><Owner>", "<Center><OwnerAddress>", "<Date><Stretch><Time>", Translator.GetString("Document:") + " <Document>", Translator.GetString("Operator:") + " <Operator>" };
        foreach (var line in headerLines)
            text.Append(document.DoScript(line));
        text.Append(document.DoScript("<Symbol>-"));
        // Title and detail lines go out as they stand, between two separator lines drawn by the
        // script.
        foreach (var line in document.HeaderLines.Concat(document.DetailsLines))
            text.Append(line).Append('\n');
        text.Append(document.DoScript("<Symbol>-"));
        // A receipt with only text lines, or a kitchen order, gets no total line.
        if (!document.IsKitchenReceipt && !Number.IsZero(document.ItemsQtty))
            text.Append(document.DoScript("<TotalCaption><Stretch><Total>"));
        foreach (var line in string.IsNullOrWhiteSpace(footer) ? Array.Empty<string>() : footer.Split('\n'))
            text.Append(document.DoScript(line));
        // The cutter comes last, and the whole receipt goes out in one send.
        text.Append(document.DoScript("<Cutter>"));
        SendMessage(GetTextBytes(text.ToString()));
    }

    /// <summary>Feeds the blank lines before the cutter and cuts.</summary>
    public override void PaperCut() => SendMessage(GetTextBytes(new string('\n', linesBeforePaperCut) + receiptDocument.CmdPaperCut));

    /// <summary>Sends the drawer command of the settings ("27,112,0,25,250").</summary>
    public override void OpenCashDrawer() =>
        SendMessage((drawerCommand ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(b => byte.Parse(b.Trim(), CultureInfo.InvariantCulture)).ToArray());
}

/// <summary>An ESC/POS receipt printer on a serial port.</summary>
public abstract class GenericESCPOS_Serial : GenericESCPOSBase<SerialDeviceConnector>
{
    public override void Connect(ConnectParametersCollection parameters)
    {
        // Sets the port and baud rate only on a connector not yet connected; the base Connect
        // reads the common settings either way.
        if (!Connector.IsConnected)
        {
            Connector.SetPortName(parameters);
            Connector.SetBaudRate(parameters);
        }
        base.Connect(parameters);
    }
}

/// <summary>An ESC/POS receipt printer on the network.</summary>
public abstract class GenericESCPOS_Ethernet : GenericESCPOSBase<EthernetDeviceConnector>
{
    public override void Connect(ConnectParametersCollection parameters)
    {
        // Follows the same order as the serial printer, using the network address and port.
        if (!Connector.IsConnected)
        {
            Connector.SetNetworkAddress(parameters);
            Connector.SetNetworkPort(parameters);
        }
        base.Connect(parameters);
    }
}

/// <summary>An ESC/POS receipt printer of the system's print queue: each receipt goes out as one raw job.</summary>
public abstract class GenericESCPOS_RAW : GenericESCPOSBase<RawPrinterConnector>
{
    /// <summary>
    /// Attributes and defaults for this printer: 32 characters per line, 4 blank lines, the drawer
    /// bytes shown, and no fiscal memory.
    /// </summary>
    public override SerializableDictionary<string, object> GetAttributes() => new()
    {
        { "USES_DOCUMENT_PRINTER", true }, { "USES_ENCODING", true }, { "USES_CHARS_IN_LINE", true }, { "DEFAULT_CHARS_IN_LINE", 32 },
        { "USES_BLANK_LINES_BEFORE_CUT", true }, { "DEFAULT_BLANK_LINES_BEFORE_CUT", 4 }, { "USES_DRAWER_COMMAND", true },
        { "DEFAULT_DRAWER_COMMAND", "27,112,0,25,250" }, { "HAS_FISCAL_MEMORY", false }, { "USES_HEADER_AND_FOOTER", true }, { "USES_ITEMS_DETAILS", true }
    };

    public override void Connect(ConnectParametersCollection parameters)
    {
        if (!Connector.IsConnected)
            Connector.setPrinterName(parameters);
        base.Connect(parameters);
    }

    public override void CloseNonFiscal()
    {
        base.CloseNonFiscal();
        // Flushes the connector once the whole receipt has been sent.
        Connector.Flush();
    }
}
