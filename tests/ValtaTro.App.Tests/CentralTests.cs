/*
 * Each test opens the app in kiosk mode against the Central fixture, drives the central or adopt
 * screen through its view model, and waits on the screen's Busy flag before checking what it
 * reports. The first two tests fill the central screen through CentralScreen and differ only in
 * the password. The third runs the adopt flow twice, once per mode, each pass in its own data
 * folder.
 */
using Xunit;
using ValtaTro.Kiosk;
using ValtaTro.Mobile.ViewModels;
using ValtaTro.Tests.Sync;
using Warehouse.Business.Entities;

namespace ValtaTro.App.Tests;

/// <summary>The central and adopt screens against a Central process on a loopback port.</summary>
public class CentralTests : AppTest, IDisposable
{
    readonly Central central = new(() => new Item { Code = "A2", Name = "Agua con gas", RetailPrice = 1.8 }.CommitChanges());

    /// <summary>
    /// xUnit disposes through IDisposable, so this runs instead: the window, background sync and
    /// terminal database are closed and the folder removed before the central is disposed.
    /// </summary>
    void IDisposable.Dispose()
    {
        base.Dispose();
        central.Dispose();
    }

    /// <summary>
    /// Polls every 50 ms, at most 400 times (about 20 s), while busy holds; it never fails by
    /// itself, so callers assert on the screen afterwards.
    /// </summary>
    async Task<T> Settled<T>(T screen, Func<T, bool> busy) where T : class
    {
        for (var i = 0; i < 400 && busy(screen); i++) await Task.Delay(50);
        if (Window is not null) Pump();
        return screen;
    }

    async Task<AmbulanteViewModel> CentralScreen(string password)
    {
        Environment.SetEnvironmentVariable(Warehouse.Business.StoragePaths.DataFolderVariable, Folder);
        Open(s => s.Mode = ValtaTro.Mobile.MobileSettings.KioskMode);
        // The screen reads the terminal's settings first; the fields are filled after that.
        var screen = await Until<AmbulanteViewModel>(s => !s.Busy && s.Status.Length > 0);
        screen.CloudUrl = central.Url;
        screen.User = "admin";
        screen.Password = password;
        screen.LocationCodes = "T01";
        screen.SyncCommand.Execute(null);
        // Without this pause Settled could still see Busy false from before the sync began and
        // return at once.
        await Task.Delay(100);
        return await Settled(screen, s => s.Busy);
    }

    [Fact]
    public void PointTheTerminalAtACentralSyncAndContinue() => Run(async () =>
    {
        var screen = await CentralScreen("secreto");

        Assert.True(screen.CanContinue, screen.Status);
        Assert.NotNull(Item.GetByCode("A1"));
        screen.ContinueCommand.Execute(null);
        // The Central's users came down, not the database's default user; admin signs in with its password.
        var login = await Until<LoginViewModel>();
        Assert.DoesNotContain(login.Users, u => u.Id == 1);
        login.Password = "secreto";
        Click(ButtonSaying("admin"));
        // Waits up to about 20 s while the login screen or a busy screen is current; the assertion
        // then shows the login error or busy message if neither a sale nor a promo screen came.
        for (var i = 0; i < 400 && Main.Current is LoginViewModel or BusyViewModel { IsBusy: true }; i++) await Task.Delay(50);
        Assert.True(Main.Current is SaleViewModel or LoginPromoViewModel, login.Error + (Main.Current as BusyViewModel)?.Message);
    });

    [Fact]
    public void AWrongCentralPasswordShowsTheRefusal() => Run(async () =>
    {
        var screen = await CentralScreen("mala");

        Assert.False(screen.CanContinue);
        Assert.Contains("refused", screen.Status);
    });

    [Fact]
    public void AdoptACentralInBothModes() => Run(async () =>
    {
        foreach (var history in new[] { false, true })
        {
            // Each mode gets its own data folder (Folder, then Folder-h), so the second pass
            // starts from a fresh first run.
            Environment.SetEnvironmentVariable(Warehouse.Business.StoragePaths.DataFolderVariable, Folder + (history ? "-h" : ""));
            var admin = Prepare();
            var context = KioskContext.Load(admin);
            // The code becomes PANFalse or PANTrue, as the bool is written as False or True; the
            // query below builds the same code to find this item at the central.
            var bread = KioskItems.Create(new KioskItems.Fields("Pan", "PAN" + history, "", "u", 1, 0.4, VATGroup.DefaultVATGroupId), KioskItems.EnsureGroup("Pan").Id, "T");
            Inventory.SaveStockTaking(context, new[] { new Inventory.Count(bread, 0, 5) }, "start");
            // The central screen of the terminal started offline adopts with its administrator.
            Open(s => s.Mode = ValtaTro.Mobile.MobileSettings.KioskMode);
            await Until<LoginViewModel>();
            Main.ShowCentral(() => { }, null);
            (await Until<AmbulanteViewModel>(s => s.CanAdopt)).AdoptCommand.Execute(null);
            var adopt = await Until<AdoptCentralViewModel>();
            (adopt.CloudUrl, adopt.User, adopt.Password) = (central.Url, "admin", "secreto");

            adopt.CheckCommand.Execute(null);
            await Task.Delay(100);
            await Settled(adopt, a => a.Busy);
            Assert.Contains("T01", adopt.CentralCodes);
            adopt.UseCodeCommand.Execute("T01");
            (history ? adopt.HistoryModeCommand : adopt.StockModeCommand).Execute(null);
            adopt.AdoptCommand.Execute(null);
            await Task.Delay(100);
            await Settled(adopt, a => a.Busy);

            Assert.True(KioskSync.HasCentral(), adopt.Status);
            Assert.Equal(0, ValtaTro.Sync.SyncClient.PendingOperations());
            Assert.True(central.Scalar<double>($"SELECT IFNULL(SUM(Qtty), 0) FROM store WHERE GoodID = (SELECT ID FROM goods WHERE Code = 'PAN{history}')") > 0, adopt.Status);
            // Closed here so the next pass can open the database of its own folder.
            Window.Close();
            KioskDatabase.Close();
        }
    });
}
