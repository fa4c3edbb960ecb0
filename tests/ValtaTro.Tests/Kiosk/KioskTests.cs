/*
 * Covers the kiosk's local features on a fresh KioskFixture terminal, one class per area: database
 * life cycle and permissions; counter sales, tables, kitchen notes, returns, purchases and stock;
 * shifts and reports; licence, promotions and the scanner buffer. Each test makes its own items
 * and shift through the fixture helpers, acts through the kiosk's static services, then reads the
 * results back through business entities or raw SQL. Charging is refused without an open shift, so
 * sale tests call OpenShift before charging.
 */
using ValtaTro.Kiosk;
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;
using Warehouse.Business.Restaurant;
using Warehouse.Business.Shifts;
using Warehouse.Data;

namespace ValtaTro.Tests.Kiosk;

public class KioskDatabaseTests : KioskFixture
{
    [Fact]
    public void A_new_database_marks_its_seeds_and_is_ready_after_the_first_run()
    {
        // The seed marks record one seeded partner and three payment types, which matches the
        // three payment types the context loads below.
        Assert.Equal(1, KioskMarks.GetLong(KioskMarks.SeedPartners, 0));
        Assert.Equal(3, KioskMarks.GetLong(KioskMarks.SeedPaymentTypes, 0));
        Assert.True(FirstRun.Done());
        Assert.True(KioskDatabase.IsReady());
        // The log collected by the fixture's KioskDatabase.Open holds a message containing
        // "creando".
        Assert.Contains(log, l => l.Contains("creando"));
        // The company name comes from FirstRun.Complete in the fixture.
        Assert.Equal("Bar Pepe", CompanyRecord.GetDefault().Name);
    }

    [Fact]
    public void Snapshot_reset_and_restore()
    {
        NewItem("A1", 2);
        var copy = Path.Combine(folder, "copia.db3");
        // The copy is written before Reset empties the database and undoes the first run.
        KioskDatabase.VacuumInto(copy);

        KioskDatabase.Reset(log.Add);
        Assert.Null(Item.GetByCode("A1"));
        Assert.False(FirstRun.Done());

        // Replace brings back the copied data and consumes the copy file.
        KioskDatabase.Replace(copy, log.Add);
        Assert.NotNull(Item.GetByCode("A1"));
        Assert.False(File.Exists(copy));
    }

    [Fact]
    public void The_language_is_kept_beside_the_database()
    {
        KioskDatabase.Language = "es";

        // The language is stored as plain text in idioma.txt inside the data folder and read back
        // from there.
        Assert.Equal("es", File.ReadAllText(Path.Combine(folder, "idioma.txt")));
        Assert.Equal("es", KioskDatabase.Language);
    }

    [Fact]
    public void Sign_in_context_and_permissions()
    {
        // The context starts with the walk-in customer and the three seeded payment types, and the
        // admin can sell.
        Assert.Equal("Walk-in customer", context.Partner.Name);
        Assert.Equal(3, context.PaymentTypes.Count);
        Assert.True(KioskPermissions.Can(KioskPermissions.Sell));

        // Even a restriction row in Allow state leaves Sell denied once the context is loaded
        // again.
        new UserRestriction(admin.Id, KioskPermissions.Sell, UserRestrictionState.Allow).CommitChanges();
        // Permissions are read when the context loads, so the new row only takes effect after this
        // reload.
        KioskContext.Load(admin);

        Assert.True(KioskPermissions.Cannot(KioskPermissions.Sell));

        // Denials that cannot be read stop the sign-in instead of granting everything.
        var data = BusinessDomain.DataAccessProvider;
        data.ExecuteNonQuery("ALTER TABLE userssecurity RENAME TO userssecurity_off");
        Assert.ThrowsAny<Exception>(() => KioskContext.Load(admin));
        data.ExecuteNonQuery("ALTER TABLE userssecurity_off RENAME TO userssecurity");
    }

