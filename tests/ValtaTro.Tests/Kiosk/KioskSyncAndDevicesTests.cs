/*
 * Drives the kiosk's sync and device entry points end to end on top of KioskFixture's fresh
 * terminal. KioskSyncTests starts a Central per test instance. One test joins the till to the
 * central, sells, pushes the pending sale and fetches its document. The other adopts the central
 * from a till set up alone, carrying its counted stock. KioskDevicesTests points the file-based
 * ESC/POS and TSPL drivers at files in the fixture folder, prints through KioskDevices and reads
 * those files back.
 */
using ValtaTro.Kiosk;
using ValtaTro.Kiosk.Devices;
using ValtaTro.Sync;
using ValtaTro.Tests.Sync;
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;

namespace ValtaTro.Tests.Kiosk;

/// <summary>The kiosk's sync entry points against a Central process.</summary>
public class KioskSyncTests : KioskFixture
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own central.
    /// </summary>
    readonly Central central = new();

    public override void Dispose()
    {
        base.Dispose();
        central.Dispose();
    }

    [Fact]
    public async Task Set_the_central_sell_push_and_fetch_the_sale_document()
    {
        // Connects using the central's URL and credentials and sets the shop code "T01"; the
        // result carries an outcome and counts of what was fetched.
        var result = await KioskSync.RunAsync(central.Url, "admin", "secreto", "T01", log.Add);
        Assert.True(result.Outcome.Ok, result.Outcome.Error);
        Assert.True(KioskSync.HasCentral());
        Assert.True(result.Counts.Items >= 1);

        // The context is loaded again because the one from the fixture still holds the location
        // from before the sync, which does not have code "T01".
        context = KioskContext.Load(admin);
        Assert.Equal("T01", context.Location.Code);
        // Charging needs an open shift, so one is opened here with an empty cash count.
        Shifts.Open(context.Location.Id, admin.Id, new());
        var cart = new SaleCart(context);
        // This test never creates "A1", so the item exists here only because the sync fetched it.
        cart.Add(Item.GetByCode("A1"));
        var saleId = cart.Charge(context.PaymentTypes[0]);
        // The charged sale waits as one pending sale until PushAsync sends it, after which the
        // count drops to zero.
        Assert.Equal(1, KioskSync.PendingSales());

        Assert.True((await KioskSync.PushAsync(log.Add))!.Ok);
        Assert.Equal(0, KioskSync.PendingSales());
        Assert.True((await KioskSync.RunLightAsync(log.Add, checkTickets: true))!.Ok);
        // The document is fetched by shop code and local sale id and comes back as bytes, which
        // are decoded as UTF-8 to look for the item's name.
        var document = await KioskSync.SaleDocumentAsync("T01", saleId, log.Add);
        Assert.Contains("Agua", System.Text.Encoding.UTF8.GetString(document!));
        Assert.NotNull(KioskSync.AdoptRefusal());
    }

    [Fact]
    public async Task A_till_set_up_alone_adopts_the_central_with_its_stock()
    {
        var bread = NewItem("PAN", 1, 0.4);
        // Counting 12 where 0 were expected leaves 12 units in local stock for the adoption to
        // carry over.
        Inventory.SaveStockTaking(context, new[] { new Inventory.Count(bread, 0, 12) }, "start");

        // The probe lists the central's shop codes and shows that the local shop code is not among
        // them.
        var probe = await KioskSync.ProbeAsync(central.Url, "admin", "secreto", log.Add);
        Assert.Equal(new[] { "T01" }, probe.CentralCodes);
        Assert.False(probe.LocalCodeKnown);
        // The local shop takes the central's code "T01" before adopting.
        KioskSync.RecodeShop("T01");
        var result = await KioskSync.AdoptAsync(central.Url, "admin", "secreto", SyncClient.AdoptMode.InitialStock, KioskContext.Load(admin), log.Add);

        Assert.True(result.Outcome.Ok, result.Outcome.Error);
        // Reads the central's own database: the 12 counted units of PAN now sit in its store
        // table.
        Assert.Equal(12, central.Scalar<double>("SELECT SUM(Qtty) FROM store WHERE GoodID = (SELECT ID FROM goods WHERE Code = 'PAN')"));
    }
}

