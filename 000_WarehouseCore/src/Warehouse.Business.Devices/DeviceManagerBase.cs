using System.IO.Ports;
using System.Reflection;
using Warehouse.Business.Entities;
using Warehouse.Business.Licensing;
using Warehouse.Business.Operations;
using Warehouse.Data;
using Warehouse.Data.DataBinding;

namespace Warehouse.Business.Devices
{
    /// <summary>
    /// The values are bits, so one call can ask for both; FinalizeOperation prints the kitchen
    /// slips before the cash receipt.
    /// </summary>
    [Flags]
    public enum FinalizeAction
    {
        /// <summary>The cash receipt of the sale.</summary>
        Print = 1,
        /// <summary>The kitchen slips of the order.</summary>
        KitcheCopies = 2
    }

    /// <summary>What to print for an operation that was saved.</summary>
    public class FinalizeOperationOptions
    {
        /// <summary>
        /// Print and KitcheCopies can be combined; a flag that is not set skips that printing.
        /// </summary>
        public FinalizeAction Action { get; set; }
        /// <summary>The table's order the kitchen slip is for (its location is the table).</summary>
        public RestaurantOrder RestaurantOrder { get; set; }
        /// <summary>
        /// The sale printed when KitchenSale or CashReceiptSale is null.
        /// </summary>
        public Sale Sale { get; set; }
        /// <summary>
        /// The sale whose lines go on the kitchen slips; null uses Sale.
        /// </summary>
        public Sale KitchenSale { get; set; }
        /// <summary>
        /// The sale the cash receipt is printed for; null uses Sale.
        /// </summary>
        public Sale CashReceiptSale { get; set; }
        /// <summary>A device that is not set up is skipped quietly instead of being an error.</summary>
        public bool SilentMode { get; set; }
        /// <summary>The payments to print instead of the saved ones.</summary>
        public BindList<Payment> FinalPayments { get; set; }
    }

    /// <summary>
    /// The terminal's devices: the drivers it knows, the receipt, kitchen and display devices it
    /// keeps connected, and the printing of sales through them. A driver that says REQUIRES_LICENSE
    /// connects only when the licence consumers of its assembly are all valid.
    /// </summary>
    public class DeviceManagerBase
    {
        /// <summary>
        /// Never null: the setter turns null into an empty array.
        /// </summary>
        Type[] allDriverTypes = Array.Empty<Type>();
        List<DriverInfo> allDrivers;
        readonly Dictionary<Assembly, ILicenseConsumer[]> licenseConsumers = new Dictionary<Assembly, ILicenseConsumer[]>();
        readonly List<ICashReceiptPrinterController> kitchenPrinters = new List<ICashReceiptPrinterController>();
        Device cashReceiptPrinterDevice;

        /// <summary>The rate of the currency receipts are printed in.</summary>
        public double ExchangeRate { get; set; } = 1;

        /// <summary>The driver types to choose from; open generic and abstract types are not drivers.</summary>
        public Type[] AllDriverTypes
        {
            get => allDriverTypes;
            set
            {
                allDriverTypes = value ?? Array.Empty<Type>();
                // The list built from the old types is dropped, so AllDrivers builds it again on
                // its next read.
                allDrivers = null;
            }
        }

        /// <summary>
        /// Built on the first read and kept until AllDriverTypes is set again.
        /// </summary>
        public IEnumerable<DriverInfo> AllDrivers => allDrivers ??= AllDriverTypes
            .Where(t => typeof(DriverBase).IsAssignableFrom(t) && !t.IsAbstract && !t.ContainsGenericParameters)
            .Select(t => new DriverInfo(t)).ToList();

        /// <summary>
        /// Non-null only while connected. cashReceiptPrinterDevice is set and cleared together with
        /// it.
        /// </summary>
        public ICashReceiptPrinterController CashReceiptPrinter { get; private set; }

        public IExternalDisplayController ExternalDisplay { get; private set; }

