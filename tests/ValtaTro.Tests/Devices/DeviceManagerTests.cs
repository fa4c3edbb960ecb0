/*
 * Tests DeviceManagerBase and the drivers directly, without the app. It covers discovering drivers
 * by reflection, the licence check on connect, receipt printing with and without a configured
 * printer, and the errors from a silent, closed or refusing device. It also covers receipt-script
 * helpers, retrying kitchen printers and keeping device settings as JSON. Devices are simulated by
 * Stub processes running recorder.py or fiscal_printer.py on a pseudo-terminal or TCP port. Tests
 * that store devices hold a TestDatabase in a using block, and NewSale builds the saved sale they
 * print.
 */
using System.Diagnostics;
using Warehouse.Business;
using Warehouse.Business.Devices;
using Warehouse.Business.Entities;
using Warehouse.Business.Licensing;
using Warehouse.Business.Operations;
using Warehouse.Data;
using Warehouse.Hardware.Peldevio;
using Warehouse.Hardware.Peldevio.Printers;

namespace ValtaTro.Tests.Devices;

/// <summary>The device manager's rules, and the errors the drivers give when a device fails.</summary>
public class DeviceManagerTests
{
    /// <summary>A saved sale of Item A (price 10) paid in cash.</summary>
    public static Sale NewSale(double quantity, double paid)
    {
        // One line of the item at price 10 and the given quantity.
        var sale = TestDatabase.WithLine<Sale, SaleDetail>(new Sale(), TestDatabase.NewItem("A", 10), quantity);
        sale.Details[0].ItemName = "Item A";
        // A single payment of the given amount in Paid mode, booked to cash-book location 1.
        sale.Payments.Add(new Payment(sale, 1, PaymentMode.Paid) { Quantity = paid, CashBookLocationId = 1 });
        sale.Commit();
        // The sale is read back by Id, so callers get it as it was stored.
        return Sale.GetById(sale.Id);
    }

    [Fact]
    public void DriverList_TakesTheDriversOf005AndNoOpenBase()
    {
        // the terminal's own scan of the driver assembly (001 KioskDevices.DriverTypes)
        var scanned = typeof(GenericESCPOS_Serial).Assembly.GetTypes()
            .Where(t => !t.IsAbstract && t.IsClass && (typeof(ICashReceiptPrinterController).IsAssignableFrom(t) || typeof(IBarcodePrinterController).IsAssignableFrom(t)
                        || typeof(Warehouse.Hardware.Peldevio.Displays.SerialPortDisplayEngine).IsAssignableFrom(t))
                        && typeof(DriverBase).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null).ToArray();
        // Open generic types are excluded, since they cannot be created with the parameterless
        // constructor the scan requires.
        Assert.DoesNotContain(scanned, t => t.ContainsGenericParameters);
        var manager = new DeviceManagerBase { AllDriverTypes = scanned };

        var rongta = Assert.Single(manager.AllDrivers, d => d.DriverType == typeof(RongtaRP58));
        // The receipt driver must be a receipt-printer driver that requires a licence and has
        // HAS_FISCAL_MEMORY set to false.
        Assert.True(rongta.IsCashReceiptPrinterDriver && rongta.Says("REQUIRES_LICENSE") && rongta.Attributes["HAS_FISCAL_MEMORY"] is false);
        Assert.Contains(manager.AllDrivers, d => d.DriverType == typeof(DatecsFiscalRomaniaDP25Ethernet) && d.IsCashReceiptPrinterDriver);
        Assert.Contains(manager.AllDrivers, d => d.DriverType.Name == "GenericTSPL_Net" && d.IsBarcodePrinterDriver && d.SupportedDevices.Any(m => m.Model == "XP-323B"));
        Assert.Contains(manager.AllDrivers, d => d.DriverType.Name == "LEDSyneVikPCPOS" && d.IsDisplayDriver);
    }

    [Fact]
    public void Licence_ADriverThatRequiresItConnectsOnlyWhenItsConsumersAreValid()
    {
        var manager = new DeviceManagerBase();
        // The driver assembly exposes exactly one licence consumer, a hardware one, and it is
        // valid.
        var consumer = Assert.Single(manager.LicenseConsumers(typeof(RongtaRP58).Assembly));
        Assert.IsType<HardwareLicenseConsumer>(consumer);
        Assert.Equal(LicenseConsumerStatus.Valid, consumer.Status);

        // The licensed driver of this test assembly is refused with LicenseRequired, while the
        // free one connects and its instance is returned.
        var error = Assert.Throws<HardwareErrorException>(() => manager.ConnectDevice(Stub.Device<LicensedDriver>()));
        Assert.True(error.Error.CheckError("LicenseRequired"));
        Assert.IsType<FreeDriver>(manager.ConnectDevice(Stub.Device<FreeDriver>()));
    }

