/*
 * Drives the kiosk app through a headless Avalonia window the way a cashier would, covering the
 * counter, the payment sheet, tables, splitting a table and the customer picker. Till seeds the
 * database with two items, optionally opens a shift, and saves a file-backed printer; SignIn then
 * launches the app in kiosk mode and waits for the counter. Each test taps tiles, types scanner
 * input or sets tender text, then checks view-model state, the stored sales, payments and stock,
 * or the bytes written to the printer file. The context field is filled by Till, so Till runs
 * first in every test that reads it.
 */
using Xunit;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using ValtaTro.Kiosk;
using ValtaTro.Kiosk.Devices;
using ValtaTro.Mobile.ViewModels;
using ValtaTro.Mobile.Views;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;
using Warehouse.Data;
using Location = Warehouse.Business.Entities.Location;

namespace ValtaTro.App.Tests;

/// <summary>The selling jobs: the counter, the payment sheet, tables, split and the customer picker.</summary>
public class SellTests : AppTest
{
    /// <summary>
    /// Stays null until Till loads it. RecentSales and TableTicket read it, so those checks only
    /// work after Till has run.
    /// </summary>
    KioskContext context = null!;

    /// <summary>A till with two items, an open shift (unless not) and a file printer as receipt (or kitchen) printer (unless not).</summary>
    (Item Pan, Item Cafe, string File) Till(bool shift = true, bool kitchen = false, bool withPrinter = true)
    {
        // Prepare returns the admin user, and KioskContext.Load builds the till's context for that
        // user.
        var admin = Prepare();
        context = KioskContext.Load(admin);
        var group = KioskItems.EnsureGroup("Bar").Id;
        // Only the bread has a barcode (8400001), which the scanner tests type. The coffee can
        // only be added by tapping its tile; its price of 2 is the single-coffee total that the
        // table test expects.
        var pan = KioskItems.Create(new KioskItems.Fields("Pan", "PAN", "8400001", "u", 1.5, 0.5, VATGroup.DefaultVATGroupId), group, "T");
        var cafe = KioskItems.Create(new KioskItems.Fields("Café", "CAFE", "", "u", 2, 0.5, VATGroup.DefaultVATGroupId), group, "T");
        // This is skipped only when shift is false, which is how the no-shift test gets a till
        // that must refuse to charge.
        if (shift) Shifts.Open(context.Location.Id, admin.Id, new());
        // The current shift id is reset to 0 after opening, so signing in has to find and adopt
        // the open shift by itself.
        Shift.CURRENT_SHIFTID = 0;
        // The path is returned even when no printer is saved, so a test can type it into the
        // set-up screen instead.
        var file = Path.Combine(Folder, "printer.out");
        if (!withPrinter) return (pan, cafe, file);
        // Single throws unless exactly one driver's type name contains that class name.
        var driver = KioskDevices.PrinterDrivers().Single(d => d.Info.DriverTypeName.Contains(nameof(GenericESCPOS_Archivo)));
        // With kitchen set, the file printer becomes a kitchen printer, so the tables' send button
        // writes to it.
        var printer = kitchen ? KioskDevices.NewKitchenPrinter(driver) : KioskDevices.NewPrinter(driver);
        // The output goes to a plain file, which the tests read back as Latin1 to find item names.
        printer.DevUsbLpName = file;
        if (kitchen) KioskDevices.SaveKitchenPrinter(printer); else KioskDevices.SavePrinter(printer);
        return (pan, cafe, file);
    }

    async Task<SaleViewModel> SignIn()
    {
        // Kiosk mode makes the app resume the till and go straight to the login screen.
        Open(s => s.Mode = ValtaTro.Mobile.MobileSettings.KioskMode);
        await Until<LoginViewModel>();
        Click(ButtonSaying("Ana"));
        // Polls for up to 400 × 50 ms = 20 s. Either the counter or the promo card can follow
        // sign-in, and the promo card only appears for a free till.
        for (var i = 0; i < 400 && Main.Current is not (SaleViewModel or LoginPromoViewModel); i++) await Task.Delay(50);
        (Main.Current as LoginPromoViewModel)?.ContinueCommand!.Execute(null);
        var sale = await Until<SaleViewModel>();
        // Finding the view checks that the counter is actually rendered, not just that its view
        // model is current.
        Find<CounterView>();
        return sale;
    }

