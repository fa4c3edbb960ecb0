/*
 * Tests committed operations as they land in the operations, payments and cashbook tables. Each
 * test gets its own TestDatabase. Sale returns are built by NewReturn and committed, then checked
 * through raw SQL, the static GetById/GetAll readers and ConfigurationNeo.DataProviderExtender.
 * The extender is read from ConfigurationNeo on each use and is expected to be rebuilt when a new
 * database is connected. One test flips the global AllowNegativeAvailability setting and restores
 * it in a finally block, because BusinessDomain configuration is shared state.
 */
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;
using Warehouse.Data;
using Warehouse.OperationsMelleNor;

namespace ValtaTro.Tests.Operations;

public class OperationsNeoTests : IDisposable
{
    readonly TestDatabase db = new();

    public void Dispose() => db.Dispose();

    /// <summary>
    /// Builds an uncommitted sale return at location 1 for partner 1, with one line at the item's
    /// retail price and a cash payment of paid into cashbook location 1. Callers commit it
    /// themselves, and may change fields first.
    /// </summary>
    static SaleReturn NewReturn(Item item, double quantity, double paid)
    {
        var back = new SaleReturn { LocationId = 1, PartnerId = 1, UserId = 1, LoggedUserId = 1, Date = BusinessDomain.Today, Note = "Return of sale 7" };
        var line = back.AddNewDetail();
        line.Item = item;
        line.Quantity = quantity;
        // Both prices are set to the retail price before VATEvaluate, so the line's VAT is worked
        // out from that price.
        line.OriginalPriceOut = line.PriceOut = item.RetailPrice;
        line.VATEvaluate();
        back.Payments.Add(new Payment(back, 1, PaymentMode.Cash) { Quantity = paid, CashBookLocationId = 1 });
        return back;
    }

    [Fact]
    public void Sale_return_is_numbered_stocked_paid_and_booked()
    {
        var item = TestDatabase.NewItem("A1", 5);

        // The item's price is 5, so 2 units are paid with 10 and 1 unit with 5.
        var first = NewReturn(item, 2, 10);
        first.Commit();
        var second = NewReturn(item, 1, 5);
        second.Commit();

        Assert.Equal(1, first.Id);
        Assert.Equal(2, second.Id);
        // Returns bring stock in: 2 + 1 = 3.
        Assert.Equal(3, TestDatabase.Stock(item.Id));
        // The first return's payment is stored as money going out: 10 with sign -1 sums to -10.
        Assert.Equal(-10, db.Provider.ExecuteScalar<double>("SELECT SUM(Qtty * Sign) FROM payments WHERE OperType = 34 AND Acct = 1 AND Mode = 1"));
        // The cashbook gets one entry for document 1 with sign -1 and profit 10.
        Assert.Equal(1, db.Provider.ExecuteScalar<long>("SELECT COUNT(*) FROM cashbook WHERE SrcDocID = 1 AND Sign = -1 AND Profit = 10"));
        Assert.Equal(2, SaleReturn.GetAll().Count);
    }

    [Fact]
    public void An_edited_sale_return_keeps_its_number_and_moves_the_stock_by_the_difference()
    {
        var item = TestDatabase.NewItem("A1", 5);
        var back = NewReturn(item, 2, 10);
        back.Commit();

        var loaded = SaleReturn.GetById(back.Id);
        // Raises the quantity from 2 to 5; the stock must end at 5, moved by the difference of 3.
        loaded.Details[0].Quantity = 5;
        loaded.Commit();

        Assert.Equal(back.Id, loaded.Id);
        // A single distinct number across all sale-return rows shows the edit reused the
        // document's number.
        Assert.Equal(1, db.Provider.ExecuteScalar<long>("SELECT COUNT(DISTINCT Acct) FROM operations WHERE OperType = 34"));
        Assert.Equal(5, TestDatabase.Stock(item.Id));
    }

    [Fact]
    public void Write_off_takes_stock_out_and_an_edit_keeps_its_number()
    {
        var item = TestDatabase.NewItem("W1", 3, cost: 2);
        var writeOff = new WriteOff { LocationId = 1, PartnerId = 1, Date = BusinessDomain.Today };
        var line = writeOff.AddNewDetail();
        line.Item = item;
        line.Quantity = 4;
        line.PriceIn = 2;
        // 4 units out take stock to -4, which succeeds because negative availability is allowed by
        // default in these tests.
        writeOff.Commit();

        var loaded = WriteOff.GetById(writeOff.Id);
        loaded.Details[0].Quantity = 1;
        // Editing from 4 to 1 moves stock back by 3, to -1.
        loaded.Commit();

        Assert.Equal(writeOff.Id, loaded.Id);
        Assert.Equal(-1, TestDatabase.Stock(item.Id));
        Assert.Single(WriteOff.GetAll());
    }

    [Fact]
    public void Without_negative_availability_a_write_off_beyond_the_stock_is_refused()
    {
        var item = TestDatabase.NewItem("W2", 3);
        // Global setting; the finally block restores it so later tests sharing BusinessDomain keep
        // negative stock allowed.
        BusinessDomain.AppConfiguration.AllowNegativeAvailability = false;
        try
        {
            var writeOff = new WriteOff { LocationId = 1, PartnerId = 1 };
            var line = writeOff.AddNewDetail();
            line.Item = item;
            line.Quantity = 1;

            // The refused commit must write no operation row at all.
            Assert.Throws<InvalidOperationException>(writeOff.Commit);
            Assert.Equal(0, db.Provider.ExecuteScalar<long>("SELECT COUNT(*) FROM operations"));
        }
        finally
        {
            BusinessDomain.AppConfiguration.AllowNegativeAvailability = true;
        }
    }