    [Fact]
    public void ReceiptPrinter_IsSkippedSilentlyOnlyWhenNoneIsSetUp_AndLetsItsLineGoToAnotherUse()
    {
        using var db = new TestDatabase();
        var manager = new DeviceManagerBase();
        var sale = NewSale(1, 10);
        // Silent mode skips the receipt when no printer is set up, non-silent printing throws
        // InvalidOperationException, and init reports false.
        manager.PrintSavedSaleReceipt(new FinalizeOperationOptions { Sale = sale, SilentMode = true });
        Assert.Throws<InvalidOperationException>(() => manager.PrintSavedSaleReceipt(new FinalizeOperationOptions { Sale = sale }));
        Assert.False(manager.InitCashReceiptPrinter(true));

        using var stub = new Stub("recorder.py", "--pty --out {file}");
        Stub.Device<RongtaRP58>(d => { d.SerialPortName = stub.Address; d.PrintCashReceipts = true; }).CommitChanges();
        // The device list is flushed before the manager reads it, so init finds the new printer
        // and returns true.
        Device.Flush();
        Assert.True(manager.InitCashReceiptPrinter(true));
        // A second connection prints a non-fiscal COPIA and is disconnected while the initialised
        // printer stays in use.
        var copy = (ICashReceiptPrinterController)manager.ConnectDevice(Device.GetDefaultCashReceiptPrinter());
        copy.OpenNonFiscal(false);
        copy.PrintTextNonFiscal("COPIA");
        copy.CloseNonFiscal();
        manager.DisconnectDevice(copy);
        manager.PrintSavedSaleReceipt(new FinalizeOperationOptions { Sale = sale, SilentMode = true });
        manager.DeinitCashReceiptPrinter();
        // The pattern requires COPIA to come before Item A, with any text, newlines included, in
        // between.
        Assert.Matches("COPIA(.|\n)*Item A", stub.Until("Item A"));
    }

