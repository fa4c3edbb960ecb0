/*
 * Contracts that device drivers implement. Every kind of device shares Connect and Disconnect from
 * IConnectableDevice, which DriverBase implements, and each interface adds the calls of its own
 * job. DriverInfo tests a driver object against the receipt printer, display and barcode printer
 * interfaces to set its flags, so a driver counts as one of these only by implementing the
 * interface. The receipt printer declares Open and Close calls for fiscal and non-fiscal receipts
 * next to its item, text and payment calls.
 */
using Warehouse.Business.Entities;
using Warehouse.Business.Labels;
using Warehouse.Data;

namespace Warehouse.Business.Devices
{
    /// <summary>A device that is connected with its settings and let go after.</summary>
    public interface IConnectableDevice
    {
        /// <summary>
        /// The collection reads a setting that was not given as null, so an implementation has to
        /// cope with null for any key it does not require.
        /// </summary>
        void Connect(ConnectParametersCollection parameters);
        void Disconnect();
    }

    /// <summary>A receipt printer, as the device manager and the terminal drive it.</summary>
    public interface ICashReceiptPrinterController : IConnectableDevice
    {
        void SetReceiptCode(string code);
        void SetOperator(string @operator);
        void SetPartner(Partner partner);
        void SetLocation(string location);
        void OpenNonFiscal(bool isKitchenReceipt);
        void PrintTitleNonFiscal(string text);
        void PrintTextNonFiscal(string text);
        void AddItemNonFiscal(string itemCode, string itemName, double quantity, string measUnit, double price,
            double vatPercent, double extraPercent, long itemGroupId, FiscalPrinterTaxGroup taxGroup, string[] modifiers);
        void CloseNonFiscal();
        void OpenFiscal();
        void AddItem(string itemCode, string itemName, double quantity, string measUnit, double price,
            double vatPercent, double extraPercent, FiscalPrinterTaxGroup taxGroup);
        /// <summary>
        /// When a caller goes through this interface, the defaults of currency and exchangeRate
        /// come from this declaration, whatever an implementing class declares.
        /// </summary>
        void Payment(double amountPaid, BasePaymentType paymentMethod, string info, string currency = "", double exchangeRate = 0);
        void CloseFiscal();
    }

    public interface IBarcodePrinterController : IConnectableDevice
    {
        IEnumerable<LabelPrintWarning> PrintLabel(LabelDefinition label, int gap, int copies);
    }

    /// <summary>A driver whose output the browser sends to the device (Web Serial).</summary>
    public interface IBrowserOutputDriver
    {
        byte[] TakeOutput();
        int OutputBaudRate { get; }
    }

    /// <summary>A customer display.</summary>
    public interface IExternalDisplayController : IConnectableDevice, IDisposable
    {
        void DisplayClear();
        void DisplayShowDateTime();
        void DisplayUpperText(string text);
        void DisplayLowerText(string text);
        void DisplayNumber(string number);
        void DisplayNameQttyPriceText(string name, double qtty, double price);
    }

    public interface IElectronicScaleController : IConnectableDevice
    {
        void GetWeight(out double weight);
    }
}