    [Fact]
    public void Items_and_customers_are_created_and_edited()
    {
        var item = NewItem("B1", 3);
        // The update renames the item, gives it a barcode and raises its price from 3 to 3.5.
        KioskItems.Update(item, new KioskItems.Fields("Agua grande", "B1", "8410000000001", "u", 3.5, 1, VATGroup.DefaultVATGroupId), item.GroupId);
        var customer = KioskPartners.Create(new KioskPartners.Fields("Luis", "600", "l@x.es", "", "", ""), 1, "T");
        KioskPartners.Update(customer, new KioskPartners.Fields("Luis Pérez", "600", "l@x.es", "", "", ""));

        Assert.Equal(3.5, Item.GetByCode("B1").RetailPrice);
        Assert.Equal("Agua grande", Item.GetByBarCode("8410000000001").Name);
        // The edited item's code is queued among the pending item codes.
        Assert.Contains("B1", KioskMarks.PendingItemCodes());
        Assert.Equal("Luis Pérez", Partner.GetById(customer.Id).Name);
        // Validate rejects fields with an empty name.
        Assert.Throws<InvalidOperationException>(() => KioskItems.Validate(new KioskItems.Fields("", "B2", "", "u", 1, 1, 1)));
    }
}

public class KioskSaleTests : KioskFixture
{
    [Fact]
    public void Counter_sale_needs_a_shift_and_splits_payments_in_two_currencies()
    {
        // Price 4; the line ends up with two units and a 25% discount.
        var item = NewItem("A1", 4);
        // A second currency at exchange rate 0.5 for the split payment below.
        var dollar = new Currency { Name = "USD", ExchangeRate = 0.5 };
        dollar.CommitChanges();
        var cart = new SaleCart(context);
        var line = cart.Add(item);
        cart.Add(item);
        cart.SetDiscount(line, 25);
        cart.SetNote(line, "sin hielo");

        var wholesale = KioskPartners.Create(new KioskPartners.Fields("Mayorista", "", "", "", "", ""), 1, "T");
        wholesale.PriceGroup = PriceGroup.WholesalePrice;
        wholesale.CommitChanges();
        item.WholesalePrice = 3;
        item.CommitChanges();
        cart.SetPartner(wholesale);
        // With the wholesale price 3, two units cost 6, and 25% off gives 4.5.
        Assert.Equal(4.5, cart.TotalPlusVAT);
        cart.SetPartner(context.Partner);

        // The second Add of the same item raised the first line to quantity 2 instead of adding a
        // line.
        Assert.Equal(2, line.Quantity);
        // At retail price 4, two units cost 8, and 25% off gives 6.
        Assert.Equal(6, cart.TotalPlusVAT);
        // No shift is open yet, so charging throws.
        Assert.Throws<InvalidOperationException>(() => cart.Charge(context.PaymentTypes[0]));

        OpenShift();
        var tenders = new List<CartPayment>
        {
            new() { Type = context.PaymentTypes.First(t => t.BaseType == BasePaymentType.Card), Amount = 2 },
            new() { Type = context.PaymentTypes.First(t => t.BaseType == BasePaymentType.Cash), Currency = dollar, Amount = 10 }
        };
        // Card 2 plus 10 USD at rate 0.5 (5) is 7 against a total of 6, so the change is 1 and
        // there is no error.
        CartPayments.Settle(tenders, 6, out var change, out var error);
        var saleId = cart.Charge(tenders);

        Assert.Null(error);
        Assert.Equal(1, change);
        Assert.True(cart.IsEmpty);
        var sale = Sale.GetById(saleId);
        Assert.Equal("sin hielo", sale.Details[0].Note);
        var paid = Payment.GetForOperation(sale, PaymentMode.Cash).ToList();
        // The recorded payments add up to the total of 6, not the 7 tendered; the dollar payment
        // keeps its currency and rate.
        Assert.Equal(6, paid.Sum(p => p.Quantity));
        Assert.Contains(paid, p => p.CurrencyId == dollar.Id && p.CurrencyRate == 0.5);
        // No stock was ever counted, so selling 2 leaves availability at -2.
        Assert.Equal(-2, Item.GetAvailability(item.Id, context.Location.Id));
    }

