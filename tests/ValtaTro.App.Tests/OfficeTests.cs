/*
 * Each test signs in through SignedIn, puts a screen's view model in Main.Current, pumps the
 * dispatcher so its view is built, then presses real buttons and waits with WaitFor before
 * checking the database, the printer's output file or the RecordingHost. Printing goes to a file:
 * FilePrinter saves a receipt printer whose device path is a file in the test's folder, and
 * Printed reads it back. The helpers Beside, SearchFollowsTheTheme and ItemButton find controls in
 * the window's visual tree.
 */
using Xunit;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.VisualTree;
using ValtaTro.Kiosk;
using ValtaTro.Kiosk.Devices;
using ValtaTro.Mobile;
using ValtaTro.Mobile.ViewModels;
using ValtaTro.Mobile.Views;
using Warehouse.Business.Entities;
using Warehouse.Business.Shifts;

namespace ValtaTro.App.Tests;

/// <summary>The back-office screens of the "More" menu, each through its view model and view.</summary>
public class OfficeTests : AppTest
{
    /// <summary>The file printer as the till's receipt printer; returns its file.</summary>
    string FilePrinter()
    {
        // The file sits in the test's Folder, which AppTest.Dispose deletes.
        var file = Path.Combine(Folder, "printer.out");
        // Single throws unless exactly one driver's type name contains GenericESCPOS_Archivo.
        var driver = KioskDevices.PrinterDrivers().Single(d => d.Info.DriverTypeName.Contains(nameof(GenericESCPOS_Archivo)));
        var printer = KioskDevices.NewPrinter(driver);
        printer.DevUsbLpName = file;
        KioskDevices.SavePrinter(printer);
        return file;
    }

    /// <summary>
    /// Polls every 25 ms, at most 400 times (about 10 s), then asserts once more; why is only
    /// evaluated for the failure message.
    /// </summary>
    static async Task WaitFor(Func<bool> done, Func<string>? why = null)
    {
        for (var i = 0; i < 400 && !done(); i++) await Task.Delay(25);
        Assert.True(done(), why?.Invoke());
    }

    /// <summary>
    /// A missing file gives an empty string, so checks on it keep waiting or fail instead of
    /// throwing.
    /// </summary>
    static string Printed(string file) => File.Exists(file) ? File.ReadAllText(file, System.Text.Encoding.Latin1) : "";

    /// <summary>The terminal of the first run, signed in, with the screen the test opens.</summary>
    KioskContext SignedIn()
    {
        // Prepare runs before Open, so the window starts on the database of a finished first run.
        var admin = Prepare();
        Open();
        return KioskContext.Load(admin);
    }

    [Fact]
    public void AShiftOpensWithCountedCashTakesAnExpenseClosesAndPrintsItsReport() => Run(async () =>
    {
        var context = SignedIn();
        var file = FilePrinter();
        var shift = new ShiftViewModel(context, () => { }, () => { }, null);
        Main.Current = shift;
        Pump();
        Find<ShiftView>();
        // 100 counted as loose cash in the first opening method; the shift's TotalOpen is then
        // checked to be 100.
        shift.AperturaMetodos[0].Suelto = "100";
        Press(ButtonSaying(Tr.T("Open the shift")));
        await WaitFor(() => shift.Abierto && !shift.Ocupado);
        Assert.Equal(100, Shifts.Current(context.Location.Id)!.TotalOpen);

        var expense = shift.TiposMovimiento.First(t => !t.Income);
        shift.ElegirTipoCommand.Execute(expense);
        shift.Concepto = "hielo";
        // Typed with a decimal comma; the expense shows as 1.50 and the expected cash as 100 -
        // 1.50 = 98.50.
        shift.Monto = "1,50";
        Pump();
        Press(ButtonSaying(Tr.T("Write it down")));
        await WaitFor(() => shift.Movimientos.Count == 1 && !shift.Ocupado);
        Assert.Equal(1.5.ToString("N2"), shift.Gasto);
        Assert.Equal(98.5.ToString("N2"), shift.Esperado);
        Pump();
        Assert.Contains(Window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text?.Contains("hielo") == true);

        // 88.50 counted plus 10 taken out make the 98.50 expected, which is why the closed shift's
        // DiffClose is asserted to be 0.
        shift.CierreMetodos[0].Suelto = "88.50";
        shift.DineroSacado = "10";
        Pump();
        Press(ButtonSaying(Tr.T("Close shift")));
        await WaitFor(() => shift.PuedeAbrir && !shift.Ocupado, () => shift.Mensaje);
        var closed = Shift.GetLastShiftByLocationId(context.Location.Id);
        Assert.False(closed.IsOpen);
        Assert.Equal(0, closed.DiffClose);

        Pump();
        Press(ButtonSaying(ShiftReports.Title(ShiftReports.Closing)));
        // Waits for either text to reach the file, then checks the report's title is in it.
        await WaitFor(() => Printed(file).Contains("hielo") || Printed(file).Contains("88"));
        Assert.Contains(ShiftReports.Title(ShiftReports.Closing), Printed(file));
    });

