/*
 * Defines the base for receipt-printer drivers. Every print, payment, report and drawer job is
 * virtual, and by default it raises the device error "CmdNotAllowed" through NotSupported, so a
 * caller gets a HardwareErrorException for any job its driver does not override. The Set* methods
 * keep the receipt code, operator, partner and location in protected fields for drivers to use
 * while printing. Connect chains to the base connection, may take a line width from the
 * parameters, and then reads the device state.
 */
using System.Globalization;
using Warehouse.Business;
using Warehouse.Business.Devices;
using Warehouse.Business.Entities;
using Warehouse.Data;

namespace Warehouse.Hardware.Drivers
{
    /// <summary>
    /// A receipt printer, fiscal or not. A job the device of a driver does not do fails with the
    /// device error "CmdNotAllowed"; each driver overrides the jobs its device does.
    /// </summary>
    public abstract class CashReceiptPrinterBase<TCon> : DriverBase<TCon>, ICashReceiptPrinterController where TCon : DeviceConnector, new()
    {
        protected int graphicalLogoWidth;
        protected int graphicalLogoHeight;
        protected string receiptCode = string.Empty;
        protected string operatorName = string.Empty;
        protected string locationName = string.Empty;
        protected Partner partner;

        /// <summary>
        /// Both widths default to 32. Connect can replace only the non-fiscal width; the fiscal
        /// width changes only through its setter or an override.
        /// </summary>
        public virtual int NonFiscalTextCharsPerLine { get; set; } = 32;
        public virtual int FiscalTextCharsPerLine { get; set; } = 32;

        /// <summary>Print only the total of a receipt, not its lines.</summary>
        public bool PrintTotalOnly { get; set; }

        /// <summary>Opens the line, makes the printer ready (the line width of the settings when the driver uses it) and reads its state.</summary>
        public override void Connect(ConnectParametersCollection parameters)
        {
            base.Connect(parameters);
            var chars = parameters?[ConnectParameters.CharsInLine];
            // The width is taken only when it is positive and the driver's attributes hold
            // USES_CHARS_IN_LINE as the boolean true. A zero, a negative value or a string "true"
            // leaves the default in place. A non-numeric value makes Convert.ToInt32 throw, so
            // Connect fails after the base connection has already opened.
            if (chars != null && Convert.ToInt32(chars, CultureInfo.InvariantCulture) > 0 && GetAttributes().TryGetValue("USES_CHARS_IN_LINE", out var uses) && uses is true)
                NonFiscalTextCharsPerLine = Convert.ToInt32(chars, CultureInfo.InvariantCulture);
            // Runs after the connection is up. In the ICL driver this sends the status command, so
            // a device that reports an error makes Connect throw.
            GetStatus();
        }

        /// <summary>The device does not do this job.</summary>
        protected void NotSupported()
        {
            // The error is written into lastErrorState before the throw, so the device state still
            // shows "CmdNotAllowed" after the exception is caught.
            lastErrorState.SetError("CmdNotAllowed");
            throw new HardwareErrorException(lastErrorState);
        }

        /// <summary>
        /// A null code, operator or location is stored as an empty string, so drivers can append
        /// these values without null checks. The partner is stored as given, null included.
        /// </summary>
        public virtual void SetReceiptCode(string code) => receiptCode = code ?? string.Empty;
        public virtual void SetOperator(string @operator) => operatorName = @operator ?? string.Empty;
        public virtual void SetPartner(Partner partner) => this.partner = partner;
        public virtual void SetLocation(string location) => locationName = location ?? string.Empty;

        public virtual void OpenNonFiscal(bool isKitchenReceipt) => NotSupported();
        public virtual void PrintTitleNonFiscal(string text) => NotSupported();
        public virtual void PrintTextNonFiscal(string text) => NotSupported();
        public virtual void PrintKeyValueNonFiscal(string key, string value, string separator) => NotSupported();

        public virtual void AddItemNonFiscal(string itemCode, string itemName, double quantity, string measUnit, double price,
            double vatPercent, double extraPercent, long itemGroupId, FiscalPrinterTaxGroup taxGroup, string[] modifiers) => NotSupported();

        public virtual void AddModifiedItemNonFiscal(string itemCode, string itemName, double oldQuantity, double quantity, string measUnit,
            double price, double vatPercent, double extraPercent, FiscalPrinterTaxGroup taxGroup, string[] oldModifiers, string[] modifiers) => NotSupported();

        public virtual void CloseNonFiscal() => NotSupported();
        public virtual void OpenFiscal() => NotSupported();

        public virtual void AddItem(string itemCode, string itemName, double quantity, string measUnit, double price,
            double vatPercent, double extraPercent, FiscalPrinterTaxGroup taxGroup) => NotSupported();

        public virtual void Payment(double amountPaid, BasePaymentType paymentMethod, string info, string currency = "", double exchangeRate = 0) => NotSupported();

        public virtual void CloseFiscal() => NotSupported();

        /// <summary>
        /// The one-argument overload forwards with left alignment, so a driver needs to override
        /// only the two-argument form.
        /// </summary>
        public virtual void PrintTextFiscal(string text) => PrintTextFiscal(text, TextAlign.Left);
        public virtual void PrintTextFiscal(string text, TextAlign align) => NotSupported();

        /// <summary>
        /// Unlike the other defaults, this one does not throw. It returns the translated name of
        /// the enum member, for example the translation of "Cash".
        /// </summary>
        public virtual void GetPaymentName(BasePaymentType method, out string value) => value = Translator.GetString(method.ToString());

        public virtual void PaperCut() => NotSupported();
        public virtual void PrintBarcode(GeneratedBarcodeType type, string data, bool printText) => NotSupported();
        public virtual void OpenCashDrawer() => NotSupported();

        public virtual void DailyXReport(bool resetOperations, out string closure, out Dictionary<FiscalPrinterTaxGroup, double> amounts)
        {
            // C# requires out parameters to be assigned before the method exits, even when it
            // exits by throwing, so both are set to null first.
            closure = null;
            amounts = null;
            NotSupported();
        }

        public virtual void DailyZReport(bool resetOperations, out string closure, out Dictionary<FiscalPrinterTaxGroup, double> amounts)
        {
            closure = null;
            amounts = null;
            NotSupported();
        }
    }
}
