/*
 * Calls MySyncApiServiceApp directly with JSON payloads to test closing periods and shifts,
 * document checks, error text, operation export, stock import and location import. Each test gets
 * a fresh TestDatabase, a shop location T01 created in the constructor, and an item A1 priced at
 * 2. Results are checked through business entities, raw SQL and SyncClient.PendingOperations.
 */
using Newtonsoft.Json;
using ValtaTro.Sync;
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;
using Warehouse.Data;

namespace ValtaTro.Tests.Sync;

/// <summary>The MySyncApiServiceApp operations no client calls over HTTP, and the node-local export and stock import.</summary>
public class ServiceTests : IDisposable
{
    readonly TestDatabase db = new();
    readonly MySyncApiServiceApp service = new();
    readonly Location shop;
    readonly Item item = TestDatabase.NewItem("A1", 2);

    public ServiceTests()
    {
        shop = new Location { Code = "T01", Name = "Tienda" };
        shop.CommitChanges();
    }

    public void Dispose() => db.Dispose();

    [Fact]
    public void Close_operations_close_shift_and_check_documents()
    {
        // Closes operations and T01's shift at the same cut-off, then commits a sale whose note is
        // DOC-1.
        var until = new DateTime(2026, 1, 31);
        service.AsJsonCloseOperation(JsonConvert.SerializeObject(new CloseOperationsParamsSync { date = until }));
        service.CloseShift(JsonConvert.SerializeObject(new CloseShiftParamsSync { objectCode = "T01", datetime = until }));
        var sale = new Sale { LocationId = shop.Id, PartnerId = 1, Note = "DOC-1" };
        sale.AddNewDetail().Item = item;
        sale.Details[0].Quantity = 1;
        sale.Commit();

        Assert.Equal(until, BusinessDomain.CloseOperationsDatetime);
        var shift = Shift.GetLastShiftByLocationId(shop.Id);
        Assert.True(shift.IsClosed);
        Assert.Equal(until, shift.DateTimeClose);
        // An unknown location code makes CloseShift throw exactly Exception, as Assert.Throws
        // matches the exact type.
        Assert.Throws<Exception>(() => service.CloseShift(JsonConvert.SerializeObject(new CloseShiftParamsSync { objectCode = "ZZ" })));
        // Of the two ids, only DOC-2 comes back, while the committed sale's note is DOC-1.
        Assert.Equal(new[] { "DOC-2" }, service.CheckDocumentsIds(JsonConvert.SerializeObject(new CheckDocumentsIdsParamsSync { idsToCheck = new() { "DOC-1", "DOC-2" } })));
    }

    [Fact]
    public void An_error_that_wraps_nothing_is_described_by_its_own_message()
    {
        // Runs Describe on a task with a 5-second wait so a hang fails the test instead of
        // blocking it. An AggregateException with no inner exception yields its own message.
        var describe = Task.Run(() => SqlErrorText.Describe(new AggregateException("Sin respuesta")));
        Assert.True(describe.Wait(5000));
        Assert.Equal("Sin respuesta", describe.Result);
    }

    [Fact]
    public void Export_groups_a_sale_with_its_payments_and_import_of_stock_counts_the_difference()
    {
        var sale = new Sale { LocationId = shop.Id, PartnerId = 1, UserId = BusinessDomain.LoggedUser.Id, LoggedUserId = BusinessDomain.LoggedUser.Id };
        var line = sale.AddNewDetail();
        // The line takes the retail price 2, so 2 units total 4, matching the cash payment of 4.
        line.ItemEvaluate(item, PriceGroup.RetailPrice, false);
        line.Quantity = 2;
        sale.Payments.Add(new Payment(sale, 1, PaymentMode.Cash) { Quantity = 4, CashBookLocationId = shop.Id });
        sale.Commit();

        // Starting ids of 0 export everything for T01; the sale comes out as one operation with
        // its line and its payments.
        service.AsJsonExportOperations(JsonConvert.SerializeObject(new OperationsReportParamsSync { objectCode = "T01", idOperationFrom = 0, idPaymentFrom = 0, idCashbookFrom = 0 }), out var exported);
        var operation = Assert.Single(exported.Operations);
        Assert.Equal(2, Assert.Single(operation.Items).Qtty);
        Assert.Equal(4, operation.Payments.Sum(p => p.AmountTotal));

        var stock = new RootItemAvailabilitySync();
        stock.LocationItemAvailabilities.Add(new LocationItemAvailabilitySync { objectCode = "T01", ItemsAvailability = { new ItemAvailabilitySync { Code = "A1", Amount = 10 } } });
        // The import sets T01's availability to 10. The sale left it at -2, so the stock-taking
        // written with note "SyncApi" carries the difference 10 - (-2) = 12.
        service.AsJsonImportAvailable(JsonConvert.SerializeObject(stock));

        Assert.Equal(10, Item.GetAvailability(item.Id, shop.Id));
        Assert.Equal(12, db.Provider.ExecuteScalar<double>("SELECT SUM(Qtty * Sign) FROM operations WHERE OperType = 4 AND Note = 'SyncApi'"));
        Assert.Equal(1, SyncClient.PendingOperations());   // the sale; the stock taking that came from the Central is not pending
    }

    [Fact]
    public void Export_totals_every_line_of_an_operation()
    {
        var sale = new Sale { LocationId = shop.Id, PartnerId = 1, UserId = BusinessDomain.LoggedUser.Id, LoggedUserId = BusinessDomain.LoggedUser.Id };
        foreach (var quantity in new[] { 1.0, 3.0 })
        {
            var line = sale.AddNewDetail();
            line.ItemEvaluate(item, PriceGroup.RetailPrice, false);
            line.Quantity = quantity;
        }
        sale.Commit();

        service.AsJsonExportOperations(JsonConvert.SerializeObject(new OperationsReportParamsSync { objectCode = "T01", idOperationFrom = 0 }), out var exported);
        var operation = Assert.Single(exported.Operations);
        // Lines of 1 and 3 units at 2 each give an AmountTotal of 8 for the two lines together.
        Assert.Equal((8, 4), (operation.AmountTotal, operation.AmountTotalIn));
    }

    [Fact]
    public void A_location_whose_currency_is_not_here_keeps_its_currency()
    {
        // T01 comes with a currency name that does not exist here; T02 is new and gives no
        // currency.
        var locations = new ImportExportLocationsListSync { data = { new() { Code = "T01", Name = "Tienda", CurrencyName = "XYZ" }, new() { Code = "T02", Name = "Bar" } } };
        service.AsJsonImportExportLocations(JsonConvert.SerializeObject(locations), false);

        // T01 keeps the currency it had, and T02 gets the default currency of a new Location.
        Assert.Equal(shop.CurrencyId, Location.GetByCode("T01").CurrencyId);
        Assert.Equal(new Location().CurrencyId, Location.GetByCode("T02").CurrencyId);
    }
}