    static Item NewItem(string name, double price) =>
        KioskItems.Create(new KioskItems.Fields(name, name.ToUpperInvariant(), "", "u", price, 1, VATGroup.DefaultVATGroupId), KioskItems.EnsureGroup("General").Id, "T");

    [Fact]
    public void PartOfASaleIsRefundedAndItsTicketPrinted() => Run(async () =>
    {
        var context = SignedIn();
        var file = FilePrinter();
        Shifts.Open(context.Location.Id, context.User.Id, new());
        var cart = new SaleCart(context);
        var pan = NewItem("Pan", 2);
        cart.Add(pan);
        cart.Add(pan);
        // One sale of two Pan at 2 each.
        var saleId = cart.Charge(context.PaymentTypes[0]);

        var returns = new ReturnsViewModel(context, () => { }, () => { });
        Main.Current = returns;
        await WaitFor(() => returns.HasSales);
        Pump();
        // The sale is looked up by typing its id into the search box of the view.
        Find<SaleView>().FindControl<TextBox>("QueryBox")!.Text = saleId.ToString();
        Press(ButtonSaying(Tr.T("Search")));
        await WaitFor(() => returns.HasSale && returns.Lines.Count > 0);
        // Only one of the two units is refunded, so AlreadyReturned gives 1 for the item.
        returns.Lines[0].Quantity = "1";
        Pump();
        Press(Find<Button>("refund"));
        await WaitFor(() => returns.HasStatus && !returns.Busy && returns.Lines.Count > 0 && returns.Lines[0].HasReturned, () => returns.Status);
        Assert.Equal(1, Returns.AlreadyReturned(Warehouse.Business.Operations.Sale.GetById(saleId))[pan.Id]);
        Assert.Contains(Tr.T("Its ticket was printed."), returns.Status);
        Assert.Contains("Pan", Printed(file));
    });

    [Fact]
    public void EachReportIsShownAndSavedAsCsv() => Run(async () =>
    {
        var context = SignedIn();
        // A fresh host for this test, so Saved holds only the files these reports write.
        var host = new RecordingHost();
        PlatformHost.Current = host;
        Shifts.Open(context.Location.Id, context.User.Id, new());
        var cart = new SaleCart(context);
        cart.Add(NewItem("Pan", 2));
        cart.Charge(context.PaymentTypes[0]);

        var reports = new ReportsViewModel(context, () => { }, () => { }, null);
        Main.Current = reports;
        Pump();
        Find<ReportsView>();
        foreach (var report in reports.Reports)
        {
            Press(ButtonSaying(report.Title));
            await WaitFor(() => !reports.Busy && reports.Report == report);
            Assert.True(reports.HasLines, report.Name + ": " + reports.Status);
            Pump();
            Press(Find<Button>("csv"));
            // The host strips the last 15 characters of the file name, so the key matches
            // report.Name; each saved file must contain a semicolon.
            await WaitFor(() => host.Saved.ContainsKey(report.Name), () => report.Name + " " + reports.Status);
            Assert.Contains(";", host.Saved[report.Name]);
        }
        Assert.Contains("Pan", host.Saved[Reports.SalesByItemName]);
    });

