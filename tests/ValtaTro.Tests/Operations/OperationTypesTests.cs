/*
 * Tests that every operation type can be built with one line of the fixture's item, committed,
 * read back, edited and listed, with the expected stock effect. The tests also cover converting a
 * consignment sale into a plain sale, finishing a pending write-off, and the receipt figures. Each
 * test gets its own class instance, so it gets a fresh TestDatabase and item, disposed after the
 * test. The shared Build helper delegates to TestDatabase.WithLine. The generic Check helper runs
 * the same commit, load, edit and list sequence for each type.
 */
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;
using Warehouse.Data;
using Warehouse.Data.Model;
using Warehouse.OperationsMelleNor;

namespace ValtaTro.Tests.Operations;

/// <summary>Every operation type of 006: built with a line, committed, read back, listed.</summary>
public class OperationTypesTests : IDisposable
{
    readonly TestDatabase db = new();
    /// <summary>
    /// The assertions below expect 2 units of this item to total 20.
    /// </summary>
    readonly Item item = TestDatabase.NewItem("P1", 10, cost: 4);

    public void Dispose() => db.Dispose();

    /// <summary>
    /// Quantity defaults to 2, which is why Check and the other tests expect a loaded line of
    /// quantity 2.
    /// </summary>
    TOper Build<TOper, TDetail>(TOper operation, double quantity = 2) where TOper : Operation<TDetail> where TDetail : OperationDetail =>
        TestDatabase.WithLine<TOper, TDetail>(operation, item, quantity);

    /// <summary>
    /// Commits the given operation with 2 units and a second, new instance with 1 unit. It then
    /// loads the first, edits it to 3 and commits it, and also edits and commits the original
    /// instance. Stock is checked against stockMove per unit. For example, a consignment has
    /// stockMove -1, so stock is before-3 after both commits and before-4 after the edit to 3. That
    /// shows an edit moves stock by the difference (+1 unit), not by the whole new quantity. The
    /// final count of 2 shows that edits never add a document.
    /// </summary>
    void Check<TOper, TDetail>(TOper operation, Func<long, TOper> getById, Func<IEnumerable<TOper>> list, double stockMove)
        where TOper : Operation<TDetail> where TDetail : OperationDetail
    {
        var before = TestDatabase.Stock(item.Id);
        Build<TOper, TDetail>(operation).Commit();
        // Activator.CreateInstance needs a public parameterless constructor, so the second
        // instance starts with defaults only; for TransferOrder no target location is set on it.
        var other = Build<TOper, TDetail>((TOper)Activator.CreateInstance(typeof(TOper)), 1);
        other.Commit();

        Assert.True(operation.Id > 0, typeof(TOper).Name);
        // Numbers are consecutive per type: the second commit takes the next number.
        Assert.Equal(operation.Id + 1, other.Id);
        Assert.Equal(before + stockMove * 3, TestDatabase.Stock(item.Id));
        var loaded = getById(operation.Id);
        Assert.Equal(2, Assert.Single(loaded.Details).Quantity);
        Assert.Equal(operation.Id, loaded.Id);
        // The edit goes through the loaded copy first; committing it must keep the number and
        // apply only the 1-unit difference.
        loaded.Details[0].Quantity = 3;
        loaded.Commit();
        Assert.Equal(operation.Id, loaded.Id);
        Assert.Equal(before + stockMove * 4, TestDatabase.Stock(item.Id));
        // Committing the original, already numbered instance must update that document in place.
        operation.Details[0].Quantity = 3;
        operation.Commit();
        Assert.Equal(loaded.Id, operation.Id);
        Assert.Equal(2, list().Count());
    }

    [Fact]
    public void Each_type_commits_loads_edits_and_lists()
    {
        // The last argument is the stock move per unit: -1 takes stock out, 1 brings it in, and 0
        // means the type leaves stock unchanged.
        Check<Consignment, ConsignmentDetail>(new Consignment(), id => Consignment.GetById(id), () => Consignment.GetAll(new DataQuery(), true), -1);
        Check<ConsignmentReturn, ConsignmentReturnDetail>(new ConsignmentReturn(), ConsignmentReturn.GetById, () => ConsignmentReturn.GetAll(new DataQuery(), false), 1);
        Check<CreditNote, CreditNoteDetail>(new CreditNote(), CreditNote.GetById, () => CreditNote.GetAll(new DataQuery()), 0);
        Check<DebitNote, DebitNoteDetail>(new DebitNote(), DebitNote.GetById, () => DebitNote.GetAll(new DataQuery()), 0);
        Check<ProformaInvoice, ProformaInvoiceDetail>(new ProformaInvoice(), ProformaInvoice.GetById, () => ProformaInvoice.GetAll(new DataQuery()), 0);
        Check<WarrantyCard, WarrantyCardDetail>(new WarrantyCard(), WarrantyCard.GetById, () => WarrantyCard.GetAll(new DataQuery()), 0);
        Check<SalesOrder, SalesOrderDetail>(new SalesOrder(), SalesOrder.GetById, () => SalesOrder.GetAll(new DataQuery()), 0);
        // A transfer order is built with its target location set, and it is expected to leave this
        // item's stock unchanged.
        Check<TransferOrder, TransferOrderDetail>(new TransferOrder { TargetLocationId = 1, TargetLocation = "Default" }, TransferOrder.GetById, () => TransferOrder.GetAll(new DataQuery()), 0);
        Check<WriteOff, WriteOffDetail>(new WriteOff(), WriteOff.GetById, () => WriteOff.GetAll(new DataQuery()), -1);
        Check<SaleReturn, SaleReturnDetail>(new SaleReturn(), SaleReturn.GetById, () => SaleReturn.GetAll(new DataQuery()), 1);
    }

