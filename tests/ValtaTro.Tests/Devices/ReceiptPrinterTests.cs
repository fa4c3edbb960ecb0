/*
 * Drives ESC/POS receipt printers over TCP, serial and a print queue, and the print-server driver,
 * and checks what each one writes. The serial and TCP tests save the device to the test database
 * and let a fresh DeviceManagerBase print a sale or kitchen order through it. Other tests connect
 * the driver directly and make the receipt calls themselves. The last test checks ReceiptContent's
 * template script, which turns tags and payments into lines of fixed width.
 */
using Warehouse.Business;
using Warehouse.Business.Devices;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;
using Warehouse.Data;
using Warehouse.Hardware.Peldevio;
using Warehouse.Hardware.Peldevio.Printers;

namespace ValtaTro.Tests.Devices;

/// <summary>The ESC/POS receipt printers and the print-server driver of 005.</summary>
public class ReceiptPrinterTests
{
    [Fact]
    public void EscPosOverTcp_PrintsASavedSaleThroughTheManager()
    {
        using var db = new TestDatabase();
        using var stub = new Stub("recorder.py", "--tcp 0 --out {file}");
        Stub.Device<RongtaRP58E>(d => { d.NetworkAddress = "127.0.0.1"; d.NetworkPort = stub.Port; d.PrintCashReceipts = true; }).CommitChanges();
        Device.Flush();
        var manager = new DeviceManagerBase();
        manager.PrintSavedSaleReceipt(new FinalizeOperationOptions { Sale = DeviceManagerTests.NewSale(2, 20), SilentMode = true });
        manager.DeinitCashReceiptPrinter();

        // Waits until the record holds ESC i, the cut at the end of the receipt. The receipt must
        // start with ESC @, the printer reset.
        var printed = stub.Until("\u001Bi");
        Assert.StartsWith("\u001B@", printed);
        Assert.Contains("Item A", printed);
        Assert.Contains("2 x 10.00 = 20.00", printed);
        Assert.Contains("Cash", printed);
        // A regex, so any run of spaces may pad between "TOTAL:" and the amount.
        Assert.Matches("TOTAL: +20.00", printed);
    }

    [Fact]
    public void EscPosOverSerial_KitchenOrderCutAndDrawer()
    {
        using var db = new TestDatabase();
        using var stub = new Stub("recorder.py", "--pty --out {file}");
        var device = Stub.Device<DatecsBaseEscposSerial>(d => { d.SerialPortName = stub.Address; d.SerialPortBaudRate = 115200; d.PrintKitchenOrders = true; });
        device.CommitChanges();
        Device.Flush();
        var sale = DeviceManagerTests.NewSale(2, 20);
        sale.Details[0].Note = "sin cebolla";
        var manager = new DeviceManagerBase();
        // The sale's item note must be printed under its line as "-> sin cebolla".
        manager.FinalizeOperation(new FinalizeOperationOptions { Action = FinalizeAction.KitcheCopies, KitchenSale = sale });
        manager.DisconnectKitchenPrinters();
        // The same saved device is connected again directly to send a cut and a drawer pulse after
        // the kitchen order.
        var printer = Stub.Connect<DatecsBaseEscposSerial>(device);
        printer.PaperCut();
        printer.OpenCashDrawer();
        BusinessDomain.DeviceManager.DisconnectDevice(printer);

        var printed = stub.Until("\u001Bp\u0000\u0019\u00FA");
        Assert.Contains("KITCHEN ORDER", printed);
        Assert.Contains("2  Item A\n-> sin cebolla", printed);
        // The two newlines are BlankLinesBeforeCut = 2 from Stub.Device, followed by the GS V 1
        // cut. The drawer bytes are DrawerCommand "27,112,0,25,250" read as ESC, "p", 0, 25, 250.
        Assert.Contains("\n\n\u001DV\u0001\u001Bp\u0000\u0019\u00FA", printed);
    }

