/*
 * Drives the set-up screen for one kind of output device: the label, receipt or kitchen printer,
 * or the customer display. The DeviceKind record supplies the screen's texts and the KioskDevices
 * calls that the view model makes. The constructor loads the driver list and any saved device, and
 * fills the form from them. Build turns the form into a Device, and Test and Save each call it
 * before using the kind's callbacks; Forget calls the kind's Remove. Every outcome, including any
 * exception, ends up in Status instead of propagating.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using ValtaTro.Kiosk.Devices;
using Warehouse.Business.Entities;

namespace ValtaTro.Mobile.ViewModels
{
    /// <summary>
    /// What the set-up screen sets up: its texts (translated where shown) and the
    /// <see cref="KioskDevices"/> calls for that kind of device.
    /// </summary>
    public sealed record DeviceKind(string Title, string None, string TestText, string Testing,
        Func<IReadOnlyList<PrinterDriver>> Drivers, Func<Device?> Saved, Func<PrinterDriver, string, Device> New,
        Action<Device> Save, Action Remove, Func<Device, Task<string>> Test)
    {
        /// <summary>
        /// The label test collects the warnings that PrintLabelTestAsync returns. With none it
        /// reports plain success; otherwise it joins their messages with "; " after the translated
        /// prefix.
        /// </summary>
        public static readonly DeviceKind Label = new("Label printer", "There is no label printer set up.",
            "Print a test label", "Printing a test label...",
            KioskDevices.LabelPrinterDrivers, KioskDevices.LabelPrinter, KioskDevices.NewLabelPrinter,
            KioskDevices.SaveLabelPrinter, KioskDevices.RemoveLabelPrinter, async device =>
            {
                var warnings = (await Printing.PrintLabelTestAsync(device)).ToList();
                return warnings.Count == 0
                    ? Tr.T("The test label was sent.")
                    : Tr.T("The test label was sent, with warnings: ") + string.Join("; ", warnings.Select(w => w.Message));
            });

        /// <summary>
        /// The receipt kind also lists fiscal drivers. Its New, like the kitchen and display ones,
        /// ignores the model string it is given.
        /// </summary>
        public static readonly DeviceKind Receipt = new("Receipt printer", "There is no receipt printer set up.",
            "Print a test page", "Printing a test page...",
            () => KioskDevices.PrinterDrivers(fiscalToo: true), KioskDevices.Printer, (d, _) => KioskDevices.NewPrinter(d),
            KioskDevices.SavePrinter, KioskDevices.RemovePrinter, TestPage);

        public static readonly DeviceKind Kitchen = new("Kitchen printer", "There is no kitchen printer set up.",
            "Print a test page", "Printing a test page...",
            () => KioskDevices.PrinterDrivers(), KioskDevices.KitchenPrinter, (d, _) => KioskDevices.NewKitchenPrinter(d),
            KioskDevices.SaveKitchenPrinter, KioskDevices.RemoveKitchenPrinter, TestPage);

        /// <summary>
        /// Saving or removing a display also calls CustomerLed.Instance.Reconfigure once the store
        /// has changed. The test runs TestDisplay on a worker thread before returning a fixed
        /// message.
        /// </summary>
        public static readonly DeviceKind Display = new("Customer display", "There is no customer display set up.",
            "Show a test number", "Showing 1234.56 on the display...",
            KioskDevices.DisplayDrivers, KioskDevices.Display, (d, _) => KioskDevices.NewDisplay(d),
            device => { KioskDevices.SaveDisplay(device); CustomerLed.Instance.Reconfigure(); },
            () => { KioskDevices.RemoveDisplay(); CustomerLed.Instance.Reconfigure(); }, async device =>
            {
                await Task.Run(() => KioskDevices.TestDisplay(device));
                return Tr.T("The display was sent 1234.56.");
            });

        /// <summary>
        /// This test is shared by the receipt and kitchen kinds: it prints a test page and returns
        /// a fixed translated message.
        /// </summary>
        static async Task<string> TestPage(Device device)
        {
            await Printing.PrintTestAsync(device);
            return Tr.T("The test page was sent.");
        }
    }

    /// <summary>
    /// The label printer (or the receipt or kitchen printer, or the customer display: the
    /// <see cref="DeviceKind"/>) set up on this device, with Test, Save and Forget.
    /// </summary>
    public class LabelPrinterViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Fixed in the constructor; every text and device call on this screen goes through it.
        /// </summary>
        readonly DeviceKind kind;

        /// <summary>Reads the device of that kind saved on this device, if any, and the drivers to choose from.</summary>
        public LabelPrinterViewModel(Action back, DeviceKind? kind = null)
        {
            // With no kind given, the screen is the label printer one.
            this.kind = kind ?? DeviceKind.Label;
            BackCommand = new Command(back);
            ChooseDriverCommand = new ParamCommand(p => { if (p is PrinterDriver d) Driver = d; });
            TestCommand = new Command(Test);
            SaveCommand = new Command(Save);
            ForgetCommand = new Command(Forget);
            // A failure while reading the drivers or the saved device leaves an empty driver list
            // and puts the innermost exception message in Status.
            try
            {
                Drivers = this.kind.Drivers();
                saved = this.kind.Saved();
                if (saved is not null)
                {
                    // The driver is matched by type name. If none matches, driver stays null and
                    // AddressOf falls through to the printer-name field.
                    driver = Drivers.FirstOrDefault(d => d.Info.DriverTypeName == saved.DriverTypeName);
                    model = saved.DeviceModel;
                    address = AddressOf(saved, driver);
                    Status = Tr.T("Saved: {0}.", saved.Name);
                }
                else Status = Tr.T(this.kind.None);
            }
            catch (Exception ex)
            {
                Drivers = Array.Empty<PrinterDriver>();
                Status = ex.GetBaseException().Message;
            }
        }

        /// <summary>
        /// The device as last read from the store. Build edits it in place when the driver type is
        /// unchanged, and Forget clears it.
        /// </summary>
        Device? saved;
        PrinterDriver? driver;
        string model = "", address = "";

        public IReadOnlyList<PrinterDriver> Drivers { get; } = Array.Empty<PrinterDriver>();

        public string Title => Tr.T(kind.Title);
        public string TestText => Tr.T(kind.TestText);

        /// <summary>The driver (the printer's language and how it is reached).</summary>
        public PrinterDriver? Driver
        {
            get => driver;
            // AddressLabel is computed from the driver, so its change is raised here as well.
            set { Set(ref driver, value); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AddressLabel))); }
        }

        public string Model { get => model; set => Set(ref model, value ?? ""); }

        /// <summary>Where the printer is: host:port, the serial port, the /dev/usb/lp device or the printer's name.</summary>
        public string Address { get => address; set => Set(ref address, value ?? ""); }

        /// <summary>
        /// The cases are checked in order, so a network driver wins before the
        /// GenericESCPOS_Archivo check. A null driver falls through to the plain "Address" label.
        /// </summary>
        public string AddressLabel => driver switch
        {
            { UsesNetwork: true } => Tr.T("Address (host:port)"),
            _ when driver?.Info.DriverType == typeof(GenericESCPOS_Archivo) => Tr.T("File"),
            { UsesSerialPort: true } => Tr.T("Serial port"),
            { UsesLinuxLp: true } => Tr.T("Device (/dev/usb/lp0)"),
            { UsesDocumentPrinter: true } => Tr.T("Printer name"),
            _ => Tr.T("Address"),
        };

        /// <summary>The ports this device sees, to copy into the address.</summary>
        public string PortsHint => string.Join("  ", KioskDevices.UsbLpDevices().Concat(KioskDevices.SerialPorts()));

        public Command BackCommand { get; }
        public ParamCommand ChooseDriverCommand { get; }

        static string AddressOf(Device device, PrinterDriver? driver) => driver switch
        {
            { UsesNetwork: true } => device.NetworkAddress + ":" + device.NetworkPort.ToString(CultureInfo.InvariantCulture),
            { UsesSerialPort: true } => device.SerialPortName,
            { UsesLinuxLp: true } => device.DevUsbLpName,
            _ => device.PrinterName,
        };

        /// <summary>The printer as the form says, on the saved device when the driver is the same.</summary>
        Device Build()
        {
            // Throws with a translated message; Test and Save catch it and show it in Status.
            if (driver is null) throw new InvalidOperationException(Tr.T("Choose the printer's driver."));
            // With the same driver type as the saved device, the saved Device is edited in place
            // and keeps its other settings. Otherwise the kind builds a new one.
            var device = saved is not null && saved.DriverTypeName == driver.Info.DriverTypeName
                ? saved
                : kind.New(driver, Model.Trim());
            device.DeviceModel = Model.Trim();
            var where = Address.Trim();
            if (where.Length == 0) throw new InvalidOperationException(AddressLabel + ": " + Tr.T("it is empty."));
            if (driver.UsesNetwork)
            {
                // The text is split at the last colon, so only the final segment is read as the
                // port: "printer.local:9100" gives host "printer.local" and port 9100. With no
                // colon, a colon at index 0, or a non-numeric tail, the whole text becomes the
                // address and NetworkPort is not assigned.
                var colon = where.LastIndexOf(':');
                if (colon > 0 && int.TryParse(where[(colon + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var port))
                {
                    device.NetworkAddress = where[..colon];
                    device.NetworkPort = port;
                }
                else device.NetworkAddress = where;
            }
            else if (driver.UsesSerialPort) device.SerialPortName = where;
            else if (driver.UsesLinuxLp) device.DevUsbLpName = where;
            else device.PrinterName = where;
            return device;
        }

        /// <summary>
        /// This is async void because a Command invokes it, so every exception is caught here.
        /// </summary>
        async void Test()
        {
            try
            {
                var device = Build();
                // Shows the kind's in-progress text until the test's own result replaces it.
                Status = Tr.T(kind.Testing);
                Status = await kind.Test(device);
            }
            catch (Exception ex)
            {
                Status = ex.GetBaseException().Message;
            }
        }

        void Save()
        {
            try
            {
                var device = Build();
                kind.Save(device);
                // Re-reads the stored device so that a later Build edits what was just saved.
                saved = kind.Saved();
                // Printing is refreshed after each change to the store, here and in Forget.
                Printing.Refresh();
                Status = Tr.T("Saved: {0}.", device.Name);
            }
            catch (Exception ex)
            {
                Status = ex.GetBaseException().Message;
            }
        }

        void Forget()
        {
            try
            {
                kind.Remove();
                Printing.Refresh();
                // Only the saved device and the address and model fields are cleared; the chosen
                // driver stays selected.
                saved = null;
                Address = "";
                Model = "";
                Status = Tr.T(kind.None);
            }
            catch (Exception ex)
            {
                Status = ex.GetBaseException().Message;
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Assigns the value and raises PropertyChanged with the caller's property name, even when
        /// the value is unchanged.
        /// </summary>
        void Set<T>(ref T field, T value, [CallerMemberName] string? name = null) { field = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }

        long appVersion;
        /// <summary>The app's version number.</summary>
        public long AppVersion { get => appVersion; set => Set(ref appVersion, value); }

        /// <summary>
        /// The backfeed starts at 3; the other numbers start at zero.
        /// </summary>
        double width, height, paperGap, backfeed = 3, speed, density;
        string version = "L", status = "", validity = "";

        /// <summary>Millimetres across the strip.</summary>
        public double Width { get => width; set => Set(ref width, value); }

        /// <summary>Millimetres long the strip is.</summary>
        public double Height { get => height; set => Set(ref height, value); }

        public string Validity { get => validity; set => Set(ref validity, value); }

        public bool RegistrationMode { get; set => Set(ref field, value); }

        public double BackfeedMm { get => backfeed; set => Set(ref backfeed, value); }

        /// <summary>Millimetres between labels.</summary>
        public double PaperGap { get => paperGap; set => Set(ref paperGap, value); }

        /// <summary>Millimetres per second.</summary>
        public double Speed { get => speed; set => Set(ref speed, value); }

        /// <summary>Print density.</summary>
        public double Density { get => density; set => Set(ref density, value); }

        public string Version { get => version; set => Set(ref version, value); }

        public bool HasValidity { get => field; set => Set(ref field, value); }

        public string Status { get => status; set => Set(ref status, value); }

        /// <summary>
        /// Assigned in the constructor; the init accessor lets an object initializer replace them.
        /// </summary>
        public Command TestCommand { get; init; } = null!;
        public Command SaveCommand { get; init; } = null!;
        public Command ForgetCommand { get; init; } = null!;
    }
}