    [Fact]
    public void Settling_refuses_short_payment_and_change_from_a_card()
    {
        var card = new CartPayment { Type = context.PaymentTypes.First(t => t.BaseType == BasePaymentType.Card), Amount = 12 };

        // A card paying 12 for 10 would need change from the card, and 5 for 10 falls short; both
        // give an error message.
        CartPayments.Settle(new[] { card }, 10, out _, out var over);
        CartPayments.Settle(new[] { new CartPayment { Type = card.Type, Amount = 5 } }, 10, out _, out var shortOf);

        Assert.NotNull(over);
        Assert.NotNull(shortOf);
    }

    [Fact]
    public void Table_rounds_go_to_the_kitchen_and_are_charged_as_one_sale()
    {
        var salon = new LocationsGroup { Name = "Terraza" };
        salon.CommitChanges();
        var table = new Location { Name = "Mesa 1", GroupId = salon.Id };
        table.CommitChanges();
        var other = new Location { Name = "Mesa 2", GroupId = salon.Id };
        other.CommitChanges();
        var item = NewItem("C1", 2);
        OpenShift();

        var ticket = new TableTicket(context, table);
        ticket.Add(item);
        ticket.Add(item);
        // Two rounds on the same table, 2 units then 1, at price 2, each sent before the next
        // ticket is opened.
        ticket.Send();
        ticket = new TableTicket(context, table);
        ticket.Add(item);
        ticket.Send();

        // The salon lists both tables in its group.
        Assert.Contains(DiningRoom.Salones(context.Location), s => s.Group.Id == salon.Id && s.Tables == 2);
        // Three units at 2 make the table's total 6.
        Assert.Equal(6, Assert.Single(DiningRoom.Status(salon.Id, context.Location), s => s.Table.Id == table.Id).Total);
        // A new ticket on the table loads every line already sent.
        var sent = new TableTicket(context, table).Lines;
        Assert.All(sent, l => Assert.True(l.Sent));
        Assert.Equal(3, sent.Sum(l => l.Quantity));

        // Moves one unit of the first line to the other table.
        DiningRoom.Split(context, table, other, new[] { new DiningRoom.SplitPart(sent[0].Detail.DetailId, 1) });
        Assert.Equal(1, new TableTicket(context, other).Lines.Sum(l => l.Quantity));
        // Move takes everything back from the other table, leaving it empty.
        DiningRoom.Move(context, other, table);
        Assert.True(new TableTicket(context, other).IsEmpty);
        // A second split leaves 2 of the 3 units on the first table, and the charged sale holds
        // only those.
        DiningRoom.Split(context, table, other, new[] { new DiningRoom.SplitPart(new TableTicket(context, table).Lines[0].Detail.DetailId, 1) });

        var saleId = new TableTicket(context, table).Charge(context.PaymentTypes[0]);
        Assert.Equal(2, Sale.GetById(saleId).Details.Sum(d => d.Quantity));
        Assert.True(new TableTicket(context, table).IsEmpty);
    }

