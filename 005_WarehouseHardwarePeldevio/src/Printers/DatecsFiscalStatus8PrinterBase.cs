/*
 * Drives a Datecs fiscal printer whose answers are tab-separated fields headed by an error code.
 * Every command passes through SendMessage, which sends it through the base class and raises a
 * HardwareErrorException when the code is negative. Fields decodes the kept answer for callers
 * that read values back. GetStatus finishes any receipt left open, so OpenFiscal calls it before
 * opening a new one. Block24h and DFRNeeded query the printer to tell whether a daily report is
 * due.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using Warehouse.Business;
using Warehouse.Business.Devices;
using Warehouse.Data;

namespace Warehouse.Hardware.Peldevio.Printers;

/// <summary>
/// A Datecs fiscal printer of the later protocol: LEN and CMD as 4 digits, 8 status bytes, data
/// fields each ended by a tab, and every answer starting with an error code, negative on error.
/// </summary>
[Obfuscation(Exclude = false, Feature = "-rename")]
public abstract class DatecsFiscalStatus8PrinterBase<TCon> : PeldevioCashReceiptPrinterBase<TCon> where TCon : DeviceConnector, new()
{
    const byte DailyTaxation = 65;
    const byte LastFiscalRecordDate = 86;

    /// <summary>The client of a fiscal invoice; empty for a receipt.</summary>
    protected string openFiscalParameters = string.Empty;

    protected DatecsFiscalStatus8PrinterBase()
    {
        MARKER_DATA_SEPARATOR = "\t";
        receiptDocument.IsFiscalPrinter = true;
    }

    protected override int FieldWidth => 4;
    protected override int StatusLength => 8;

    /// <summary>The kind of the next fiscal receipt (a sale, a return...).</summary>
    public OperationType OperationType { get; set; } = OperationType.Receipt;

    public override List<DeviceCommands> SupportedCommands => new()
    {
        DeviceCommands.Status, DeviceCommands.OpenCashReceipt, DeviceCommands.AddItemToReceipt, DeviceCommands.Payment, DeviceCommands.CloseCashReceipt,
        DeviceCommands.OpenNonFiscalReceipt, DeviceCommands.AddNonFiscalTextLine, DeviceCommands.CloseNonFiscal, DeviceCommands.DailyClosure, DeviceCommands.PrintBarcode
    };

    /// <summary>Sends the command; an answer whose error code is negative is the printer's error.</summary>
    public override void SendMessage(byte command, params byte[] commandArgs)
    {
        base.SendMessage(command, commandArgs);
        // The error code is the first tab field. An answer whose first field is not an integer
        // counts as success, so only a parsed negative value such as -5 raises.
        if (int.TryParse(Fields()[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var error) && error < 0)
        {
            lastErrorState.SetError(string.Format(Translator.GetString("Printer error {0}"), error));
            throw new HardwareErrorException(lastErrorState);
        }
    }

    /// <summary>
    /// Decodes the last received arguments with the default encoding. An empty answer still splits
    /// into one empty field, so Fields()[0] always exists.
    /// </summary>
    string[] Fields() => defaultEnc.GetString(receivedArguments).Split('\t');

    /// <summary>Reads the state, and finishes a receipt left open.</summary>
    public override void GetStatus()
    {
        base.GetStatus();
        // A fiscal receipt left open is paid with the parameterless Payment and then closed; an
        // open non-fiscal one is only closed.
        if (lastErrorState.CheckInformation("FiscalCheckOpen"))
        {
            Payment();
            CloseFiscal();
        }
        else if (lastErrorState.CheckInformation("NonFiscalCheckOpen"))
            SendMessage(CommandCodes.CloseNonFiscal);
    }

    public override void OpenFiscal()
    {
        GetStatus();
        // Sends 1, the operator password, 1 and three empty fields, each ended by a tab.
        SendMessage(CommandCodes.OpenFiscal, GetTextBytes("1\t" + operatorPassword + "\t1\t\t\t"));
        balance = 0;
    }

    public override void AddItem(string itemCode, string itemName, double quantity, string measUnit, double price, double vatPercent, double extraPercent, FiscalPrinterTaxGroup taxGroup)
    {
        // Rounds the price to 2 decimals away from zero and caps it at maxItemPrice, e.g. 12.3456
        // becomes 12.35.
        price = Math.Min(Math.Round(price, 2, MidpointRounding.AwayFromZero), maxItemPrice);
        // Rounds the quantity to 3 decimals, caps it at maxItemQuantity and floors it at 0, so a
        // negative quantity is sent as 0.
        quantity = Math.Max(Math.Min(Math.Round(quantity, 3, MidpointRounding.AwayFromZero), maxItemQuantity), 0);
        var text = new StringBuilder(Str.Trim(Str.FilterControlCharacters(itemName), itemNameCharsPerLine));
        text.Append('\t').Append(TaxGroupToString(taxGroup)).Append('\t').Append(Format(price, "F2", priceDecimalSeparator));
        text.Append('\t').Append(Format(quantity, "F3", quantityDecimalSeparator));
        // Two empty fields when extraPercent is zero. Otherwise 1 for a positive or 2 for a
        // negative percent, then its absolute value, e.g. -10 gives 2 and 10.00.
        text.Append(Number.IsZero(extraPercent) ? "\t\t" : "\t" + (extraPercent > 0 ? "1" : "2") + "\t" + Format(Math.Abs(extraPercent), "F2", priceDecimalSeparator));
        text.Append("\t1\t");
        // The balance takes the line before the command is sent.
        IncrementBalance(quantity, price, extraPercent);
        SendMessage(CommandCodes.AddItem, GetTextBytes(text.ToString()));
    }

    /// <summary>
    /// Sends the payment code, then the amount with two decimals; info, currency and exchangeRate
    /// are not sent.
    /// </summary>
    public override void Payment(double amountPaid, BasePaymentType paymentMethod, string info, string currency = "", double exchangeRate = 0) =>
        SendMessage(CommandCodes.Payment, GetTextBytes(PaymentTypeToString(paymentMethod) + "\t" + Format(amountPaid, "F2", priceDecimalSeparator) + "\t"));

    public override void OpenCashDrawer() => SendMessage(CommandCodes.OpenDrawer, GetTextBytes("\t"));

    public override void DailyXReport(bool resetOperations, out string closure, out Dictionary<FiscalPrinterTaxGroup, double> amounts)
    {
        SendMessage(CommandCodes.DailyReport, GetTextBytes("X\t"));
        ReadReport(1, out closure, out amounts);
    }

    public override void DailyZReport(bool resetOperations, out string closure, out Dictionary<FiscalPrinterTaxGroup, double> amounts)
    {
        SendMessage(CommandCodes.DailyReport, GetTextBytes("Z\t"));
        ReadReport(1, out closure, out amounts);
    }

    /// <summary>True when the last daily (Z) report is more than 24 hours old: the printer then takes no sale before the next one.</summary>
    protected bool Block24h()
    {
        SendMessage(LastFiscalRecordDate);
        var fields = Fields();
        // The date is the second field, in dd-MM-yy HH:mm:ss; a missing or unparsable date gives
        // false. A report at 08:00 yesterday with now at 09:00 is 25 hours, so true.
        return fields.Length > 1 && DateTime.TryParseExact(fields[1], "dd-MM-yy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var last)
               && BusinessDomain.Now - last > TimeSpan.FromHours(24);
    }

    /// <summary>True when there were sales since the last daily (Z) report.</summary>
    protected bool DFRNeeded()
    {
        SendMessage(DailyTaxation, GetTextBytes("0\t"));
        // Skips the error code and the next field. Any later field that parses as a nonzero number
        // means sales; fields that don't parse are ignored.
        return Fields().Skip(2).Any(f => double.TryParse(f, NumberStyles.Float, CultureInfo.InvariantCulture, out var total) && !Number.IsZero(total));
    }

    protected override string TaxGroupToString(FiscalPrinterTaxGroup group)
    {
        // Groups from GroupA onward count from GroupA, and earlier ones use their enum value.
        // Exempted is always 7, and every other group is its index plus one, e.g. GroupA gives 1.
        var index = group >= FiscalPrinterTaxGroup.GroupA ? group - FiscalPrinterTaxGroup.GroupA : (int)group;
        return group == FiscalPrinterTaxGroup.Exempted ? "7" : (index + 1).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Cash is 0, card-like kinds 1, on credit and transfer 2, check 3, and any other kind 4.
    /// </summary>
    protected override string PaymentTypeToString(BasePaymentType paymentMethod) => paymentMethod switch
    {
        BasePaymentType.Cash => "0",
        BasePaymentType.Card or BasePaymentType.Terminal or BasePaymentType.CreditCardNR or BasePaymentType.NonCash => "1",
        BasePaymentType.OnCredit or BasePaymentType.Transfer => "2",
        BasePaymentType.Check => "3",
        _ => "4"
    };
}
