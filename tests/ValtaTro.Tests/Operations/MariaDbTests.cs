using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Data;
using Warehouse.OperationsMelleNor;

namespace ValtaTro.Tests.Operations;

/// <summary>The same operations and SQL on MariaDB through the MySQL provider (.ci/mariadb starts the server).</summary>
public class MariaDbTests : IDisposable
{
    const string Database = "valtatro_tests";

    public MariaDbTests()
    {
        var server = Environment.GetEnvironmentVariable("VALTATRO_TEST_MYSQL") ?? "127.0.0.1";
        Assert.True(BusinessDomain.TryConnect("Warehouse.Data.MySQL.DataProvider", server, 3306, string.Empty, 0, "valtatro", "valtatro", string.Empty),
            "MariaDB does not answer on " + server + ":3306 (start it with bash .ci/mariadb)");
        var provider = (Warehouse.Data.SQL.DataProvider)BusinessDomain.DataAccessProvider;
        // The database is dropped and recreated, so every run starts empty and the first write-off
        // gets id 1.
        if (provider.CheckDatabaseExists(Database))
            provider.ExecuteNonQuery("DROP DATABASE " + Database);
        provider.CreateDatabase(Database, CreateDatabaseType.Empty);
        provider.Database = Database;
        BusinessDomain.LoggedUser = new User { Name = "Ana", Code = "ana" };
        // The user is committed so the write-off can record a stored user id.
        BusinessDomain.LoggedUser.CommitChanges();
    }

    public void Dispose() => BusinessDomain.Disconnect();

    [Fact]
    public void A_write_off_commits_and_reports_on_mariadb()
    {
        var item = TestDatabase.NewItem("M1", 10, cost: 4);
        var writeOff = new WriteOff { LocationId = 1, PartnerId = 1, UserId = BusinessDomain.LoggedUser.Id, LoggedUserId = BusinessDomain.LoggedUser.Id };
        var line = writeOff.AddNewDetail();
        line.Item = item;
        line.Quantity = 2;
        line.PriceIn = 4;
        writeOff.Commit();

        Assert.Equal(1, writeOff.Id);
        // The item had no stock, so writing off 2 leaves -2.
        Assert.Equal(-2, TestDatabase.Stock(item.Id));
        Assert.Equal(1, ConfigurationNeo.DataProviderExtender.ReportWriteOff(new DataQuery()).Result.Rows.Count);
        Assert.Equal(2, WriteOff.GetById(1).Details[0].Quantity);
    }
}