    [Fact]
    public void AWrongLicenceKeyIsRefusedWithTheReason() => Run(async () =>
    {
        SignedIn();
        var status = KioskLicense.Evaluate(Host.DeviceFingerprint, DateTime.Now, false);
        var licence = new LicenseViewModel(Host.DeviceFingerprint, false, status, () => { }, () => { }, () => Task.CompletedTask);
        Main.Current = licence;
        Pump();
        Assert.Equal(KioskLicense.Code(Host.DeviceFingerprint), Find<SelectableTextBlock>("code").Text);
        // A key this test expects to be refused.
        Find<TextBox>("key").Text = "1234-5678-9012";
        Press(Find<Button>("activate"));
        await WaitFor(() => licence.HasMessage && !licence.Busy);
        // The same key is tried directly to get the refusal text the screen must show; the licence
        // must still be free afterwards.
        Assert.False(KioskLicense.TrySave(Host.DeviceFingerprint, "1234-5678-9012", DateTime.Now, out var refused));
        Assert.Equal(refused, licence.Message);
        Assert.True(KioskLicense.Evaluate(Host.DeviceFingerprint, DateTime.Now, false).IsFree);
        Press(Find<Button>("buy"));
        // Single also proves nothing else was opened through the host before.
        Assert.Equal(KioskLicense.BuyUrl, Assert.Single(Host.Opened));
    });

    [Fact]
    public void PromotionCardsAreListedAndACardsLinkOpensThroughTheHost() => Run(async () =>
    {
        SignedIn();
        var links = new PromoLinks(Promotions.AudienceFor(KioskLicense.Kind.Free, false, true), null, () => { }, () => { });
        var about = new AboutSyneVikViewModel(() => { }, () => { }, links);
        Main.Current = about;
        await WaitFor(() => !about.IsLoading && about.Cards.Count > 0, () => about.StatusText);
        Pump();
        // The cards list in the view shows one item per card of the view model.
        Assert.Equal(about.Cards.Count, Find<ItemsControl>("cards").ItemCount);
        var card = about.Cards.First(c => c.Link.StartsWith("https://"));
        Press(ButtonSaying(card.Button));
        Assert.Equal(card.Link, Assert.Single(Host.Opened));
    });

    [Fact]
    public void APurchaseIsPaidNowAndAnotherBoughtOnCredit() => Run(async () =>
    {
        var context = SignedIn();
        new Partner { Name = "Harinera Sur" }.CommitChanges();
        context.ReloadPartners();
        var harina = NewItem("Harina", 3);
        Shifts.Open(context.Location.Id, context.User.Id, new());
        var purchase = new PurchaseViewModel(context, () => { }, () => { }, null, null);
        Main.Current = purchase;
        Pump();
        Find<PurchaseView>();

        async Task Buy(string quantity, Action pay)
        {
            Press(Window.GetVisualDescendants().OfType<Button>().First(b => b.Command == purchase.PickPartnerCommand));
            Press(ButtonSaying("Harinera Sur"));
            Assert.Equal("Harinera Sur", purchase.PartnerName);
            purchase.SearchText = "Harin";
            purchase.SearchCommand.Execute(null);
            await WaitFor(() => purchase.HasResults);
            Pump();
            Press(Window.GetVisualDescendants().OfType<Button>().First(b => b.Classes.Contains("result")));
            Pump();
            Press(Window.GetVisualDescendants().OfType<Button>().First(b => b.Classes.Contains("line")));
            Assert.True(purchase.IsEditingLine);
            purchase.LineEditor.Quantity = quantity;
            Press(Find<Button>("priceField"));
            // The keypad enters C (clear) then 0,45, giving a unit price of 0.45.
            foreach (var key in new[] { "C", "0", ",", "4", "5" }) Press(ButtonSaying(key));
            Press(Find<Button>("apply"));
            purchase.InvoiceNumber = "F-" + quantity;
            pay();
            // A purchase is done when the screen is idle and its lines are cleared; ErrorText
            // explains a timeout.
            await WaitFor(() => !purchase.IsBusy && !purchase.HasLines, () => purchase.ErrorText);
        }

        await Buy("10", () => purchase.PayCommand.Execute(null));
        // Ten units at 0.45 make 4.50, which the status must show.
        Assert.Contains(4.5.ToString("N2"), purchase.StatusText);
        await Buy("4", () => Press(ButtonSaying(Tr.T("On credit"))));
        Assert.Contains("Harinera Sur", purchase.StatusText);
        // The two purchases must appear as two distinct Acct values among operations of OperType
        // 1.
        var bought = Warehouse.Business.BusinessDomain.DataAccessProvider.ExecuteScalar<long>(
            "SELECT COUNT(DISTINCT Acct) FROM operations WHERE OperType = 1");
        Assert.Equal(2, bought);
    });