    [Fact]
    public void EscPosThroughThePrintQueue_SendsEachReceiptAsOneJob()
    {
        // A unique queue folder per run, so the single-file check only sees this test's jobs.
        var queue = Path.Combine(Path.GetTempPath(), "valtatro-queue-" + Guid.NewGuid().ToString("N"));
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Stub.Folder + Path.PathSeparator + path);
        Environment.SetEnvironmentVariable("VALTATRO_QUEUE", queue);
        try
        {
            using var db = new TestDatabase();
            var printer = Stub.Connect<RongtaRP58U>(Stub.Device<RongtaRP58U>(d => d.PrinterName = "rongta"));
            printer.OpenNonFiscal(false);
            printer.PrintTitleNonFiscal("PRUEBA");
            printer.PrintTextNonFiscal("Linea uno");
            printer.CloseNonFiscal();
            BusinessDomain.DeviceManager.DisconnectDevice(printer);

            // Exactly one job file must hold both the title and the text, so the whole receipt
            // goes out as one job.
            var job = Assert.Single(Directory.GetFiles(queue));
            Assert.EndsWith("rongta-1.job", job);
            Assert.Matches("PRUEBA(.|\n)*Linea uno", File.ReadAllText(job, System.Text.Encoding.Latin1));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("VALTATRO_QUEUE", null);
            if (Directory.Exists(queue))
                Directory.Delete(queue, true);
        }
    }

    [Fact]
    public void PrintServer_WritesItsJobsToTheInternalLog()
    {
        using var db = new TestDatabase();
        var item = TestDatabase.NewItem("B", 3);
        var printer = Stub.Connect<PrintServerPrinterDriver>(Stub.Device<PrintServerPrinterDriver>());
        printer.OpenNonFiscal(true);
        printer.SetPartner(Partner.GetById(1));
        printer.SetOperator("Ana");
        printer.SetLocation("Mesa 4");
        printer.AddItemNonFiscal(item.Code, item.Name, 2, "u", 3, 0, 0, item.GroupId, FiscalPrinterTaxGroup.A, new[] { "> sin sal" });
        printer.CloseNonFiscal();
        printer.OpenFiscal();
        printer.AddItem(item.Code, item.Name, 2, "u", 3, 0, 0, FiscalPrinterTaxGroup.A);
        printer.Payment(6, BasePaymentType.Card, string.Empty);
        printer.CloseFiscal();
        printer.OpenNonFiscal(true);
        printer.AddItemNonFiscal(item.Code, item.Name, 1, "u", 3, 0, 0, item.GroupId, FiscalPrinterTaxGroup.A, Array.Empty<string>());
        printer.CloseNonFiscal();

        var log = db.Provider.ExecuteList<string>("SELECT Message FROM internallog ORDER BY ID");
        // One row per closed receipt: the kitchen order, the fiscal receipt and the second
        // non-fiscal one.
        Assert.Equal(3, log.Count);
        Assert.Equal("PrintServer-Server01:PN\u0001Default\u0001\r\nUN\u0001Ana\u0001\r\nON\u0001Mesa 4\u0001\r\nCN\u0001False\u0001\r\nIN\u0001\u0001sin sal\u00012\u00013\u0001" + ItemsGroup.GetById(item.GroupId).Code + "\u0001\r\nTN\u00016\u0001\r\n", log[0]);
        Assert.StartsWith("PrintServer-Server01:FR\u0001False\u0001", log[1]);
        Assert.Contains("\u00012\u00013\u0001", log[1]);
        // The second kitchen order has one item at 3, so its TN is 3.
        Assert.EndsWith("TN\u00013\u0001\r\n", log[2]);
    }

    [Fact]
    public void ReceiptContent_NotePaymentsAndLimitsOfATemplate()
    {
        using var db = new TestDatabase();
        var sale = TestDatabase.WithLine<Sale, SaleDetail>(new Sale { Note = "sin prisa" }, TestDatabase.NewItem("A", 10), 1);
        sale.Commit();
        var receipt = new ReceiptContent(true) { NonFiscalTextCharsPerLine = 20, ReceiptCode = sale.Id.ToString() };
        // <Note> is replaced with the sale's note, and <FontB> leaves no text of its own.
        Assert.Equal("Nota: sin prisa x\n", receipt.DoScript("Nota: <Note> <FontB>x"));
        receipt.TPayments.Add(Tuple.Create("Cash", 10.0, "EUR", 1.0));
        receipt.TPayments.Add(Tuple.Create("Card", 5.0, "EUR", 1.0));
        // Each payment line is padded to NonFiscalTextCharsPerLine = 20. "Cash" (4) plus 11 spaces
        // plus "10.00" (5) makes 20 characters.
        Assert.Equal("Cash           10.00\nCard            5.00\n", receipt.DoScript("<PaymentsCaption><Stretch><Payments>"));
        receipt.ReInitialize();
        // ReInitialize empties the payments, and the caption then disappears with them.
        Assert.Empty(receipt.DoScript("<PaymentsCaption><Stretch><Payments>"));
        // <LimitR08> right-aligns the amount in 8 characters: "12.50" gets 3 leading spaces.
        Assert.Equal("Total (EUR)<Stretch>   12.50", ReceiptContent.ReplaceLimits("Total (EUR)<Stretch>12.50<LimitR08>"));
    }
}