        /// <summary>Connects the receipt printer set up. Silently, a failure is logged and gives false; else it throws.</summary>
        public bool InitCashReceiptPrinter(bool silent)
        {
            try
            {
                // While a printer is held, the setup is not read again. DeinitCashReceiptPrinter
                // makes the next call take the device set up then.
                if (CashReceiptPrinter != null)
                    return true;
                var device = Device.GetDefaultCashReceiptPrinter() ?? throw new InvalidOperationException(Translator.GetString("There is no receipt printer set up."));
                CashReceiptPrinter = Connect<ICashReceiptPrinterController>(device, "That driver does not print receipts.");
                // Set only after the connect succeeded. ConnectDevice compares its Id, and
                // PrintSavedSaleReceipt reads its driver's attributes.
                cashReceiptPrinterDevice = device;
                // Once the printer is connected, the licence consumers of its driver's assembly
                // that care about the receipt printer are set up again.
                foreach (var consumer in LicenseConsumers(CashReceiptPrinter.GetType().Assembly).Where(c => c.CareAboutCashReceiptPrinter))
                    consumer.Reinit();
                return true;
            }
            catch (Exception ex) when (silent)
            {
                // A silent call gives false for any failure, including no printer set up.
                // Otherwise the exception leaves unchanged.
                ErrorHandling.LogException(ex, ErrorSeverity.Warning);
                return false;
            }
        }

        public void DisconnectCashReceiptPrinter()
        {
            var printer = CashReceiptPrinter;
            // The fields are cleared before the driver is let go, so a Disconnect that throws
            // still leaves no printer held.
            CashReceiptPrinter = null;
            cashReceiptPrinterDevice = null;
            if (printer != null)
                DisconnectDevice(printer);
        }

        /// <summary>Lets the receipt printer go, so the next use takes the device set up then.</summary>
        public void DeinitCashReceiptPrinter() => DisconnectCashReceiptPrinter();

        public void InitKitchenPrinters()
        {
            // Printers already held are kept, so a kitchen printer set up since is not used until
            // DisconnectKitchenPrinters. With none set up, each call reads the setup again.
            if (kitchenPrinters.Count > 0)
                return;
            try
            {
                foreach (var device in Device.GetAllKitchenPrinters())
                    kitchenPrinters.Add(Connect<ICashReceiptPrinterController>(device, "That driver does not print receipts."));
            }
            catch
            {
                DisconnectKitchenPrinters(); // none kept, so the next call connects them all again
                throw;
            }
        }

        public void DisconnectKitchenPrinters()
        {
            foreach (var printer in kitchenPrinters)
                DisconnectDevice(printer);
            kitchenPrinters.Clear();
        }

        public void InitExternalDisplay()
        {
            // The display held is always let go first, so each call takes the current setup. With
            // no display set up, ExternalDisplay stays null.
            DisconnectExternalDisplay();
            var device = Device.GetDefaultDisplay();
            if (device != null)
                ExternalDisplay = Connect<IExternalDisplayController>(device, "That driver is not a customer display.");
        }

        public void DisconnectExternalDisplay()
        {
            var display = ExternalDisplay;
            ExternalDisplay = null;
            if (display != null)
                DisconnectDevice(display);
        }

        /// <summary>Creates the device's driver and connects it with the device's settings (the receipt printer kept connected lets its line go first).</summary>
        public IConnectableDevice ConnectDevice(Device device)
        {
            // A device with Id 0 or less never matches. The same device as the held receipt
            // printer is let go first so its line is free for the new driver.
            if (device.Id > 0 && cashReceiptPrinterDevice?.Id == device.Id)
                DisconnectCashReceiptPrinter();
            var info = device.DriverInfo ?? throw new InvalidOperationException(string.Format(Translator.GetString("The driver of {0} is not known."), device.Name));
            // Checked before the driver is created, so no driver is made for a device without a
            // licence.
            CheckLicense(info);
            // True lets a driver with a non-public constructor be created.
            var driver = (DriverBase)Activator.CreateInstance(info.DriverType, true);
            try
            {
                driver.Connect(device.GetParameters());
                return driver;
            }
            catch (Exception ex)
            {
                // The driver is disposed on any failure. Hardware and connect errors pass as they
                // are; any other error is wrapped with the device's name, the original as its
                // inner exception.
                driver.Dispose();
                if (ex is HardwareErrorException || ex is ConnectFailedException)
                    throw;
                throw new ConnectFailedException(string.Format(Translator.GetString("{0} could not be connected."), device.Name), ex);
            }
        }

