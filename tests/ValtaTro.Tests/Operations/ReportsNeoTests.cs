/*
 * Tests DataProviderNeo's reports, clean-up and transformations against data written by committing
 * real operations. The Commit helper adds the fixture item as one dated line; for a sale return it
 * also adds a dated cash payment of 10 per unit, so the cash book and balance reports have an
 * entry. Reports are read through Neo, which looks up ConfigurationNeo.DataProviderExtender on
 * every access. Results are checked by row counts or by single values from the returned DataTable.
 */
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;
using Warehouse.Data;
using Warehouse.OperationsMelleNor;

namespace ValtaTro.Tests.Operations;

/// <summary>DataProviderNeo's reports, clean-up and transformations over what the operations wrote.</summary>
public class ReportsNeoTests : IDisposable
{
    readonly TestDatabase db = new();
    readonly Item item = TestDatabase.NewItem("R1", 10, cost: 4);

    public void Dispose() => db.Dispose();

    static IDataAccessNeo Neo => ConfigurationNeo.DataProviderExtender;

    /// <summary>
    /// The payment amount of 10 × quantity matches the item's price. It is dated like the operation
    /// so date-bounded reports such as the account balance include it.
    /// </summary>
    void Commit<TOper, TDetail>(TOper operation, double quantity, DateTime date) where TOper : Operation<TDetail> where TDetail : OperationDetail
    {
        TestDatabase.WithLine<TOper, TDetail>(operation, item, quantity, date);
        if (operation is SaleReturn back)
            back.Payments.Add(new Payment(back, 1, PaymentMode.Cash) { Quantity = 10 * quantity, CashBookLocationId = 1, Date = date, TimeStamp = date });
        operation.Commit();
    }

    static int Rows(DataQueryResult result) => result.Result.Rows.Count;

    [Fact]
    public void Reports_count_what_the_operations_wrote()
    {
        var today = BusinessDomain.Today;
        // The return of 2 units pays out 20, which is the cash book's single -20 profit and the
        // balance checked below.
        Commit<SaleReturn, SaleReturnDetail>(new SaleReturn(), 2, today);
        Commit<WriteOff, WriteOffDetail>(new WriteOff(), 1, today);
        Commit<SalesOrder, SalesOrderDetail>(new SalesOrder(), 3, today);
        Commit<TransferOrder, TransferOrderDetail>(new TransferOrder { TargetLocationId = 1 }, 1, today);
        Commit<Consignment, ConsignmentDetail>(new Consignment(), 5, today);
        Commit<CreditNote, CreditNoteDetail>(new CreditNote(), 1, today);

        Assert.Equal(1, Rows(Neo.ReportSaleReturns(new DataQuery())));
        Assert.Equal(1, Rows(Neo.ReportWriteOff(new DataQuery())));
        Assert.Equal(1, Rows(Neo.ReportSalesOrders(new DataQuery())));
        Assert.Equal(1, Rows(Neo.ReportTransferOrders(new DataQuery())));
        Assert.Equal(1, Rows(Neo.ReportConsignments(new DataQuery())));
        Assert.Equal(1, Rows(Neo.ReportConsignmentsFlow(new DataQuery())));
        Assert.Equal(1, Rows(Neo.ReportConsigneesDebt(new DataQuery())));
        // One credit-note unit at 10 gives the total 10 in Value2.
        Assert.Equal(10, Assert.Single(Neo.GetNoteTotals((int)OperationType.CreditNote, true)).Value2);

        var cashBook = Neo.ReportCashBook(new DataQuery()).Result;
        Assert.Equal(-20.0, Convert.ToDouble(Assert.Single(cashBook.Rows.Cast<System.Data.DataRow>())["Profit"]));
        var balance = Neo.ReportAccountsBalance(new DataQuery(), today.AddDays(-1), "from", today.AddDays(1), "to").Result;
        Assert.Equal(-20.0, Convert.ToDouble(balance.Rows[0]["CurrentBalance"]));
        var expenses = new DataQuery();
        // Adds a filter on the cash book sign with value 0; the report still returns the single
        // entry.
        expenses.Filters.Add(new DataFilter(DataFilterLogic.Equal, new DbField(DataField.CashbookSign)) { Values = new object[] { 0 } });
        Assert.Equal(1, Rows(Neo.ReportCashBook(expenses)));
        var transfers = new DataQuery();
        // The report writes its operation type into the query passed to it, as IdConstant.
        Neo.ReportTransferOrders(transfers);
        Assert.Equal(OperationType.TransferOrder, transfers.IdConstant);
        Assert.Empty(Neo.GetListItemForAutomaticMaterialProductionConvertion(today, 1, new List<long>()));
    }

