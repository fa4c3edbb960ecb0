using Microsoft.Extensions.Logging.Abstractions;
using MySqlConnector;
using ValtaTro.Sync;
using Warehouse.Business.Entities;

namespace ValtaTro.Tests.Sync;

/// <summary>A new Central started as the README starts it, with its settings alone, and a terminal's first full pass.</summary>
public class CentralStartTests
{
    /// <summary>
    /// One SyncClient run against the Central with admin credentials and the given location codes;
    /// images are not pulled, and the pass must end without an error.
    /// </summary>
    static async Task FullPass(Central central, string codes)
    {
        using var http = new HttpClient();
        var outcome = await new SyncClient(new MySyncApiServiceApp(), http, NullLogger.Instance)
            .RunOnce(StationSettings.Save(central.Url, "admin", "secreto", codes), CancellationToken.None, pullImages: false);
        Assert.Null(outcome.Error);
    }

    [Fact]
    public async Task A_central_on_mariadb_creates_its_missing_database_with_the_seeds()
    {
        // A random 8-character suffix gives each run its own database name.
        var database = "valtatro_central_" + Guid.NewGuid().ToString("N")[..8];
        // Both the Central and the terminal database are disposed before the MySQL checks run.
        using (var central = new Central(settings: "--Central:Provider=mysql --Central:Server=127.0.0.1 --Central:User=valtatro --Central:Password=valtatro " +
                                                   $"--Central:AdminPassword=secreto --Central:Database={database} --Central:Locations=T01=Tienda"))
        using (new TestDatabase())
            await FullPass(central, "T01");

        using var connection = new MySqlConnection("Server=127.0.0.1;User ID=valtatro;Password=valtatro;Database=" + database);
        connection.Open();
        using var command = connection.CreateCommand();
        // The product is above 0 only when currencies, payment types and VAT groups each have at
        // least one row.
        command.CommandText = "SELECT (SELECT COUNT(*) FROM currencies) * (SELECT COUNT(*) FROM paymenttypes) * (SELECT COUNT(*) FROM vatgroups)";
        Assert.True(Convert.ToInt64(command.ExecuteScalar()) > 0);
        command.CommandText = "DROP DATABASE " + database;
        command.ExecuteNonQuery();
    }

    [Fact]
    public void A_new_central_without_the_admin_password_does_not_start()
    {
        // The Central exits at start; the fixture throws with its standard error, which must name
        // the missing option.
        var stopped = Assert.Throws<InvalidOperationException>(() => new Central(settings: "--Central:Locations=T01=Tienda"));
        Assert.Contains("--Central:AdminPassword", stopped.Message);
    }

    [Fact]
    public async Task The_settings_locations_admin_and_minimum_version_reach_a_terminal()
    {
        // The quotes keep "Tienda centro" inside one argument; locations are separated by
        // semicolons as code=name pairs.
        using var central = new Central(settings: "--Central:AdminPassword=secreto \"--Central:Locations=T01=Tienda centro;T02=Bar\" " +
                                                  "--Central:MinimumTerminalVersion=1.2 --Central:MinimumTerminalVersionMandatory=true");
        using var terminal = new TestDatabase();
        // The terminal syncs only location T02, whose name must arrive as "Bar".
        await FullPass(central, "T02");

        Assert.Equal("Bar", Location.GetByCode("T02").Name);
        Assert.NotNull(User.GetByCode("admin"));
        // The minimum version and its mandatory flag are remembered on the terminal after the
        // pass.
        Assert.Equal("1.2", MinimumTerminalVersion.Remembered().Version);
        Assert.True(MinimumTerminalVersion.Remembered().Mandatory);
    }
}
