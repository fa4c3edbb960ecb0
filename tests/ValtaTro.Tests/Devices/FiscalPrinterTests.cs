/*
 * Runs each fiscal printer driver against a Python script that speaks the printer's protocol and
 * logs every command it receives as a code, a tab and the data. Each test builds a Device with the
 * Serial or Network helper, connects it through BusinessDomain.DeviceManager, makes the driver
 * calls of a receipt or report, and disconnects. It then checks the logged commands, often their
 * order. The register tests that use TcpListener have no script at all: they answer the driver by
 * hand to check how it handles a short reply.
 */
using System.Net;
using System.Net.Sockets;
using Warehouse.Business;
using Warehouse.Business.Devices;
using Warehouse.Business.Entities;
using Warehouse.Data;
using Warehouse.Hardware.Armenia;
using Warehouse.Hardware.Peldevio.Printers;

namespace ValtaTro.Tests.Devices;

/// <summary>The fiscal printers of 005 against the stand-ins of stubs/fiscal_printer.py and stubs/mf2351.py.</summary>
public class FiscalPrinterTests
{
    /// <summary>
    /// Points the driver at the pseudo-terminal the script prints on start-up, at 115200 baud and
    /// code page 1251. The setup callback runs last, so a test can override any of these, or the
    /// defaults that Stub.Device sets first.
    /// </summary>
    static Device Serial<T>(Stub stub, Action<Device> setup = null) => Stub.Device<T>(d =>
    {
        d.SerialPortName = stub.Address;
        d.SerialPortBaudRate = 115200;
        d.Encoding = 1251;
        setup?.Invoke(d);
    });

    /// <summary>
    /// Same as Serial, but over TCP to the loopback port the script chose when it was started with
    /// "--tcp 0".
    /// </summary>
    static Device Network<T>(Stub stub, Action<Device> setup = null) => Stub.Device<T>(d =>
    {
        d.NetworkAddress = "127.0.0.1";
        d.NetworkPort = stub.Port;
        d.Encoding = 1251;
        setup?.Invoke(d);
    });

    [Fact]
    public void DatecsStatus6_PrintsTheCompanyHeaderBeforeTheLinesOfAText()
    {
        using var db = new TestDatabase();
        // The company name is set so that the header line can be found among the logged "42"
        // commands.
        BusinessDomain.CurrentCompany = new CompanyRecord { Name = "Casa Pepe" };
        using var stub = new Stub("fiscal_printer.py", "--protocol icl --pty --log {file}");
        var printer = Stub.Connect<DatecsFiscalBulgariaDP25Serial>(Serial<DatecsFiscalBulgariaDP25Serial>(stub));
        printer.OpenNonFiscal(false);
        printer.PrintTitleNonFiscal("COPIA");
        printer.PrintTextNonFiscal("primera linea");
        printer.CloseNonFiscal();
        BusinessDomain.DeviceManager.DisconnectDevice(printer);

        var commands = stub.Commands;
        // The header is found by content, because its exact padding is not fixed here. The text
        // line must match exactly.
        var company = commands.FindIndex(c => c.StartsWith("42\t") && c.Contains("Casa Pepe"));
        var line = commands.FindIndex(c => c == "42\tprimera linea");
        Assert.True(company >= 0 && line > company, string.Join(" | ", commands));
        // IndexOf returns -1 when a command is absent. So besides the order, the 39 check also
        // needs that command to be logged, while a missing 38 would still pass.
        Assert.True(commands.IndexOf("38\t") < company && commands.IndexOf("39\t") > line);
    }