    [Fact]
    public void SilentPrinter_GivesTheDriversErrorWithinItsTimeout()
    {
        using var silent = new Stub("recorder.py", "--pty --out {file}");
        var watch = Stopwatch.StartNew();
        var error = Assert.Throws<HardwareErrorException>(() => BusinessDomain.DeviceManager.ConnectDevice(
            Stub.Device<DatecsFiscalBulgariaDP25Serial>(d => { d.SerialPortName = silent.Address; d.SerialPortBaudRate = 38400; })));
        Assert.True(error.Error.CheckError("BadCommunicationParameters"));
        Assert.IsType<TimeoutException>(error.InnerException);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), watch.Elapsed.ToString());
        // The driver still sent bytes to the stub before it gave up.
        Assert.NotEmpty(silent.Text());

        var port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        port.Start();
        var closed = ((System.Net.IPEndPoint)port.LocalEndpoint).Port;
        // Port 0 gets a free port, which is released at once, so connecting to it is expected to
        // fail with ConnectFailedException.
        port.Stop();
        Assert.Throws<ConnectFailedException>(() => BusinessDomain.DeviceManager.ConnectDevice(
            Stub.Device<DatecsFiscalRomaniaDP25Ethernet>(d => { d.NetworkAddress = "127.0.0.1"; d.NetworkPort = closed; })));
    }

    [Fact]
    public void FiscalPrinter_ACommandTheStateRefusesIsThePrintersError()
    {
        using var stub = new Stub("fiscal_printer.py", "--protocol icl --pty");
        var printer = Stub.Connect<DatecsFiscalBulgariaDP25Serial>(Stub.Device<DatecsFiscalBulgariaDP25Serial>(d => d.SerialPortName = stub.Address));
        // Fiscal text with no receipt open is refused, and the printer's CmdNotAllowed comes back
        // as the error.
        var refused = Assert.Throws<HardwareErrorException>(() => printer.PrintTextFiscal("no receipt is open"));
        BusinessDomain.DeviceManager.DisconnectDevice(printer);
        Assert.True(refused.Error.CheckError("CmdNotAllowed"));

        using var empty = new Stub("fiscal_printer.py", "--protocol status8 --pty --no-paper");
        // A stub with no paper fails at connect, and the error reports NoPaper.
        var noPaper = Assert.Throws<HardwareErrorException>(() => BusinessDomain.DeviceManager.ConnectDevice(
            Stub.Device<DatecsFiscalRomaniaDP25Serial>(d => d.SerialPortName = empty.Address)));
        Assert.True(noPaper.Error.CheckError("NoPaper"));
    }

    [Fact]
    public void Receipt_KickDrawerGivesTheBytesAndALimitAtTheStartIsApplied()
    {
        using var db = new TestDatabase();
        var receipt = new ReceiptContent { CmdCashDrawer = "27,112,0,25,250", NonFiscalTextCharsPerLine = 32 };
        // Each decimal in the cash-drawer list becomes one character, followed by a newline, as
        // the expected string shows.
        Assert.Equal("\u001Bp\u0000\u0019\u00FA\n", receipt.DoScript("<KickDrawer>"));
        // The limit tag is removed, and the text comes out after five spaces.
        Assert.Equal("     abc", ReceiptContent.ReplaceLimits("<LimitR05>abc"));
    }

    [Fact]
    public void Calc_WithACommaForDecimalsKeepsTheCommaOfRound()
    {
        // With comma decimals, 2,346 × 2 = 4,692 is rounded to two places as 4,69, while the comma
        // before the 2 separates round's arguments.
        Assert.Equal("Total 4,69", new MwoParser(',').Parse("Total {round(2,346 * 2, 2)}"));
    }

    [Fact]
    public void KitchenPrinters_OneThatFailsLeavesNoneConnected_SoTheNextCallTriesAgain()
    {
        using var db = new TestDatabase();
        using var stub = new Stub("recorder.py", "--tcp 0 --out {file}");
        Stub.Device<RongtaRP58E>(d => { d.NetworkAddress = "127.0.0.1"; d.NetworkPort = stub.Port; d.PrintKitchenOrders = true; }).CommitChanges();
        // The second kitchen printer's serial name is built from the stub's file path.
        Stub.Device<DatecsBaseEscposSerial>(d => { d.SerialPortName = stub.File + ".tty"; d.PrintKitchenOrders = true; }).CommitChanges();
        Device.Flush();
        var manager = new DeviceManagerBase();

        Assert.ThrowsAny<Exception>(manager.InitKitchenPrinters);
        // A second call throws as well, so the failed first call left nothing counted as connected
        // and the retry really tries again.
        Assert.ThrowsAny<Exception>(manager.InitKitchenPrinters);
    }

    [Fact]
    public void Device_KeepsItsSettingsAsJsonInItsProfile()
    {
        using var db = new TestDatabase();
        // Saved devices take this profile, and the finally block resets the provider so later
        // tests see no profile.
        Device.TerminalProfileProvider = () => "kiosco";
        try
        {
            var device = Stub.Device<RongtaRP58>(d => { d.SerialPortName = "/dev/ttyS0"; d.PrintCashReceipts = true; d.Header = "<Center>Hola"; });
            device.CommitChanges();
            Device.Flush();
            var read = Assert.Single(Device.GetAll());
            Assert.Equal("kiosco", read.Profile);
            Assert.Same(read, Device.GetDefaultCashReceiptPrinter());
            // The raw Settings column holds the device's settings as JSON.
            Assert.Contains("\"SerialPortName\":\"/dev/ttyS0\"", db.Provider.ExecuteScalar<string>("SELECT Settings FROM devices"));
            var parameters = read.GetParameters();
            Assert.Equal("/dev/ttyS0", parameters[ConnectParameters.SerialPortName]);
            Assert.Equal("<Center>Hola", parameters[ConnectParameters.Header]);
            Assert.True(read.DriverInfo.IsCashReceiptPrinterDriver);
            Device.Delete(read.Id);
            Device.Flush();
            Assert.Empty(Device.GetAll());
        }
        finally
        {
            Device.TerminalProfileProvider = null;
            Device.Flush();
        }
    }

    /// <summary>A driver of the tests' own assembly that requires a licence, whose consumer is not valid.</summary>
    public class LicensedDriver : DriverBase<EmptyDeviceConnector>
    {
        /// <summary>
        /// The REQUIRES_LICENSE attribute makes the manager check licence consumers before
        /// connecting this driver.
        /// </summary>
        public override SerializableDictionary<string, object> GetAttributes() => new() { { "REQUIRES_LICENSE", true } };
    }

    public class FreeDriver : DriverBase<EmptyDeviceConnector>
    {
    }

    public class RevokedLicence : ILicenseConsumer
    {
        public string Name => "Test drivers";
        public string Description => Name;
        public string LicenseType => string.Empty;
        public string ChallengeCode => null;
        /// <summary>
        /// The status is always Invalid, and Reinit fails the test if it is ever called.
        /// </summary>
        public LicenseConsumerStatus Status => LicenseConsumerStatus.Invalid;
        public bool CareAboutCashReceiptPrinter => false;
        public void Reinit() => Assert.Fail("not asked");
    }
}