    [Fact]
    public void A_consignment_sale_reads_back_and_becomes_a_plain_sale()
    {
        var sale = Build<ConsignmentSale, ConsignmentSaleDetail>(new ConsignmentSale());
        sale.Commit();

        var loaded = ConsignmentSale.GetById(sale.Id);
        var plain = loaded.GetSale();

        Assert.Equal(OperationType.ConsignmentSale, loaded.OperationType);
        // The consignment sale alone leaves this item's stock at 0.
        Assert.Equal(0, TestDatabase.Stock(item.Id));
        Assert.Equal(2, Assert.Single(plain.Details).Quantity);
        // The plain sale derived from it carries Sign 0 on its line, so it does not move stock
        // again.
        Assert.Equal(0, plain.Details[0].Sign);
        // 2 units at 10 give 20.
        Assert.Equal(20, plain.Total);
    }

    [Fact]
    public void An_operation_on_hold_is_found_as_pending_and_numbered_when_finished()
    {
        // Writes a write-off line straight into the table with Acct 0, the form the test expects
        // GetPending to find as an operation on hold.
        db.Provider.ExecuteNonQuery("INSERT INTO operations (OperType, Acct, GoodID, PartnerID, ObjectID, Qtty, Sign, PriceOut, Date) VALUES (11, 0, @g, 1, 1, 5, -1, 10, @d)",
            new DbParam("g", item.Id), new DbParam("d", BusinessDomain.Today));

        var pending = WriteOff.GetPending(1, 1);
        Assert.Equal(OperationState.Pending, pending.State);
        Assert.Equal(5, Assert.Single(pending.Details).Quantity);
        // Committing the pending operation gives it number 1 in place of the Acct 0 row. Only one
        // row of that type then exists, with Acct 1, and nothing is pending.
        pending.Commit();

        Assert.Equal(1, pending.Id);
        Assert.Null(WriteOff.GetPending(1, 1));
        Assert.Equal(1, db.Provider.ExecuteScalar<long>("SELECT COUNT(*) FROM operations WHERE OperType = 11 AND Acct = 1"));
    }

    [Fact]
    public void Receipts_carry_the_operation_figures()
    {
        // Partner 1 gets a tax number so every receipt can be checked for it as the recipient's.
        db.Provider.ExecuteNonQuery("UPDATE partners SET TaxNo = 'B12345678' WHERE ID = 1");
        var back = Build<SaleReturn, SaleReturnDetail>(new SaleReturn());
        back.Commit();
        var writeOff = Build<WriteOff, WriteOffDetail>(new WriteOff(), 3);
        writeOff.Commit();
        var order = Build<SalesOrder, SalesOrderDetail>(new SalesOrder());
        order.Commit();
        // No target location name is set here; the receipt's Location is still expected to be
        // "Default".
        var transfer = Build<TransferOrder, TransferOrderDetail>(new TransferOrder { TargetLocationId = 1 });
        transfer.Commit();
        var consignment = Build<Consignment, ConsignmentDetail>(new Consignment());
        consignment.Commit();

        var receipts = new Receipt[]
        {
            new SaleReturnReceipt(back), new WriteOffReceipt(writeOff), new SalesOrderReceipt(order),
            new TransferOrderReceipt(transfer), new ConsignmentReceipt(consignment)
        };

        // The sale return of 2 units at 10 gives 20 including VAT.
        Assert.Equal(20, receipts[0].TotalPlusVat);
        // TotalQuantity is text, so the write-off's 3 units are compared as "3".
        Assert.Equal("3", receipts[1].TotalQuantity);
        Assert.All(receipts, r =>
        {
            Assert.Single(r.ReceiptDetails);
            Assert.False(string.IsNullOrEmpty(r.ReceiptNumber));
            Assert.Equal("Default", r.Location);
            Assert.Equal("B12345678", r.RecipientTaxNumber);
        });
        // The cash order's form values carry the date string exactly as given, together with a
        // "numberLabel" key.
        var cashOrder = new CreditCashOrder { Date = "11/12/2026" }.GetFormValues();
        Assert.Equal("11/12/2026", cashOrder.Values.OfType<string>().First(v => v == "11/12/2026"));
        Assert.Contains("numberLabel", cashOrder.Keys);
    }
}