    [Fact]
    public void DatecsStatus6_ADiscountLowersTheTotalAndAChangedKitchenLineListsItsModifiersOnce()
    {
        using var db = new TestDatabase();
        BusinessDomain.CurrentCompany = new CompanyRecord { Name = "Casa Pepe" };
        using var stub = new Stub("fiscal_printer.py", "--protocol icl --pty --log {file}");
        var printer = Stub.Connect<DatecsFiscalBulgariaDP25Serial>(Serial<DatecsFiscalBulgariaDP25Serial>(stub, d => d.Header = ""));
        printer.OpenNonFiscal(false);
        // Quantity 2 at price 10 with 10 in the discount position gives 2 × 10 = 20 less 10
        // percent, which is the 18.00 the TOTAL line must end with.
        printer.AddItemNonFiscal("1", "Agua", 2, "u", 10, 20, 10, 1, FiscalPrinterTaxGroup.A, Array.Empty<string>());
        printer.CloseNonFiscal();
        printer.OpenNonFiscal(true);
        printer.AddModifiedItemNonFiscal("1", "Agua", 1, 2, "u", 10, 20, 0, FiscalPrinterTaxGroup.A, Array.Empty<string>(), new[] { "> con hielo" });
        printer.CloseNonFiscal();
        BusinessDomain.DeviceManager.DisconnectDevice(printer);

        var commands = stub.Commands;
        Assert.Contains(commands, c => c.StartsWith("42\tTOTAL:") && c.EndsWith(" 18.00"));
        // The modifier text must occur in exactly one logged command, not once per copy or per
        // line.
        Assert.Single(commands, c => c.Contains("con hielo"));
    }

    [Fact]
    public void DatecsStatus6_FiscalReceiptBarcodeAndZReport()
    {
        using var stub = new Stub("fiscal_printer.py", "--protocol icl --pty --log {file}");
        var printer = Stub.Connect<DatecsFiscalBulgariaDP25Serial>(Serial<DatecsFiscalBulgariaDP25Serial>(stub));
        printer.OpenFiscal();
        printer.AddItem("1", "Agua", 2, "u", 1.5, 20, 0, FiscalPrinterTaxGroup.B);
        printer.Payment(5, BasePaymentType.Cash, string.Empty);
        printer.CloseFiscal();
        printer.PrintBarcode(GeneratedBarcodeType.EAN13, "8412345678905", true);
        printer.DailyZReport(true, out var closure, out var amounts);
        BusinessDomain.DeviceManager.DisconnectDevice(printer);

        Assert.Equal("1", closure);
        // Quantity 2 at 1.5 in tax group B gives 3.0 in the Z report's amount for B. The closure
        // number is "1" because this script has made no closure before.
        Assert.Equal(3.0, amounts[FiscalPrinterTaxGroup.B]);
        Assert.Contains("48\t1,1,1", stub.Commands);
        // The tax group is sent as a Cyrillic letter (B as Б, A as А in the IncoTex test),
        // followed by the price, "*" and the quantity with three decimals.
        Assert.Contains("49\tAgua\tБ1.50*2.000", stub.Commands);
        Assert.Contains("84\t2\t8412345678905\t5\t", stub.Commands);
    }

    [Fact]
    public void IncoTex_FiscalReceipt()
    {
        using var stub = new Stub("fiscal_printer.py", "--protocol icl --pty --log {file}");
        // The password "7" shows up as the middle field of the opening "48" command. In the Datecs
        // test, with no password set, that field is "1,1,1".
        var printer = Stub.Connect<IncoTexFiscalBulgaria>(Serial<IncoTexFiscalBulgaria>(stub, d => d.Password = "7"));
        printer.OpenFiscal();
        printer.AddItem("2", "Pan", 1, "u", 0.8, 20, 0, FiscalPrinterTaxGroup.A);
        printer.Payment(1, BasePaymentType.Cash, string.Empty);
        printer.CloseFiscal();
        BusinessDomain.DeviceManager.DisconnectDevice(printer);

        // The "74" commands are left out, so that the remaining commands can be compared as one
        // exact ordered list.
        Assert.Equal(new[] { "48\t1,7,1", "49\tPan\tА0.80*1.000", "53\t\tP1.00", "56\t" }, stub.Commands.Where(c => !c.StartsWith("74\t")).ToArray());
    }

