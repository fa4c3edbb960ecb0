/*
 * Tests that drive SyncClient between a fresh terminal SQLite database and a Central process, then
 * check both sides: the terminal through its business entities and the Central through raw SQL via
 * Scalar. xUnit builds each class anew for every test, so each test gets its own Central and
 * TestDatabase. The passes are RunOnce for a full pull, PushOnly to send local sales and shifts,
 * RunLight with a ticket check, ProbeLocations, GetSaleDocument and Adopt. A pull has to come
 * first, so that location T01, item A1 and users exist before any local sale is built on them.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ValtaTro.Kiosk;
using ValtaTro.Sync;
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;
using Warehouse.Data;

namespace ValtaTro.Tests.Sync;

/// <summary>A terminal database syncing with a Central process, through SyncClient as 001 joins it.</summary>
public class SyncClientTests : IDisposable
{
    readonly Central central = new();
    readonly TestDatabase terminal = new();

    public void Dispose()
    {
        terminal.Dispose();
        central.Dispose();
    }

    /// <summary>
    /// Station settings aimed at this Central that sign in as admin at station T01; the default
    /// password is the one the Central accepts, and any other one is refused.
    /// </summary>
    ExportImportConfig Settings(string password = "secreto") => StationSettings.Save(central.Url, "admin", password, "T01");

    /// <summary>
    /// The caller owns the HttpClient and disposes it after the pass.
    /// </summary>
    static SyncClient Client(HttpClient http) => new(new MySyncApiServiceApp(), http, NullLogger.Instance);

    /// <summary>
    /// Commits a cash sale at T01 with one line of the item at retail price, paid in full with
    /// TotalPlusVAT, and returns its Id; T01 must already have been pulled. For example, A1 at 1.5
    /// times 3 gives the 4.5 that the Central's payments later show.
    /// </summary>
    static long Sell(Item item, double quantity)
    {
        var location = Location.GetByCode("T01");
        var sale = new Sale { LocationId = location.Id, PartnerId = 1, UserId = BusinessDomain.LoggedUser.Id, LoggedUserId = BusinessDomain.LoggedUser.Id, TimeStamp = BusinessDomain.Now };
        var line = sale.AddNewDetail();
        line.ItemEvaluate(item, PriceGroup.RetailPrice, false);
        line.Quantity = quantity;
        line.VATEvaluate();
        sale.Payments.Add(new Payment(sale, 1, PaymentMode.Cash) { Quantity = sale.TotalPlusVAT, CashBookLocationId = location.Id });
        sale.Commit();
        return sale.Id;
    }

    [Fact]
    public async Task A_full_pass_pulls_the_catalogue_and_pushes_a_sale()
    {
        // One client for both passes, as a service that keeps it would.
        using var http = new HttpClient();
        var client = Client(http);
        // A full pull without images brings item A1 priced 1.5, location T01, partner P7 and user
        // c1, but no license grant.
        Assert.Null((await client.RunOnce(Settings(), CancellationToken.None, pullImages: false)).Error);
        var item = Item.GetByCode("A1");
        Assert.Equal(1.5, item.RetailPrice);
        Assert.NotNull(Location.GetByCode("T01"));
        Assert.NotNull(Partner.GetByCode("P7"));
        Assert.NotNull(User.GetByCode("c1"));
        Assert.False(LicenseGrant.Licensed());

        Sell(item, 3);
        // A committed sale counts as one pending operation until a push sends it.
        Assert.Equal(1, SyncClient.PendingOperations());
        Assert.Null((await client.PushOnly(Settings(), CancellationToken.None)).Error);

        Assert.Equal(0, SyncClient.PendingOperations());
        // OperType 2 rows are the pushed sale: quantity 3, a cash payment of 4.5, and store stock
        // down by 3.
        Assert.Equal(3, central.Scalar<double>("SELECT SUM(Qtty) FROM operations WHERE OperType = 2"));
        Assert.Equal(4.5, central.Scalar<double>("SELECT SUM(Qtty) FROM payments WHERE OperType = 2 AND Mode = 1"));
        Assert.Equal(-3, central.Scalar<double>("SELECT SUM(Qtty) FROM store"));
    }

    [Fact]
    public async Task Passwords_are_kept_salted_and_the_older_form_still_signs_in()
    {
        // c1's password kept as older versions kept it: the hex SHA-256 of its text
        central.Scalar<long>($"UPDATE users SET Password = '{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData("viejo"u8))}' WHERE Code = 'c1'");
        // The pull signs in as c1 with the old-form password, so the Central has to accept the
        // plain hex hash.
        using (var http = new HttpClient())
            Assert.Null((await Client(http).RunOnce(StationSettings.Save(central.Url, "c1", "viejo", "T01"), CancellationToken.None, pullImages: false)).Error);

        Assert.True(User.GetByCode("c1").CheckPassword("viejo"));
        var admin = User.GetByCode("admin");
        Assert.True(admin.CheckPassword("secreto"));
        Assert.False(admin.CheckPassword("Secreto"));
        // The stored value differs from EncryptPassword of the same text, so checking a password
        // can't be a plain recomputation of that form.
        Assert.NotEqual(admin.PasswordEncrypted, User.EncryptPassword("secreto"));
    }

    [Fact]
    public async Task A_wrong_password_is_refused_with_a_message()
    {
        using var http = new HttpClient();
        // With a rejected sign-in, the error mentions the refusal and nothing is pulled.
        var outcome = await Client(http).RunOnce(Settings("mala"), CancellationToken.None, pullImages: false);

        Assert.Contains("refused", outcome.Error);
        Assert.Null(Item.GetByCode("A1"));
    }
}

public class SyncPassesTests : IDisposable
{
    /// <summary>
    /// The Central starts with a mandatory minimum terminal version of 9.9, so the first pass
    /// should record it on the terminal.
    /// </summary>
    readonly Central central = new(() => MinimumTerminalVersion.Save("9.9", true));
    readonly TestDatabase terminal = new();

    public void Dispose()
    {
        terminal.Dispose();
        central.Dispose();
    }

    ExportImportConfig Settings() => StationSettings.Save(central.Url, "admin", "secreto", "T01");

    static SyncClient Client(HttpClient http) => new(new MySyncApiServiceApp(), http, NullLogger.Instance);

    /// <summary>
    /// Runs one pass on a fresh HttpClient that is disposed once the pass completes, asserts that
    /// the pass reports no error and returns its outcome.
    /// </summary>
    async Task<SyncOutcome> Pass(Func<SyncClient, Task<SyncOutcome>> pass)
    {
        using var http = new HttpClient();
        var outcome = await pass(Client(http));
        Assert.Null(outcome.Error);
        return outcome;
    }

    [Fact]
    public async Task Light_pass_resends_missing_tickets_pushes_shifts_and_pulls_stock()
    {
        // The third argument turns image pulling off.
        await Pass(c => c.RunOnce(Settings(), CancellationToken.None, false));
        Assert.True(MinimumTerminalVersion.Remembered().Mandatory);
        // 1.0 is below the remembered 9.9, so this terminal counts as outdated.
        Assert.True(MinimumTerminalVersion.IsBelow("1.0", MinimumTerminalVersion.Remembered().Version));

        var location = Location.GetByCode("T01");
        // Opened an hour ago with 10 in the till; the sale and the expense below are tied to it.
        var shift = new Shift { LocationId = location.Id, UserId = 1, Status = ShiftStatus.Open, DateTimeOpen = BusinessDomain.Now.AddHours(-1), TotalOpen = 10 };
        shift.CommitChanges();
        // A shift's expense has no partner: it reaches the Central all the same.
        Assert.NotNull(Shifts.AddEntry(shift, 2, "Hielo", 4, 0, 1, out _));
        // Two of A1 at 1.5 each, paid 3 in cash and tied to the shift.
        var sale = new Sale { LocationId = location.Id, PartnerId = 1, UserId = 1, LoggedUserId = 1, TimeStamp = BusinessDomain.Now, ShiftId = shift.Id };
        var line = sale.AddNewDetail();
        line.ItemEvaluate(Item.GetByCode("A1"), PriceGroup.RetailPrice, false);
        line.Quantity = 2;
        sale.Payments.Add(new Payment(sale, 1, PaymentMode.Cash) { Quantity = 3, CashBookLocationId = location.Id });
        sale.Commit();
        // The shift is closed before the push, and afterwards none are left pending.
        shift.Status = ShiftStatus.Closed;
        shift.DateTimeClose = BusinessDomain.Now;
        shift.CommitChanges();

        await Pass(c => c.PushOnly(Settings(), CancellationToken.None));
        // The expense reaches the Central's cashbook under station T01.
        Assert.Equal(1, central.Scalar<long>("SELECT COUNT(*) FROM shift"));
        Assert.Equal(1, central.Scalar<long>("SELECT COUNT(*) FROM cashbook JOIN objects ON objects.ID = cashbook.ObjectID WHERE `Desc` = 'Hielo' AND objects.Code = 'T01'"));
        Assert.Equal(0, SyncClient.PendingShifts());

        // The Central loses the ticket: the light pass with the ticket check sends it again.
        central.Scalar<long>("DELETE FROM operations WHERE OperType = 2");
        // With checkTickets on, the light pass finds the sale missing on the Central and sends it
        // again.
        await Pass(c => c.RunLight(Settings(), CancellationToken.None, checkTickets: true));
        Assert.Equal(2, central.Scalar<double>("SELECT SUM(Qtty) FROM operations WHERE OperType = 2"));
        // The terminal's stock of A1 at T01 is -2 after the two sold.
        Assert.Equal(-2, Item.GetAvailability(Item.GetByCode("A1").Id, location.Id));

        using var http = new HttpClient();
        // The Central renders the document for the terminal's sale id, and its text contains A1's
        // name.
        var document = await Client(http).GetSaleDocument(Settings(), "T01", sale.Id, CancellationToken.None);
        Assert.Contains("Agua", System.Text.Encoding.UTF8.GetString(document));
    }

    [Fact]
    public async Task Probe_and_adoption_in_both_modes()
    {
        using (var http = new HttpClient())
        {
            var probe = await Client(http).ProbeLocations(Settings(), CancellationToken.None);
            Assert.Equal(new[] { "T01" }, probe.Codes);
        }

        // Adopting in InitialStock mode pulls the catalogue.
        await Pass(c => c.Adopt(Settings(), SyncClient.AdoptMode.InitialStock, DateTime.MinValue, CancellationToken.None));
        Assert.NotNull(Item.GetByCode("A1"));
        // A sale dated 40 days back, with no payment, exists only on the terminal.
        var sold = new Sale { LocationId = Location.GetByCode("T01").Id, PartnerId = 1, UserId = 1, LoggedUserId = 1, TimeStamp = BusinessDomain.Now.AddDays(-40), Date = BusinessDomain.Today.AddDays(-40) };
        var line = sold.AddNewDetail();
        line.ItemEvaluate(Item.GetByCode("A1"), PriceGroup.RetailPrice, false);
        line.Quantity = 1;
        sold.Commit();

        // History mode sends that old sale, so the Central holds exactly one.
        await Pass(c => c.Adopt(Settings(), SyncClient.AdoptMode.History, DateTime.MinValue, CancellationToken.None));
        Assert.Equal(1, central.Scalar<long>("SELECT COUNT(*) FROM operations WHERE OperType = 2"));
    }
}