    /// <summary>From the counter to the central screen's set-up of that device, with that driver chosen.</summary>
    async Task<LabelPrinterViewModel> SetUpFromTheCentral(SaleViewModel sale, string device, Type driver)
    {
        sale.CentralCommand.Execute(null);
        // The device buttons are only clicked after the central screen stops being busy.
        await Until<AmbulanteViewModel>(c => !c.Busy);
        Click(device);
        var setup = await Until<LabelPrinterViewModel>();
        // The driver button is chosen by its DataContext being the PrinterDriver of the requested
        // type. First throws if no button has that driver.
        Press(Window.GetVisualDescendants().OfType<Button>().First(b => b.DataContext is PrinterDriver d && d.Info.DriverType == driver));
        return setup;
    }

    /// <summary>Back from the set-up to the central screen, and on to the counter.</summary>
    async Task<SaleViewModel> BackToTheSale(LabelPrinterViewModel setup)
    {
        setup.BackCommand.Execute(null);
        // The set-up screen returns to the central screen, and its continue button then leads back
        // to the counter.
        await Until<AmbulanteViewModel>(c => !c.Busy);
        Click(ButtonSaying("Continuar"));
        return await Until<SaleViewModel>();
    }

    /// <summary>A real click on the button showing that row.</summary>
    void Tap<T>(Func<T, bool> which)
    {
        Pump();
        // Several buttons can share the same row as DataContext. IsEffectivelyVisible keeps only
        // one the user could see, and First throws if there is none.
        Click(Window.GetVisualDescendants().OfType<Button>().First(b => b.DataContext is T row && which(row) && b.IsEffectivelyVisible));
    }