    /// <summary>The named panel stands in the side column of a wide window.</summary>
    void Beside(string name)
    {
        var side = Find<Control>(name);
        // Side panels are expected in column 1, row 0 of their grid.
        Assert.Equal((1, 0), (Grid.GetColumn(side), Grid.GetRow(side)));
    }

    /// <summary>The header's theme button, then the focused search box shows the new theme's placeholder colour.</summary>
    void SearchFollowsTheTheme(ViewModelBase screen)
    {
        // The header's theme button is found by its binding to this screen's ToggleThemeCommand.
        Press(Window.GetVisualDescendants().OfType<Button>().First(b => b.Command == screen.ToggleThemeCommand));
        var search = Window.GetVisualDescendants().OfType<TextBox>().First(t => t.Classes.Contains("search"));
        search.Focus();
        Pump();
        var placeholder = search.GetVisualDescendants().OfType<TextBlock>().First(t => t.Name == "PART_Placeholder");
        // The resource is looked up for the search box's actual theme variant; both brushes are
        // cast to ISolidColorBrush to compare colours.
        var palette = Avalonia.Application.Current!.FindResource(search.ActualThemeVariant, "AppTextPlaceholder");
        Assert.Equal(((ISolidColorBrush)palette!).Color, ((ISolidColorBrush)placeholder.Foreground!).Color);
    }

    [Fact]
    public void AWideWindowPutsEachSidePanelBesideAndASearchBoxFollowsTheTheme() => Run(async () =>
    {
        var context = SignedIn();
        Shifts.Open(context.Location.Id, context.User.Id, new());
        var purchase = new PurchaseViewModel(context, () => { }, () => { }, null, null);
        Main.Current = purchase;
        Pump();
        Beside("pay");
        var inventory = new InventoryViewModel(context, () => { }, () => { }, null);
        Main.Current = inventory;
        // The inventory screen loads its data first, so the test waits for it before looking for
        // its lines panel.
        await WaitFor(() => !inventory.IsBusy);
        Pump();
        Beside("lines");
        SearchFollowsTheTheme(inventory);
        Main.Current = new ShiftViewModel(context, () => { }, () => { }, null);
        Pump();
        Beside("cierre");
    });

    Button ItemButton(string name) =>
        Window.GetVisualDescendants().OfType<Button>().First(b => b.DataContext is InventoryItemRow r && r.Label == name);