    [Fact]
    public void DatecsStatus8OverTcp_PrintsASavedSaleThroughTheManager()
    {
        using var db = new TestDatabase();
        using var stub = new Stub("fiscal_printer.py", "--protocol status8 --tcp 0 --log {file}");
        // The device is saved to the test database before a new manager is built, and the manager
        // then picks it up as its cash receipt printer. The cast below depends on that.
        Network<DatecsFiscalRomaniaDP25Ethernet>(stub, d => d.PrintCashReceipts = true).CommitChanges();
        Device.Flush();
        var manager = new DeviceManagerBase();
        try
        {
            manager.PrintSavedSaleReceipt(new FinalizeOperationOptions { Sale = DeviceManagerTests.NewSale(2, 20) });
            ((DatecsFiscalRomaniaDP25Ethernet)manager.CashReceiptPrinter).DailyXReport(true, out var closure, out var amounts);
            // The logged sale line is 2.000 × 10.00, which gives the 20.00 in tax group A and in
            // the "53" payment command.
            Assert.Equal(20.0, amounts[FiscalPrinterTaxGroup.A]);
        }
        finally
        {
            // Runs even when an assertion fails, so the connection to the script is released.
            manager.DeinitCashReceiptPrinter();
        }
        var commands = stub.Commands;
        Assert.Contains("48\t1\t0001\t1\t\t\t", commands);
        Assert.Contains(commands, c => c.StartsWith("49\tItem A\t1\t10.00\t2.000\t"));
        Assert.Contains("53\t0\t20.00\t", commands);
        Assert.Contains("56\t", commands);
    }

    [Fact]
    public void PostRU_OpensTheShiftAndReceiptsWithTheOperatorPassword()
    {
        using var stub = new Stub("fiscal_printer.py", "--protocol status8 --tcp 0 --encoding cp866 --log {file}");
        // Encoding is changed after Network's 1251 default. The script is started with cp866, so
        // "Хлеб" must reach its log unchanged.
        var printer = Stub.Connect<PostRU_Ethernet>(Network<PostRU_Ethernet>(stub, d => { d.Password = "4321"; d.Encoding = 866111; }));
        printer.OpenFiscal();
        printer.AddItem("3", "Хлеб", 1, "шт", 45, 20, 0, FiscalPrinterTaxGroup.A);
        printer.Payment(50, BasePaymentType.Cash, string.Empty);
        printer.CloseFiscal();
        printer.OpenCashDrawer();
        printer.DailyZReport(true, out var closure, out _);
        BusinessDomain.DeviceManager.DisconnectDevice(printer);

        Assert.Equal("1", closure);
        var commands = stub.Commands;
        // Both "48" commands carry the password 4321 in the same field and differ only in the
        // fourth field, 4 and 0. The test name ties them to the shift and to the receipt.
        Assert.Contains("48\t1\t4321\t1\t4\t\t", commands);
        Assert.Contains("48\t1\t4321\t1\t0\t\t", commands);
        Assert.Contains(commands, c => c.StartsWith("49\tХлеб\t1\t45.00\t1.000"));
        Assert.Contains("106\t\t", commands);
    }

    [Fact]
    public void TremolK101_FiscalReceiptAndText()
    {
        using var stub = new Stub("fiscal_printer.py", "--protocol tremol --pty --log {file}");
        var printer = Stub.Connect<TremolFiscalCubaK101>(Serial<TremolFiscalCubaK101>(stub));
        printer.OpenFiscal();
        printer.AddItem("1001", "Cafe", 1, "u", 2.5, 10, 0, FiscalPrinterTaxGroup.A);
        // Here −10 is a percent discount: 2 × 1.50 = 3.00 less 10 percent is 2.70. With the 2.50
        // coffee that makes the 5.20 paid on the next line.
        printer.AddItem("1002", "Te", 2, "u", 1.5, 10, -10, FiscalPrinterTaxGroup.A);
        printer.Payment(5.2, BasePaymentType.Cash, string.Empty);
        printer.CloseFiscal();
        printer.OpenNonFiscal(false);
        printer.PrintTextNonFiscal("gracias");
        printer.CloseNonFiscal();
        BusinessDomain.DeviceManager.DisconnectDevice(printer);

        var commands = stub.Commands;
        Assert.Contains("48\t1;0", commands);
        Assert.Contains(commands, c => c.StartsWith("49\t1001;Cafe") && c.EndsWith(";E;;2.50*1.000"));
        // A nonzero discount is appended after a comma with two decimals. The zero discount of the
        // first item adds nothing after "*1.000".
        Assert.Contains(commands, c => c.StartsWith("49\t1002;Te") && c.EndsWith(";E;;1.50*2.000,-10.00"));
        Assert.True(commands.IndexOf("42\tgracias") > commands.IndexOf("38\t") && commands.IndexOf("39\t") > commands.IndexOf("42\tgracias"));
    }