    /// <summary>
    /// Uses two decimals in the current culture, the form the tender boxes and the change text use.
    /// For example, 1 becomes "1.00" or "1,00" depending on the culture.
    /// </summary>
    static string Money(double v) => v.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture);

    [Fact]
    public void SellTwoItemsWithADiscountAndANotePayingCashAndCard() => Run(async () =>
    {
        var (pan, cafe, file) = Till();
        var sale = await SignIn();
        // The tap adds one bread, and the keys typed next reach the window while that tile keeps
        // the focus.
        Tap<SaleItemTile>(t => t.Item.Id == pan.Id);
        // A code no item has, scanned while the tile has the focus, adds nothing and says so.
        Window.KeyTextInput("999");
        Window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Assert.Equal(1, sale.Cart.Lines.Single().Quantity);
        Assert.Equal(ValtaTro.Mobile.Tr.T("No item has the code {0}.", "999"), sale.Message);
        // A keyboard-wedge scanner types the barcode fast and ends it with Enter: a second bread.
        Find<TextBox>("search").Focus();
        Window.KeyTextInput("8400001");
        Window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        // A successful scan clears the search box so that the next barcode starts from empty.
        Assert.Equal("", sale.SearchText);
        Tap<SaleItemTile>(t => t.Item.Id == cafe.Id);

        // Tapping the cart line opens its line editor, where the discount and the note are set.
        Tap<SaleLineRow>(r => r.Name == "Pan");
        Assert.NotNull(sale.LineEditor);
        Click("discountField");
        // "C" clears the field first, so the digits that follow give a discount of 10 rather than
        // being appended.
        Click(ButtonSaying("C"));
        Click(ButtonSaying("1"));
        Click(ButtonSaying("0"));
        Find<TextBox>("note").Text = "tostado";
        Click("apply");
        // The total is read after the discount and before charging, as the amount the payments
        // must cover.
        var due = sale.Cart.TotalPlusVAT;
        Assert.Equal(2, sale.Cart.Lines[0].Quantity);
        Assert.Equal(10, sale.Cart.Lines[0].Detail.Discount);

        Click("charge");
        Assert.True(sale.IsPaying);
        Assert.True(ValtaTro.Mobile.BackgroundSync.Instance.ChargeOpen);
        // With a due of 4.00, for example, the card takes 2 and the cash 3.00. That tenders 5.00
        // and leaves the 1.00 change the next assert expects.
        sale.Tenders.First(t => t.Type.BaseType == BasePaymentType.Card).AmountText = "2";
        sale.Tenders.First(t => t.Type.BaseType == BasePaymentType.Cash).AmountText = Money(due - 2 + 1);
        Assert.Equal(Money(1), sale.ChangeText);
        sale.PrintReceipt = true;
        Click("confirm");
        // Polls for up to 200 × 20 ms = 4 s until the charge has finished and the payment sheet
        // has closed.
        for (var i = 0; i < 200 && (sale.Busy || sale.IsPaying); i++) await Task.Delay(20);

        Assert.False(sale.HasPaymentError, sale.PaymentError);
        Assert.True(sale.Cart.IsEmpty);
        var sold = Assert.Single(Returns.RecentSales(context));
        Assert.Contains("tostado", Sale.GetById(sold.Id).Details.First(d => d.ItemId == pan.Id).Note);
        // The sale's cash-mode payments are compared with the due amount, to two decimals, not
        // with the 1 extra that was tendered.
        Assert.Equal(due, Payment.GetForOperation(sold, PaymentMode.Cash).Sum(p => p.Quantity), 2);
        // Two breads were sold with no stock entered, so availability drops from zero to -2.
        Assert.Equal(-2, Item.GetAvailability(pan.Id, context.Location.Id));
        Assert.Contains("Pan", File.ReadAllText(file, System.Text.Encoding.Latin1));
    });

    [Fact]
    public void AReceiptPrinterSetUpFromTheCentralPrintsItsTestAndTheNextSale() => Run(async () =>
    {
        // No printer is saved here; the receipt printer is set up through the central screen
        // instead.
        var (pan, _, file) = Till(withPrinter: false);
        var setup = await SetUpFromTheCentral(await SignIn(), "receiptPrinter", typeof(GenericESCPOS_Archivo));
        // Saving before an address is typed is refused, with the status naming the empty file
        // field.
        Press(Find<Button>("save"));
        Assert.Equal(ValtaTro.Mobile.Tr.T("File") + ": " + ValtaTro.Mobile.Tr.T("it is empty."), setup.Status);
        Find<TextBox>("address").Text = file;
        Press(Find<Button>("test"));
        // The test page is written asynchronously, so the status is polled for up to 4 s before
        // the file is read.
        for (var i = 0; i < 200 && setup.Status != ValtaTro.Mobile.Tr.T("The test page was sent."); i++) await Task.Delay(20);
        Assert.Contains("ValtaTro printing test", File.ReadAllText(file, System.Text.Encoding.Latin1));
        Press(Find<Button>("save"));
        var sale = await BackToTheSale(setup);
        Tap<SaleItemTile>(t => t.Item.Id == pan.Id);
        Click("charge");
        // The cash tender is filled with FillTenderCommand rather than a typed amount.
        sale.FillTenderCommand.Execute(sale.Tenders.First(t => t.Type.BaseType == BasePaymentType.Cash));
        Click("confirm");
        for (var i = 0; i < 200 && (sale.Busy || sale.IsPaying); i++) await Task.Delay(20);
        // The sale's receipt goes to the same file as the test page, which shows that the saved
        // set-up is the one the counter uses.
        Assert.Contains("Pan", File.ReadAllText(file, System.Text.Encoding.Latin1));
    });

    [Fact]
    public void ACustomerDisplaySetUpFromTheCentralShowsTheTotalsAndThePayment() => Run(async () =>
    {
        var (pan, cafe, _) = Till(withPrinter: false);
        // The recorder stub provides a pseudo-terminal as the display's address. The using block
        // disposes it when the test ends.
        using var display = new ValtaTro.Tests.Devices.Stub("recorder.py", "--pty --out {file}");
        var setup = await SetUpFromTheCentral(await SignIn(), "customerDisplay", typeof(Warehouse.Hardware.Peldevio.Displays.VdfSerialPortGeneric));
        Find<TextBox>("address").Text = display.Address;
        Press(Find<Button>("save"));
        Assert.Equal(ValtaTro.Mobile.Tr.T("Saved: {0}.", KioskDevices.Display()!.Name), setup.Status);
        var sale = await BackToTheSale(setup);
        // The cart total is recorded after each tap, so the display should have shown each of the
        // three running totals.
        var totals = new List<double>();
        foreach (var item in new[] { pan, pan, cafe })
        {
            Tap<SaleItemTile>(t => t.Item.Id == item.Id);
            totals.Add(sale.Cart.TotalPlusVAT);
        }
        Click("charge");
        sale.Tenders.First(t => t.Type.BaseType == BasePaymentType.Cash).AmountText = Money(10);
        Click("confirm");
        for (var i = 0; i < 200 && (sale.Busy || sale.IsPaying); i++) await Task.Delay(20);

        var paid = Warehouse.Business.Translator.GetString("Tendered") + " " + Warehouse.Business.Entities.Currency.ToString(10);
        // Until waits for the tendered line and returns everything the display has received so
        // far, and the checks below search that text.
        var shown = display.Until(paid);
        foreach (var total in totals) Assert.Contains(Warehouse.Business.Entities.Currency.ToString(total), shown);
        // The last running total is the full sale total, shown on the TOTAL line.
        Assert.Contains(Warehouse.Business.Translator.GetString("TOTAL") + " " + Warehouse.Business.Entities.Currency.ToString(totals[^1]), shown);
        Assert.Contains(paid, shown);
        // Forgotten, so that the next tests do not write to the recorder that is gone.
        KioskDevices.RemoveDisplay();
        CustomerLed.Instance.Reconfigure();
    });

    [Fact]
    public void TheMoreMenuOpensTheBackOfficeScreens() => Run(async () =>
    {
        Till();
        var sale = await SignIn();

        // These checks only need each screen's label to be present in the More menu, not its
        // position.
        var labels = sale.MoreEntries.Select(e => e.Label).ToList();
        foreach (var screen in new[] { "Returns", "Cash shift", "Purchases", "Inventory", "Reports", "Licence", "More from SyneVik", "Label printer" })
            Assert.Contains(screen, labels);
        sale.MoreEntries.First(e => e.Label == "Cash shift").Command.Execute(null);
        await Until<ShiftViewModel>();
    });

    [Fact]
    public void AnItemMadeInTheFormIsScannedAtOnce() => Run(async () =>
    {
        Till();
        await SignIn();
        Click("more");
        Click(ButtonSaying(ValtaTro.Mobile.Tr.T("Items")));
        var items = await Until<ItemsViewModel>();
        Click("newItem");
        Find<TextBox>("itemName").Text = "Té";
        // The code PAN already belongs to the bread made by Till, so this first save fails with
        // the duplicate-code error.
        Find<TextBox>("itemCode").Text = "PAN";
        Find<TextBox>("itemBarCode").Text = "8400009";
        // The price is typed with a comma, and the scanned line later has to cost 1.25.
        Find<TextBox>("itemPrice").Text = "1,25";
        Find<TextBox>("itemGroup").Text = "Infusiones";
        Press(Find<Button>("saveItem"));
        Assert.Equal(ValtaTro.Mobile.Tr.T("Another item already has the code «{0}».", "PAN"), items.Error);
        // Clearing the code lets the save go through, and the form then closes.
        Find<TextBox>("itemCode").Text = "";
        Press(Find<Button>("saveItem"));
        Assert.False(items.IsForm, items.Error);
        Click("back");
        // The counter is awaited until its catalog includes the new item, so the scan that follows
        // can find the barcode.
        var sale = await Until<SaleViewModel>(s => s.Catalog.Items.Any(i => i.Name == "Té"));
        Find<TextBox>("search").Focus();
        Window.KeyTextInput("8400009");
        Window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Assert.Equal(1.25, Assert.Single(sale.Cart.Lines).PriceOut, 2);
        // The group typed in the form now exists as a group on the counter.
        Assert.Contains(sale.Groups, g => g.Name == "Infusiones");
    });

    [Fact]
    public void TheCounterTakesAScanAsSoonAsItIsShown() => Run(async () =>
    {
        Till();
        var sale = await SignIn();
        // Scan checks the summed quantity, not the number of lines, because repeated scans of the
        // bread add to one line.
        void Scan(int lines)
        {
            Window.KeyTextInput("8400001");
            Window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
            Assert.Equal(lines, sale.Cart.Lines.Sum(l => l.Quantity));
        }
        Scan(1);
        // The scan after closing the customer picker, and the one after coming back from Items,
        // are typed with no focus set, so the counter must take keys as soon as it shows again.
        Click("partner");
        Click("closePartner");
        Scan(2);
        Click("more");
        Click(ButtonSaying(ValtaTro.Mobile.Tr.T("Items")));
        await Until<ItemsViewModel>();
        Click("back");
        sale = await Until<SaleViewModel>();
        Scan(3);
    });

    [Fact]
    public void ChargingWithNoOpenShiftIsRefused() => Run(async () =>
    {
        // Without an open shift, charging must fail, and the cart and the sales must stay as they
        // were.
        var (pan, _, _) = Till(shift: false);
        var sale = await SignIn();
        Tap<SaleItemTile>(t => t.Item.Id == pan.Id);
        Click("charge");
        sale.Tenders.First(t => t.Type.BaseType == BasePaymentType.Cash).AmountText = "5";
        Click("confirm");
        // Only Busy is polled, because the payment sheet stays open when charging fails.
        for (var i = 0; i < 200 && sale.Busy; i++) await Task.Delay(20);
        Assert.Equal(Warehouse.Business.Translator.GetString("There is no shift open on this till: open it before charging."), sale.PaymentError);
        Assert.False(sale.Cart.IsEmpty);
        Assert.Empty(Returns.RecentSales(context));
    });

    [Fact]
    public void AUserWhoMayNotRemoveALineCannotSetItsQuantityToZero() => Run(async () =>
    {
        var (pan, _, _) = Till(withPrinter: false);
        var sale = await SignIn();
        // After this call, the asserts expect the remove button to be hidden and a quantity of
        // zero to be refused.
        KioskPermissions.Set(KioskPermissions.DeleteRow);
        Tap<SaleItemTile>(t => t.Item.Id == pan.Id);
        Tap<SaleLineRow>(r => r.Name == "Pan");
        Assert.False(Find<Button>("remove").IsVisible);
        Click(ButtonSaying("C"));
        // "C" then "0" sets the quantity to zero, which here would remove the line, so applying it
        // is refused and the quantity stays 1.
        Click(ButtonSaying("0"));
        Click("apply");
        Assert.Equal(1, Assert.Single(sale.Cart.Lines).Quantity);
        Assert.Equal(ValtaTro.Mobile.Tr.T("Your user cannot do that."), sale.LineEditor?.Error);
    });

    [Fact]
    public void TwoTilesAskingForAPictureInDecodingBothShowIt() => Run(async () =>
    {
        var (pan, _, _) = Till(withPrinter: false);
        // A 1x1 PNG as the bread's thumbnail.
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
        new ItemImage { ItemId = pan.Id, IsThumbnail = true, Data = png, Format = "image/png" }.CommitChanges();
        // The images are preloaded before the tiles exist, and both tiles for the same item must
        // then show the picture.
        ValtaTro.Mobile.ItemImages.Preload();
        var tiles = new[] { new SaleItemTile(pan, "Pan", "", ""), new SaleItemTile(pan, "Pan", "", "") };
        // The picture is decoded asynchronously, so the check polls for up to 4 s until both tiles
        // report HasImage.
        for (var i = 0; i < 200 && !tiles.All(t => t.HasImage); i++) await Task.Delay(20);
        Assert.All(tiles, t => Assert.True(t.HasImage));
    });

    [Fact]
    public void AnEmptyCartCannotBeCharged() => Run(async () =>
    {
        Till();
        var sale = await SignIn();
        Click("charge");
        // With an empty cart, the charge button leaves the payment sheet closed and shows a
        // message instead.
        Assert.False(sale.IsPaying);
        Assert.Equal(Warehouse.Business.Translator.GetString("There is nothing to charge."), sale.Message);
        // Calling ChargeAsync directly is refused as well and returns false.
        Assert.False(await sale.ChargeAsync());
    });

    (Location One, Location Two) Salon()
    {
        var salon = new LocationsGroup { Name = "Terraza" };
        // The group is committed first because both tables take its Id as their GroupId.
        salon.CommitChanges();
        var one = new Location { Name = "Mesa 1", GroupId = salon.Id };
        one.CommitChanges();
        var two = new Location { Name = "Mesa 2", GroupId = salon.Id };
        two.CommitChanges();
        return (one, two);
    }

    async Task<SaleViewModel> OpenTable(SaleViewModel sale, string name)
    {
        Click("more");
        Click(ButtonSaying(ValtaTro.Mobile.Tr.T("Tables")));
        // The tables screen is awaited until its list is loaded, so the tap can find the tile.
        await Until<TablesViewModel>(t => t.Tables.Count > 0);
        Find<TablesView>();
        Tap<TableTile>(t => t.Name == name);
        // The counter comes back in table mode for the chosen table.
        return await Until<SaleViewModel>(s => s.IsTable);
    }

    [Fact]
    public void OpenATableSendARoundAndChargeIt() => Run(async () =>
    {
        var (pan, cafe, file) = Till(kitchen: true);
        var (one, _) = Salon();
        var table = await OpenTable(await SignIn(), "Mesa 1");
        Tap<SaleItemTile>(t => t.Item.Id == cafe.Id);
        // Send prints the round to the kitchen file printer and marks the line as sent.
        Click("send");
        Assert.Contains("Café", File.ReadAllText(file, System.Text.Encoding.Latin1));
        Assert.True(Assert.Single(table.Cart.Lines).Sent);

        Click("charge");
        table.FillTenderCommand.Execute(table.Tenders.First(t => t.Type.BaseType == BasePaymentType.Cash));
        Click("confirm");
        for (var i = 0; i < 200 && table.IsPaying; i++) await Task.Delay(20);
        Assert.False(table.HasPaymentError, table.PaymentError);
        // Charging the table leaves its stored ticket empty.
        Assert.True(new TableTicket(context, one).IsEmpty);
        // One coffee at 2 gives a single recent sale of 2.
        Assert.Equal(2, Assert.Single(Returns.RecentSales(context)).TotalPlusVAT, 2);
    });

    [Fact]
    public void SplitTwoLinesToAnotherTable() => Run(async () =>
    {
        var (pan, cafe, _) = Till(kitchen: true);
        var (one, two) = Salon();
        var table = await OpenTable(await SignIn(), "Mesa 1");
        Tap<SaleItemTile>(t => t.Item.Id == pan.Id);
        Tap<SaleItemTile>(t => t.Item.Id == cafe.Id);
        Click("send");

        Click("split");
        // Both lines that were sent, the bread and the coffee, are offered for the split.
        Assert.Equal(2, table.Split!.Lines.Count);
        Click(ButtonSaying(ValtaTro.Mobile.Tr.T("All")));
        Click("chooseTable");
        // Choosing a table from the split opens the tables screen in moving mode.
        var tables = await Until<TablesViewModel>(t => t.IsMoving && t.Tables.Count > 0);
        Tap<TableTile>(t => t.Name == "Mesa 2");
        // The counter's title switches to the target table once the lines have moved.
        await Until<SaleViewModel>(s => s.Cart.Title == "Mesa 2");
        Assert.Equal(2, new TableTicket(context, two).Lines.Count);
        // All the lines moved, so the first table's ticket is left empty.
        Assert.True(new TableTicket(context, one).IsEmpty);
    });

    [Fact]
    public void PickAndCreateACustomer() => Run(async () =>
    {
        Till();
        var sale = await SignIn();
        Click("partner");
        Assert.True(sale.IsPickingPartner);
        Click("newPartner");
        // A new customer with a name and phone is saved, becomes the cart's customer and is added
        // to the context's list.
        Find<TextBox>("partnerName").Text = "Marta Ruiz";
        Find<TextBox>("partnerPhone").Text = "600111222";
        Click("savePartner");
        Assert.False(sale.IsPickingPartner);
        Assert.Equal("Marta Ruiz", sale.Cart.Partner.Name);
        Assert.Contains(sale.Context.Partners, p => p.Name == "Marta Ruiz" && p.Telephone == "600111222");

        // The cart goes back to the context's customer, so picking the new customer again has a
        // visible effect.
        sale.Cart.SetPartner(sale.Context.Partner);
        Click("partner");
        // Searching by the first digits of the phone must still list the customer.
        Find<TextBox>("partnerSearch").Text = "600111";
        Tap<Partner>(p => p.Name == "Marta Ruiz");
        Assert.Equal("Marta Ruiz", sale.PartnerName);

        Click("partner");
        Click("editPartner");
        // Editing the phone of the cart's customer is stored in the database, not just shown.
        Find<TextBox>("partnerPhone").Text = "600999888";
        Click("savePartner");
        Assert.Equal("600999888", Partner.GetById(sale.Cart.Partner.Id).Telephone);
    });
}
