/*
 * Opens a fresh, empty SQLite database for each test in its own temp folder, through the
 * process-wide BusinessDomain, and commits a signed-in user. Because the connection and LoggedUser
 * are shared by the whole process, test parallelization is off for the assembly. Helpers make
 * items, fill operations with one priced line and read stock. Dispose disconnects and deletes the
 * folder.
 */
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Data;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValtaTro.Tests;

/// <summary>A new SQLite database in its own data folder, opened as the terminal opens its own.</summary>
public sealed class TestDatabase : IDisposable
{
    /// <summary>
    /// The N format is 32 hex digits with no hyphens, so each instance gets its own folder.
    /// </summary>
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "valtatro-tests", Guid.NewGuid().ToString("N"));

    public TestDatabase()
    {
        // Set before connecting, so the connection and CreateDatabase that follow use this folder.
        Environment.SetEnvironmentVariable(StoragePaths.DataFolderVariable, Folder);
        Directory.CreateDirectory(Folder);
        Assert.True(BusinessDomain.TryConnect("Warehouse.Data.SQLite.DataProvider", string.Empty, 0, string.Empty, 0, string.Empty, string.Empty, "kiosco"));
        var provider = (Warehouse.Data.SQL.DataProvider)BusinessDomain.DataAccessProvider;
        // Creates the empty schema, selects it, then runs the compatibility check against it.
        provider.CreateDatabase("kiosco", CreateDatabaseType.Empty);
        provider.Database = "kiosco";
        provider.CheckCompatible(string.Empty);
        // Committed so it has an Id for operations that use the signed-in user.
        BusinessDomain.LoggedUser = new User { Name = "Ana", Code = "ana" };
        BusinessDomain.LoggedUser.CommitChanges();
    }

    public DataProvider Provider => BusinessDomain.DataAccessProvider;

    public static Item NewItem(string code, double price, double cost = 1)
    {
        var item = new Item { Code = code, Name = "Item " + code, RetailPrice = price, Cost = cost };
        item.CommitChanges();
        return item;
    }

    /// <summary>Gives the operation the default location and partner, the signed-in user and one line of the item (cost 4, price 10).</summary>
    public static TOper WithLine<TOper, TDetail>(TOper operation, Item item, double quantity, DateTime? date = null)
        where TOper : Warehouse.Business.Operations.Operation<TDetail> where TDetail : Warehouse.Business.Operations.OperationDetail
    {
        // Location 1 and partner 1 must already exist. Without a date, Date is today and TimeStamp
        // is now.
        operation.LocationId = 1;
        operation.PartnerId = 1;
        operation.UserId = operation.LoggedUserId = BusinessDomain.LoggedUser.Id;
        operation.Date = date ?? BusinessDomain.Today;
        operation.TimeStamp = date ?? BusinessDomain.Now;
        var line = operation.AddNewDetail();
        line.Item = item;
        line.Quantity = quantity;
        line.PriceIn = 4;
        line.OriginalPriceOut = line.PriceOut = 10;
        line.VATEvaluate();
        return operation;
    }

    /// <summary>
    /// Location 1 is the default.
    /// </summary>
    public static double Stock(long itemId, long locationId = 1) => Item.GetAvailability(itemId, locationId);

    public void Dispose()
    {
        BusinessDomain.Disconnect();
        // An IOException leaves the folder behind; any other exception propagates.
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