    [Fact]
    public void Kitchen_modifiers_follow_the_item_group()
    {
        var drinks = new ItemsGroup { Name = "Bebidas", Code = "BEB" };
        drinks.CommitChanges();
        var item = NewItem("D1", 1);
        item.GroupId = drinks.Id;
        item.CommitChanges();
        // Modifiers apply when their group code matches the item's group "BEB" or is empty; the
        // "COC" one is left out, and the order stays as saved.
        RestaurantModifiers.Save(new List<RestaurantModifier> { new() { GroupCode = "BEB", Name = "sin hielo" }, new() { GroupCode = "", Name = "para llevar" }, new() { GroupCode = "COC", Name = "poco hecho" } });

        Assert.Equal(new[] { "sin hielo", "para llevar" }, KitchenNotes.Options(item));
        // Composes modifiers, a free note and a change text; parsing gets back the modifiers and
        // "cambio" as the change note.
        var note = KitchenNotes.Compose(new[] { "sin hielo" }, "rápido", "[x] | cambio");
        Assert.Equal(new[] { "sin hielo" }, KdsNote.Parse(note).Modifiers);
        Assert.Equal("cambio", KdsNote.Parse(note).ChangeNote);
    }

    [Fact]
    public void Returns_refund_what_was_sold_and_remember_it()
    {
        var item = NewItem("R1", 5);
        OpenShift();
        var cart = new SaleCart(context);
        cart.Add(item);
        cart.Add(item);
        var saleId = cart.Charge(context.PaymentTypes[0]);

        var sale = Assert.Single(Returns.RecentSales(context));
        Assert.Equal(saleId, sale.Id);
        // Refunds 1 of the 2 units sold on the sale's first line.
        var backId = Returns.Refund(context, sale, new[] { (sale.Details[0], 1.0) }, context.PaymentTypes[0]);

        Assert.True(backId > 0);
        Assert.Equal(1, Returns.AlreadyReturned(sale)[item.Id]);
        // Nothing was counted in stock, so 2 sold and 1 returned leave -1.
        Assert.Equal(-1, Item.GetAvailability(item.Id, context.Location.Id));
    }

    [Fact]
    public void Purchases_with_invoice_and_payment_waste_and_stock_taking()
    {
        var item = NewItem("P1", 5, cost: 2);
        var supplier = KioskPartners.Create(new KioskPartners.Fields("Proveedor", "", "", "", "", ""), 1, "T");
        OpenShift();

        // Buys 10 units at 2.5 with invoice number "F-77" and pays with the first payment type.
        var purchase = Purchases.Save(context, supplier, new[] { new Purchases.Line(item, 10, 2.5) }, context.PaymentTypes[0], "F-77", BusinessDomain.Today, "compra");
        Inventory.SaveWaste(context, new[] { new Inventory.WasteLine(item, 1) }, "roto");
        // Counting 7 against the expected amount (10 bought less 1 wasted, so 9) sets the stock to
        // 7.
        Inventory.SaveStockTaking(context, new[] { new Inventory.Count(item, Inventory.Expected(context, item), 7) }, "recuento");

        Assert.Equal("F-77", Purchases.InvoiceOf(purchase.Id).NumberString);
        // The purchase price 2.5 replaces the item's cost of 2.
        Assert.Equal(2.5, Item.GetById(item.Id).Cost);
        Assert.Equal(7, Item.GetAvailability(item.Id, context.Location.Id));
        // The 10 units at 2.5 give a payment summing to -25 once multiplied by its sign.
        Assert.Equal(-25, db.ExecuteScalar<double>("SELECT SUM(Qtty * Sign) FROM payments WHERE OperType = 1 AND Mode = 1"));
        // Saving without supplier, payment or invoice throws.
        Assert.Throws<InvalidOperationException>(() => Purchases.Save(context, null, new[] { new Purchases.Line(item, 1, 1) }, null, null, null, null));
    }

    static DataProvider db => BusinessDomain.DataAccessProvider;
}