    [Fact]
    public void Filters_of_a_data_query_narrow_a_report()
    {
        // One write-off is ten days old and one is from today. The filter on dates from yesterday
        // keeps only today's, while the unfiltered report returns both.
        Commit<WriteOff, WriteOffDetail>(new WriteOff(), 1, BusinessDomain.Today.AddDays(-10));
        Commit<WriteOff, WriteOffDetail>(new WriteOff(), 2, BusinessDomain.Today);
        var query = new DataQuery();
        query.Filters.Add(new DataFilter(DataFilterLogic.GreatOrEqual, new DbField(DataField.OperationDate)) { Values = new object[] { BusinessDomain.Today.AddDays(-1) } });

        Assert.Equal(2, Rows(Neo.ReportWriteOff(new DataQuery())));
        Assert.Equal(1, Rows(Neo.ReportWriteOff(query)));
    }

    [Fact]
    public void Clean_up_keeps_the_stock_as_a_stock_taking_and_drops_the_history()
    {
        // A return of 5 in and a write-off of 2 out leave stock 3. A hand-written cash book row
        // with profit 7 for location 2 must survive the clean-up.
        Commit<SaleReturn, SaleReturnDetail>(new SaleReturn(), 5, BusinessDomain.Today.AddDays(-30));
        Commit<WriteOff, WriteOffDetail>(new WriteOff(), 2, BusinessDomain.Today.AddDays(-20));
        db.Provider.ExecuteNonQuery("INSERT INTO cashbook (Date, OperType, Sign, Profit, ObjectID) VALUES (@d, 6, 1, 7, 2)", new DbParam("d", BusinessDomain.Today.AddDays(-20)));

        // Everything up to yesterday is cleaned; the three flags are false and both progress
        // callbacks do nothing.
        var result = Neo.CleanUpData(BusinessDomain.Today.AddDays(-1), false, false, false, _ => { }, _ => { });

        Assert.Equal(0, result);
        // The history of sale returns and write-offs is gone, replaced by type-4 rows whose signed
        // quantity sums to the remaining stock of 3.
        Assert.Equal(0, db.Provider.ExecuteScalar<long>("SELECT COUNT(*) FROM operations WHERE OperType IN (34, 11)"));
        Assert.Equal(3, db.Provider.ExecuteScalar<double>("SELECT SUM(Qtty * Sign) FROM operations WHERE OperType = 4"));
        Assert.Equal(3, TestDatabase.Stock(item.Id));
        Assert.Equal(7, db.Provider.ExecuteScalar<double>("SELECT SUM(Profit * Sign) FROM cashbook WHERE ObjectID = 2"));
    }

    /// <summary>
    /// A row type mapped to the ID and Name columns through DbColumn, used to read and write
    /// transformations.
    /// </summary>
    public class Transformation
    {
        [DbColumn("ID")] public long Id { get; set; }
        [DbColumn("Name")] public string Name { get; set; }
    }

    [Fact]
    public void Transformations_are_saved_read_and_deleted()
    {
        var transformation = new Transformation { Name = "Pan a tostadas" };
        // The first call inserts and sets Id to 1. The second call, with that Id, updates the same
        // row, so one transformation remains, with the new name.
        Neo.AddUpdateTransformation(transformation);
        transformation.Name = "Pan rallado";
        Neo.AddUpdateTransformation(transformation);

        Assert.Equal(1, transformation.Id);
        Assert.Equal("Pan rallado", Neo.GetTransformationById<Transformation>(1).Name);
        Assert.Single(Neo.GetAllTransformations<Transformation>());
        Neo.DeleteTransformation(1);
        Assert.Empty(Neo.GetAllTransformations<Transformation>());
    }
}