    [Fact]
    public void ArmenianRegister_FiscalReceiptOverTheEncryptedExchange()
    {
        using var stub = new Stub("mf2351.py", "--tcp 0 --admin-password 1234 --log {file}");
        var printer = Stub.Connect<TerminalMF2351>(Network<TerminalMF2351>(stub));
        printer.OpenFiscal();
        // The name "5601#Agua" is split at "#": 5601 is sent as adgCode and Agua as productName,
        // as the regex below checks.
        printer.AddItem("1001", "5601#Agua", 2, "pcs", 1.5, 20, 0, FiscalPrinterTaxGroup.A);
        printer.Payment(3, BasePaymentType.Cash, string.Empty);
        printer.CloseFiscal();
        // The second receipt has to be accepted after an explicit Disconnect, so the driver's next
        // OpenFiscal has to work on a closed connection.
        printer.Disconnect();
        printer.OpenFiscal();
        printer.AddItem("1002", "5602#Pan", 1, "pcs", 1, 20, 0, FiscalPrinterTaxGroup.A);
        printer.Payment(1, BasePaymentType.Cash, string.Empty);
        printer.CloseFiscal();
        BusinessDomain.DeviceManager.DisconnectDevice(printer);

        // The log is read as UTF-8 once the second receipt's product has arrived, so both
        // receipts' commands are in it.
        var commands = stub.Until("\"productName\": \"Pan\"", true);
        Assert.Contains("\"cashier\": 4", commands);
        Assert.Matches("4\t.*\"adgCode\": \"5601\".*\"productName\": \"Agua\"", commands);
        Assert.Contains("\"paidAmount\": 3", commands);
        Assert.Matches("4\t.*\"productName\": \"Pan\"", commands);
    }

    [Fact]
    public void ArmenianRegister_AnAnswerCutShortIsAnErrorNotAHang()
    {
        // Port 0 lets the system pick a free port, which the device is then given from
        // LocalEndpoint.
        var register = new TcpListener(IPAddress.Loopback, 0);
        register.Start();
        _ = Task.Run(() =>
        {
            // Reads 12 bytes of the driver's request, sends only 5 zero bytes back, and then
            // closes the connection.
            using var client = register.AcceptTcpClient();
            client.GetStream().ReadExactly(new byte[12]);
            client.GetStream().Write(new byte[5]);
        });
        var printer = Stub.Connect<TerminalMF2351>(Stub.Device<TerminalMF2351>(d => { d.NetworkAddress = "127.0.0.1"; d.NetworkPort = ((IPEndPoint)register.LocalEndpoint).Port; }));
        // CloseFiscal runs on another task, so a driver that waits forever on the short reply
        // fails the 15 second Wait instead of blocking the test run.
        var closing = Task.Run(() => Assert.Throws<HardwareErrorException>(() => printer.CloseFiscal()));
        Assert.True(closing.Wait(15000));
        register.Stop();
    }

    [Fact]
    public void ArmenianRegister_WrongAdminPasswordIsTheRegistersError()
    {
        // Same device setup as the first register test, whose script takes 1234, but this script
        // expects 9999. The register's own error name must come through in the exception message.
        // No --log is given, so nothing is recorded.
        using var stub = new Stub("mf2351.py", "--tcp 0 --admin-password 9999");
        var printer = Stub.Connect<TerminalMF2351>(Network<TerminalMF2351>(stub));
        printer.OpenFiscal();
        printer.AddItem("1001", "Agua", 1, "pcs", 1, 20, 0, FiscalPrinterTaxGroup.A);
        var error = Assert.Throws<HardwareErrorException>(() => printer.CloseFiscal());
        Assert.Contains("PasswordEncryptError", error.Message);
    }
}