/// <summary>Printing through KioskDevices with the file driver.</summary>
public class KioskDevicesTests : KioskFixture
{
    [Fact]
    public void Receipts_and_text_go_to_the_file_printer()
    {
        // Writing inside the fixture folder means Dispose removes the output file.
        var file = Path.Combine(folder, "printer.out");
        // Single throws unless exactly one driver type name contains the file driver's class name.
        var driver = KioskDevices.PrinterDrivers().Single(d => d.Info.DriverTypeName.Contains(nameof(GenericESCPOS_Archivo)));
        var printer = KioskDevices.NewPrinter(driver);
        // The printer's device path is set to a plain file, so everything printed lands there and
        // can be read back.
        printer.DevUsbLpName = file;
        KioskDevices.SavePrinter(printer);

        var item = NewItem("T1", 2.5);
        OpenShift();
        var cart = new SaleCart(context);
        cart.Add(item);
        var saleId = cart.Charge(context.PaymentTypes[0]);
        // Prints the charged sale with a change of 0.5, then a free text with a title.
        KioskDevices.PrintSale(saleId, change: 0.5);
        KioskDevices.PrintText(new[] { "Prueba de impresora" }, "PRUEBA");

        var printed = File.ReadAllText(file, System.Text.Encoding.Latin1);
        Assert.Contains("Item T1", printed);
        Assert.Contains("Prueba de impresora", printed);
        // A null port list falls back to a one-element array.
        Assert.NotEmpty(KioskDevices.SerialPorts() ?? Array.Empty<string>().Append("none").ToArray());
    }

    [Fact]
    public void A_table_round_prints_its_kitchen_slip()
    {
        var file = Path.Combine(folder, "kitchen.out");
        var driver = KioskDevices.PrinterDrivers().Single(d => d.Info.DriverTypeName.Contains(nameof(GenericESCPOS_Archivo)));
        var kitchen = KioskDevices.NewKitchenPrinter(driver);
        kitchen.DevUsbLpName = file;
        KioskDevices.SaveKitchenPrinter(kitchen);
        var table = new Location { Name = "Mesa 9" };
        // The table is a Location that must be committed before a TableTicket is opened on it.
        table.CommitChanges();

        var ticket = new TableTicket(context, table);
        var line = ticket.Add(NewItem("K1", 3));
        ticket.SetKitchenNote(line, new[] { "sin sal" }, "rápido");

        // Send returns an empty string when the round goes out without a message.
        Assert.Equal(string.Empty, ticket.Send());
        var slip = File.ReadAllText(file, System.Text.Encoding.Latin1);
        Assert.Contains("Item K1", slip);
        Assert.Contains("sin sal", slip);
    }

    [Fact]
    public void A_label_prints_on_a_label_printer_file()
    {
        var file = Path.Combine(folder, "labels.out");
        // The output file exists, empty, before the label printer is set up.
        File.WriteAllBytes(file, Array.Empty<byte>());
        var driver = KioskDevices.LabelPrinterDrivers().First(d => d.Info.DriverTypeName.Contains("GenericTSPL_Lp"));
        var labels = KioskDevices.NewLabelPrinter(driver, "XP-323B");
        labels.DevUsbLpName = file;
        KioskDevices.SaveLabelPrinter(labels);

        // PrintLabel hands back warnings instead of throwing; none are expected for the sample
        // label.
        var warnings = KioskDevices.PrintLabel(ValtaTro.Kiosk.Labels.KioskLabels.Sample(), 2, 1).ToList();

        Assert.Empty(warnings);
        Assert.Contains("BARCODE", File.ReadAllText(file));
    }
}