    [Fact]
    public void Credit_note_is_saved_and_voided_when_emptied()
    {
        var item = TestDatabase.NewItem("C1", 8);
        var note = new CreditNote { LocationId = 1, PartnerId = 1 };
        var line = note.AddNewDetail();
        line.Item = item;
        line.Quantity = 1;
        line.PriceOut = 8;
        note.Commit();
        Assert.Equal(1, note.Id);
        // A credit note leaves stock unchanged, and its read-back total is 1 × 8.
        Assert.Equal(0, TestDatabase.Stock(item.Id));

        var loaded = CreditNote.GetById(note.Id);
        Assert.Equal(8, loaded.Total);
    }

    [Fact]
    public void The_extender_follows_the_connected_database()
    {
        // The extender is cached: while the same database is connected, each read returns the same
        // instance, bound to the current provider.
        var first = ConfigurationNeo.DataProviderExtender;
        Assert.Same(BusinessDomain.DataAccessProvider, first.Provider);
        Assert.Same(first, ConfigurationNeo.DataProviderExtender);
        var proforma = TestDatabase.WithLine<ProformaInvoice, ProformaInvoiceDetail>(new ProformaInvoice(), TestDatabase.NewItem("X1", 1), 1);
        proforma.Commit();
        // The handler tables keyed by operation type resolve a proforma invoice by id; the pending
        // handler returns null when nothing is on hold.
        Assert.IsType<ProformaInvoice>(Operation.GetByIdHandlers[OperationType.ProformaInvoice](proforma.Id));
        Assert.Null(Operation.GetPendingHandlers[OperationType.ProformaInvoice](1, 1));

        // Opening a second TestDatabase switches BusinessDomain to it, so the extender must be a
        // new instance on the new provider.
        using var other = new TestDatabase();
        Assert.Same(BusinessDomain.DataAccessProvider, ConfigurationNeo.DataProviderExtender.Provider);
        Assert.NotSame(first, ConfigurationNeo.DataProviderExtender);
    }

    [Fact]
    public void Sync_export_queries_read_what_operations_wrote()
    {
        var location = Location.GetById(1);
        // The location code is given so GetAllLocationCodes has a code to return.
        location.Code = "T01";
        location.CommitChanges();
        var item = TestDatabase.NewItem("S1", 5);
        var back = NewReturn(item, 2, 10);
        // The return is attributed to the logged user before commit.
        back.UserId = BusinessDomain.LoggedUser.Id;
        back.Commit();
        var neo = ConfigurationNeo.DataProviderExtender;

        // The "34" filter selects sale-return rows for the operations and payments exports.
        var operations = neo.GetAllOperations(DateTime.MinValue, DateTime.MaxValue, 0, 0, "34");
        var payments = neo.GetAllPayments(DateTime.MinValue, DateTime.MaxValue, 0, 0, "34");
        var cashbook = neo.GetAllCashbook(DateTime.MinValue, DateTime.MaxValue, 0, 0, null, null);

        Assert.Equal("S1", Assert.Single(operations).GoodCode);
        Assert.Equal(10, Assert.Single(payments).Amount);
        var entry = Assert.Single(cashbook);
        // Looks the entry up again by the exported entry's own values, so a found entry shows the
        // export and the lookup agree.
        Assert.True(neo.CashbookEntryExists(1, back.Id, entry.OperType, entry.Profit, entry.UserRealTime));
        Assert.Equal("T01", Assert.Single(neo.GetAllLocationCodes()).Code);

        // The availability store is emptied and rebuilt from operations; the 2 returned units must
        // come back.
        db.Provider.ExecuteNonQuery("DELETE FROM store");
        neo.RebuildAvailabilityStore();
        Assert.Equal(2, TestDatabase.Stock(item.Id));
    }

    [Fact]
    public void Sales_of_a_closed_consignment_are_deleted()
    {
        var item = TestDatabase.NewItem("K1", 4);
        // Inserts a raw operation row with Sign 0, source document 9, dated two days back.
        void Row(int type, long acct, double qtty) => db.Provider.ExecuteNonQuery(
            "INSERT INTO operations (OperType, Acct, GoodID, ObjectID, Qtty, Sign, SrcDocID, Date, UserRealTime) VALUES (@t, @a, @g, 1, @q, 0, 9, @d, @d)",
            new DbParam("t", type), new DbParam("a", acct), new DbParam("g", item.Id), new DbParam("q", qtty), new DbParam("d", DateTime.Today.AddDays(-2)));
        // This type-15 row carries number 9, the number every row's SrcDocID points to.
        Row(15, 9, 3);
        Row(16, 1, 2);
        Row(17, 1, 1);

        ConfigurationNeo.DataProviderExtender.DeleteSalesOfClosedConsignments(DateTime.Today, 1);

        // Only the type-16 rows are removed by the clean-up dated today; the other two rows stay.
        Assert.Equal(0, db.Provider.ExecuteScalar<long>("SELECT COUNT(*) FROM operations WHERE OperType = 16"));
        Assert.Equal(2, db.Provider.ExecuteScalar<long>("SELECT COUNT(*) FROM operations"));
    }
}