        /// <summary>The device connected as a device of that kind; one of another kind is let go again.</summary>
        T Connect<T>(Device device, string wrongKind) where T : class
        {
            var driver = ConnectDevice(device);
            // A driver of the wrong kind is disconnected and disposed before the error.
            if (driver is T wanted)
                return wanted;
            DisconnectDevice(driver);
            throw new InvalidOperationException(Translator.GetString(wrongKind));
        }

        public void DisconnectDevice(IConnectableDevice device)
        {
            try
            {
                // The driver is disposed even when Disconnect throws; that exception still leaves
                // the method.
                device.Disconnect();
            }
            finally
            {
                (device as IDisposable)?.Dispose();
            }
        }

        public string[] GetSerialPortNames() => SerialPort.GetPortNames();

        /// <summary>
        /// Empty where /dev/usb does not exist; otherwise the lp* files in it, sorted by name.
        /// </summary>
        public string[] GetAllLinuxDevUsbLpNames() => Directory.Exists("/dev/usb") ? Directory.GetFiles("/dev/usb", "lp*").OrderBy(n => n).ToArray() : Array.Empty<string>();

        /// <summary>The licence consumers an assembly of drivers brings, created once.</summary>
        public IReadOnlyList<ILicenseConsumer> LicenseConsumers(Assembly assembly)
        {
            // The lock makes each assembly's consumers be created once, so every caller shares the
            // same instances. Only types that are not abstract and have a public parameterless
            // constructor are created.
            lock (licenseConsumers)
            {
                if (!licenseConsumers.TryGetValue(assembly, out var found))
                    licenseConsumers[assembly] = found = assembly.GetTypes()
                        .Where(t => typeof(ILicenseConsumer).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                        .Select(t => (ILicenseConsumer)Activator.CreateInstance(t)).ToArray();
                return found;
            }
        }

        void CheckLicense(DriverInfo info)
        {
            if (!info.Says("REQUIRES_LICENSE"))
                return;
            var consumers = LicenseConsumers(info.DriverType.Assembly);
            // Count > 0 is needed because All is true on an empty list: an assembly with no
            // consumers fails the check.
            if (consumers.Count > 0 && consumers.All(c => c.Status == LicenseConsumerStatus.Valid))
                return;
            // A HardwareErrorException, which ConnectDevice rethrows unwrapped.
            throw new HardwareErrorException(new ErrorState("LicenseRequired", HardwareErrorSeverity.Fatal),
                new InvalidOperationException(Translator.GetString("This driver needs a licence the terminal does not hold.")));
        }

        /// <summary>Prints what the options ask for: the kitchen slips and the cash receipt.</summary>
        public void FinalizeOperation(FinalizeOperationOptions options)
        {
            // The kitchen slips go first; if they throw, the receipt is not printed.
            if (options.Action.HasFlag(FinalizeAction.KitcheCopies))
                PrintKitchenCopies(options);
            if (options.Action.HasFlag(FinalizeAction.Print))
                PrintSavedSaleReceipt(options);
        }

        /// <summary>The kitchen slip of the order's lines on every kitchen printer.</summary>
        void PrintKitchenCopies(FinalizeOperationOptions options)
        {
            var sale = options.KitchenSale ?? options.Sale;
            InitKitchenPrinters();
            // In silent mode, no kitchen printer set up means nothing is printed.
            if (kitchenPrinters.Count == 0 && !options.SilentMode)
                throw new InvalidOperationException(Translator.GetString("There is no kitchen printer set up."));
            foreach (var printer in kitchenPrinters)
            {
                printer.OpenNonFiscal(true);
                Describe(printer, sale, options.RestaurantOrder?.Location ?? sale.Location);
                foreach (var detail in sale.Details)
                    printer.AddItemNonFiscal(detail.ItemCode, detail.ItemName, detail.Quantity, detail.MUnit, UnitPrice(detail), detail.VatGroup?.VatValue ?? 0, 0,
                        detail.ItemGroupId, TaxGroup(detail), string.IsNullOrWhiteSpace(detail.Note) ? Array.Empty<string>() : detail.Note.Split('\n'));
                printer.CloseNonFiscal();
            }
        }

        /// <summary>
        /// The receipt of a saved sale: a fiscal receipt (items, payments) on a printer with fiscal
        /// memory, else a receipt of text with the items and the payments.
        /// </summary>
        public void PrintSavedSaleReceipt(FinalizeOperationOptions options)
        {
            var sale = options.CashReceiptSale ?? options.Sale;
            // Silent mode with no printer held and none set up prints nothing. Otherwise the next
            // call throws when no printer is set up.
            if (CashReceiptPrinter == null && Device.GetDefaultCashReceiptPrinter() == null && options.SilentMode)
                return;
            InitCashReceiptPrinter(false);
            var printer = CashReceiptPrinter;
            // FinalPayments, when given, are printed instead of the saved paid payments.
            var payments = options.FinalPayments?.ToList() ?? Payment.GetForOperation(sale, PaymentMode.Paid).ToList();
            // A text receipt only when the driver says HAS_FISCAL_MEMORY and it is false. A
            // missing attribute or any other value gives a fiscal receipt.
            if (cashReceiptPrinterDevice.DriverInfo.Attributes.TryGetValue("HAS_FISCAL_MEMORY", out var fiscal) && fiscal is false)
            {
                printer.OpenNonFiscal(false);
                Describe(printer, sale, sale.Location);
                foreach (var detail in sale.Details)
                    printer.AddItemNonFiscal(detail.ItemCode, detail.ItemName, detail.Quantity, detail.MUnit, UnitPrice(detail), detail.VatGroup?.VatValue ?? 0, 0,
                        detail.ItemGroupId, TaxGroup(detail), Array.Empty<string>());
                foreach (var payment in payments)
                    printer.PrintTextNonFiscal(Str.Trim(payment.Type?.Name ?? string.Empty, 20) + " " + Currency.ToString(payment.Quantity * payment.CurrencyRate));
                printer.CloseNonFiscal();
                return;
            }
            Describe(printer, sale, sale.Location);
            printer.OpenFiscal();
            foreach (var detail in sale.Details)
                printer.AddItem(detail.ItemCode, detail.ItemName, detail.Quantity, detail.MUnit, UnitPrice(detail), detail.VatGroup?.VatValue ?? 0, 0, TaxGroup(detail));
            foreach (var payment in payments)
                printer.Payment(payment.Quantity * payment.CurrencyRate, payment.Type?.BaseType ?? BasePaymentType.Cash, payment.Type?.Name ?? string.Empty);
            printer.CloseFiscal();
        }

        static void Describe(ICashReceiptPrinterController printer, Sale sale, string location)
        {
            // The sale's user, else the signed-in user. Name2 is printed when it is set, else
            // Name.
            var user = User.Cache.GetById(sale.UserId) ?? BusinessDomain.LoggedUser;
            printer.SetReceiptCode(sale.Id.ToString());
            printer.SetOperator(string.IsNullOrEmpty(user?.Name2) ? user?.Name : user.Name2);
            // Only a PartnerId above 0 is looked up; otherwise no partner is given.
            printer.SetPartner(sale.PartnerId > 0 ? Partner.Cache.GetById(sale.PartnerId) : null);
            printer.SetLocation(location);
        }

        /// <summary>The price of one unit with its VAT.</summary>
        static double UnitPrice(OperationDetail detail) => BusinessDomain.AppConfiguration.VATIncluded ? detail.PriceOut : detail.PriceOut + detail.VATOut;

        /// <summary>The tax group of the line: VAT group code 1-5 or A-E, else A.</summary>
        static FiscalPrinterTaxGroup TaxGroup(OperationDetail detail)
        {
            var code = detail.VatGroup?.Code;
            // A number 1-5 maps to enum value 0-4, e.g. "3" gives value 2; any other number gives
            // A. A name is matched ignoring case, and null or an unknown code gives A.
            if (int.TryParse(code, out var number))
                return number >= 1 && number <= 5 ? (FiscalPrinterTaxGroup)(number - 1) : FiscalPrinterTaxGroup.A;
            return Enum.TryParse(code, true, out FiscalPrinterTaxGroup group) ? group : FiscalPrinterTaxGroup.A;
        }
    }
}