public class KioskShiftAndReportTests : KioskFixture
{
    [Fact]
    public void A_shift_opens_takes_entries_and_closes_with_its_difference()
    {
        // Opens the shift with 50 in cash; Adopt returns that same open shift for the location.
        var shift = OpenShift(50);
        Assert.Equal(shift.Id, Shifts.Adopt(context.Location.Id).Id);
        var expense = Shifts.EntryTypes().First(t => !t.Income);
        var entry = Shifts.AddEntry(shift, expense.Id, "Hielo", 10, 0, admin.Id, out var refused);
        Assert.Null(refused);
        // The expense of 10 is edited to 12.
        Assert.True(Shifts.UpdateEntry(shift, entry.Id, expense.Id, "Hielo", 12, 0, admin.Id, out _));

        var totals = Shifts.Totals(shift, Shifts.Details(shift));
        // 50 opening cash less the 12 expense gives an expected 38.
        Assert.Equal(38, totals.Expected);
        var closed = Shifts.Close(shift, admin.Id, new List<CurrencyCount> { new() { CurrencyId = 1, Rate = 1, Amount = 30 } },
            new List<CurrencyCount> { new() { CurrencyId = 1, Rate = 1, Amount = 10 } }, out refused);

        // The difference of 2 matches the 30 and 10 counted against the expected 38.
        Assert.Equal(2, closed.DiffClose);
        Assert.Null(Shifts.Current(context.Location.Id));
        // Entries of a closed shift cannot be deleted; the refusal comes with a message.
        Assert.False(Shifts.DeleteEntry(closed, entry.Id, out refused));
        Assert.NotNull(refused);
        Assert.Contains(Shifts.Report(ShiftReports.Closing, closed), l => l.Value.Contains("2"));
    }

    [Fact]
    public void The_seven_reports_as_text_and_csv()
    {
        var item = NewItem("S1", 3);
        OpenShift();
        var cart = new SaleCart(context);
        cart.Add(item);
        cart.Charge(context.PaymentTypes[0]);

        Assert.Equal(7, Reports.All.Count);
        foreach (var name in Reports.All)
        {
            // Every report is built for today, then rendered as text 32 characters wide and as CSV
            // separated by semicolons.
            var lines = Reports.Build(name, context, Reports.Period.Today());
            Assert.NotEmpty(lines);
            Assert.False(string.IsNullOrWhiteSpace(Reports.ToText(lines, 32)));
            Assert.Contains(";", Reports.ToCsv(lines));
        }
        Assert.Contains(Reports.Build(Reports.SalesByItemName, context, Reports.Period.Today()), l => l.Key.Contains("Item S1"));
    }
}

public class KioskLicenseAndPromotionTests : KioskFixture
{
    [Fact]
    public void A_free_till_refuses_a_wrong_key_and_sees_promotions()
    {
        // With no central, the till counts as free.
        var status = KioskLicense.Evaluate("device-1", BusinessDomain.Now, hasCentral: false);
        Assert.Equal(KioskLicense.Kind.Free, status.Kind);
        // A wrong key is refused with a message.
        Assert.False(KioskLicense.TrySave("device-1", "AAAA-BBBB", BusinessDomain.Now, out var refused));
        Assert.False(string.IsNullOrEmpty(refused));
        Assert.NotEmpty(KioskLicense.Code("device-1"));

        Assert.NotNull(Promotions.ForLogin("device-1", BusinessDomain.Now));
        Assert.NotEmpty(Promotions.ForPage("device-1", BusinessDomain.Now));
        Assert.NotNull(Promotions.ForLimit(Promotions.LimitSecondShop, "device-1", BusinessDomain.Now));
    }

    [Fact]
    public void The_wedge_buffer_takes_a_fast_burst_as_a_scan()
    {
        var buffer = new ScanBuffer();
        var start = DateTime.Now;
        buffer.Push("8412345", start);
        buffer.Push("678905", start.AddMilliseconds(30));

        // Two parts pushed 30 ms apart join into one code when completed at 60 ms.
        Assert.True(buffer.TryComplete(start.AddMilliseconds(60), out var code));
        Assert.Equal("8412345678905", code);
        buffer.Push("12", start.AddSeconds(1));
        buffer.Push("3", start.AddSeconds(2));
        // Parts pushed a second apart are not joined into a scan.
        Assert.False(buffer.TryComplete(start.AddSeconds(2.01), out _));
    }
}