    [Fact]
    public void TwoItemsAreWastedAndAStockTakingIsSaved() => Run(async () =>
    {
        var context = SignedIn();
        var pan = NewItem("Pan", 1);
        var leche = NewItem("Leche", 1);
        // Starting stock: 10 Pan and 5 Leche.
        Inventory.SaveStockTaking(context, new[] { new Inventory.Count(pan, 0, 10), new Inventory.Count(leche, 0, 5) }, "inicio");
        var inventory = new InventoryViewModel(context, () => { }, () => { }, null);
        Main.Current = inventory;
        await WaitFor(() => inventory.GroupsVisible && !inventory.IsBusy);
        Pump();
        Find<InventoryView>();

        inventory.SelectedGroup = inventory.Groups.Single(g => g.Title == "General");
        Pump();
        Press(ItemButton("Pan"));
        Press(ItemButton("Pan"));
        Press(ItemButton("Leche"));
        // Pressing the same item twice adds to one line, so two items give two waste lines.
        Assert.Equal(2, inventory.WasteLines.Count);
        inventory.BackCommand.Execute(null);
        Pump();
        // Going back with lines not saved asks for confirmation; stay keeps the screen and its
        // lines.
        Assert.True(inventory.LeaveConfirmShown);
        Press(Find<Button>("stay"));
        inventory.WasteNote = "roto";
        Press(ButtonSaying(inventory.ActionText));
        await WaitFor(() => !inventory.IsBusy && !inventory.HasLines, () => inventory.Hint);
        // 10 - 2 = 8 Pan and 5 - 1 = 4 Leche remain after the waste.
        Assert.Equal(8, Item.GetAvailability(pan.Id, context.Location.Id));
        Assert.Equal(4, Item.GetAvailability(leche.Id, context.Location.Id));

        Press(ButtonSaying(Tr.T("Stock taking")));
        Assert.True(inventory.IsCount);
        Pump();
        for (var i = 0; i < 3; i++) Press(ItemButton("Leche"));
        // Leche is pressed three times, so 3 are counted against the 4 expected, and the saved
        // count leaves 3 available.
        Assert.Equal(4, inventory.Lines.Single().Expected);
        Press(ButtonSaying(inventory.ActionText));
        await WaitFor(() => !inventory.IsBusy && !inventory.HasLines, () => inventory.Hint);
        Assert.Equal(3, Item.GetAvailability(leche.Id, context.Location.Id));
    });

    [Fact]
    public void ALabelPrinterIsSetUpAndATestLabelPrinted() => Run(async () =>
    {
        SignedIn();
        var file = Path.Combine(Folder, "lp0");
        // An empty file stands as the label printer's device, so the address points at an existing
        // path.
        File.WriteAllBytes(file, Array.Empty<byte>());
        var setup = new LabelPrinterViewModel(() => { });
        Main.Current = setup;
        Pump();
        Find<LabelPrinterView>();
        var driver = setup.Drivers.First(d => d.Info.DriverTypeName.Contains("GenericTSPL_Lp"));
        Press(Window.GetVisualDescendants().OfType<Button>().First(b => b.DataContext == driver));
        Find<TextBox>("model").Text = "XP-323B";
        Find<TextBox>("address").Text = file;
        Press(Find<Button>("save"));
        Assert.Equal(file, KioskDevices.LabelPrinter()!.DevUsbLpName);
        Assert.True(Printing.HasLabelPrinter);
        Press(Find<Button>("test"));
        await WaitFor(() => setup.Status == Tr.T("The test label was sent."), () => setup.Status);
        // The test label's commands are written to that file and must include a BARCODE command.
        Assert.Contains("BARCODE", File.ReadAllText(file));
    });

    [Fact]
    public void ALabelTemplateIsChosenEditedAndSaved() => Run(async () =>
    {
        SignedIn();
        // A single template in the database, so the list is expected to hold exactly one.
        new Warehouse.Business.Labels.LabelTemplate { Name = "Precio", Definition = "{}", Width = 50, Height = 30 }.CommitChanges();
        var templates = new LabelTemplateViewModel(() => { });
        Main.Current = templates;
        await WaitFor(() => templates.Templates.Count == 1 && !templates.Busy);
        Pump();
        Press(Window.GetVisualDescendants().OfType<Button>().First(b => b.DataContext is Warehouse.Business.Labels.LabelTemplate));
        Assert.Equal("{}", Find<TextBox>("definition").Text);
        Find<TextBox>("definition").Text = "{\"Width\":50}";
        Press(Find<Button>("save"));
        await WaitFor(() => !templates.Busy && templates.Status.Length > 0, () => templates.Status);
        // The edited definition is read back by the template's name to prove it was saved.
        Assert.Equal("{\"Width\":50}", Warehouse.Business.Labels.LabelTemplate.GetByName("Precio").Definition);
    });
}
