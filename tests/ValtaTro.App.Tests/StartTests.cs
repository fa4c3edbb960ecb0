/*
 * Launches the app headless and checks the way in: the chooser, creating the kiosk database, the
 * first-run form, signing in, leaving kiosk mode and the theme toggle. Tests that need users call
 * Prepare before Open, and some set the kiosk mode first so the app resumes straight at login.
 * Signing in is checked for adopting the open shift, loading the catalog and location, and showing
 * the promo card to a free till. It is also checked for refusing a user without the sale right and
 * for being blocked by a mandatory minimum version.
 */
using Avalonia;
using Xunit;
using Avalonia.Controls;
using Avalonia.Styling;
using ValtaTro.Kiosk;
using ValtaTro.Mobile;
using ValtaTro.Mobile.ViewModels;
using ValtaTro.Mobile.Views;
using ValtaTro.Sync;
using Warehouse.Business.Entities;

namespace ValtaTro.App.Tests;

/// <summary>The jobs of the start: chooser, terminal database, first run, sign-in and the theme.</summary>
public class StartTests : AppTest
{
    [Fact]
    public void TheAppShowsTheChooser() => Run(() =>
    {
        Open();
        Assert.IsType<ChooserViewModel>(Main.Current);
        Assert.True(Find<ChooserView>().IsVisible);
        // The main view carries the "adaptive" class from the start.
        Assert.Contains("adaptive", Find<MainView>().Classes);
        return Task.CompletedTask;
    });

    [Fact]
    public void KioscoCreatesTheDatabaseAndGoesToFirstRunOrSignIn() => Run(async () =>
    {
        Open();
        Click("kiosk");
        // A new database has nothing to sell: the central screen offers to start without one.
        var central = await Until<AmbulanteViewModel>();
        // Choosing the kiosk creates its database file in the test folder and stores kiosk mode in
        // the settings.
        Assert.True(File.Exists(Path.Combine(Folder, "kiosco.db3")));
        Assert.Equal(MobileSettings.KioskMode, MobileSettings.Load().Mode);
        central.StartOfflineCommand.Execute(null);
        await Until<FirstRunViewModel>();
        Find<FirstRunView>();

        // Completing the first run is called directly, and ShowKiosk then reloads the login
        // screen, which must list only the new admin.
        FirstRun.Complete("Ana", "Bar Pepe");
        Main.ShowKiosk();
        var login = await Until<LoginViewModel>();
        Assert.Equal("Ana", Assert.Single(login.Users).Name);
    });

    [Fact]
    public void FirstRunCreatesTheAdminAndSignsIn() => Run(async () =>
    {
        Open();
        Main.ShowFirstRun();
        var firstRun = await Until<FirstRunViewModel>();
        Find<TextBox>("admin").Text = "Ana";
        // The company name is set on the view model, while the admin name goes through its text
        // box.
        firstRun.Company.Name = "Bar Pepe";
        Click("start");
        await Until<LoginPromoViewModel>();
        // The first run is marked done, its user is an administrator and the company record
        // carries the typed name.
        Assert.True(FirstRun.Done());
        Assert.Equal(UserAccessLevel.Administrator, User.GetByName("Ana").UserLevel);
        Assert.Equal("Bar Pepe", CompanyRecord.GetDefault().Name);
    });

    [Fact]
    public void SignInLoadsTheContextAdoptsTheShiftAndShowsThePromoToAFreeTill() => Run(async () =>
    {
        var admin = Prepare();
        var context = KioskContext.Load(admin);
        var shift = Shifts.Open(context.Location.Id, admin.Id, new());
        KioskItems.Create(new KioskItems.Fields("Pan", "PAN", "", "u", 1.2, 0.5, VATGroup.DefaultVATGroupId), KioskItems.EnsureGroup("Panadería").Id, "T");
        // The current shift id is reset to 0 after opening, so the check after sign-in proves that
        // the login adopted that shift.
        Shift.CURRENT_SHIFTID = 0;
        Open(s => s.Mode = MobileSettings.KioskMode);
        await Until<LoginViewModel>(); // the chooser resumed the till
        Click(ButtonSaying("Ana"));

        var promo = await Until<LoginPromoViewModel>();
        Assert.Equal(shift.Id, Shift.CURRENT_SHIFTID);
        // The licence for this device is evaluated as free, and signing in records a last-seen
        // time within the past minute.
        Assert.True(KioskLicense.Evaluate("test-device", DateTime.Now, false).IsFree);
        Assert.True(KioskLicense.LastSeen() > DateTime.Now.AddMinutes(-1));
        Click(ButtonSaying(promo.Card!.Button));
        // Host records the links the app opens instead of launching a browser, so the promo
        // button's link can be checked.
        Assert.StartsWith("https://www.synevik.cloud/valtatro", Assert.Single(Host.Opened));

        var sale = await Until<SaleViewModel>();
        Assert.Equal("Ana", sale.Context.User.Name);
        Assert.Equal(context.Location.Id, sale.Context.Location.Id);
        Assert.Equal("Pan", Assert.Single(sale.Catalog.Items).Name);
        Assert.Equal("Panadería", Assert.Single(sale.Catalog.Groups).Name);
    });

    [Fact]
    public void AUserWithoutSaleRightsIsRefused() => Run(async () =>
    {
        Prepare();
        var luis = new User { Name = "Luis", Code = "luis" };
        luis.CommitChanges();
        // The new user is given one restriction row for the sell permission before trying to sign
        // in.
        new UserRestriction(luis.Id, KioskPermissions.Sell, UserRestrictionState.Allow).CommitChanges();
        Open();
        Main.ShowLogin();
        await Until<LoginViewModel>();
        Click(ButtonSaying("Luis"));

        // The refusal shows as a busy screen with a back action, and that action returns to login.
        var refused = await Until<BusyViewModel>(b => b.HasBack);
        Assert.Equal(Tr.T("This user is not allowed to sell from a terminal."), refused.Message);
        Assert.True(Find<BusyView>().IsVisible);
        refused.BackCommand.Execute(null);
        await Until<LoginViewModel>();
    });

    [Fact]
    public void AMandatoryMinimumVersionBlocksSignIn() => Run(async () =>
    {
        Prepare();
        // Remembers a mandatory requirement of version 2.0, which must block sign-in with a busy
        // screen that has an action.
        MinimumTerminalVersion.Remember(new MinimumTerminalVersion.Requirement("2.0", true));
        Open();
        Main.ShowLogin();
        await Until<LoginViewModel>();
        Click(ButtonSaying("Ana"));

        var blocked = await Until<BusyViewModel>(b => b.HasAction);
        Assert.Contains("2.0", blocked.Message);
        Click(ButtonSaying(Tr.T("Download it")));
        // The download link is opened asynchronously, so this polls for up to 2 s, and the app
        // stays on the blocking screen afterwards.
        for (var i = 0; i < 100 && Host.Opened.Count == 0; i++) await Task.Delay(20);
        Assert.Equal(Host.PlatformDownloadUrl, Assert.Single(Host.Opened));
        Assert.IsType<BusyViewModel>(Main.Current);
    });

    [Fact]
    public void LeavingKioskModeReturnsToTheChooser() => Run(async () =>
    {
        Prepare();
        Open(s => s.Mode = MobileSettings.KioskMode);
        await Until<LoginViewModel>();
        Click("leave");
        Assert.Same(Main.Chooser, Main.Current);
        // Leaving kiosk mode stores an empty mode, so the next start shows the chooser.
        Assert.Equal(string.Empty, MobileSettings.Load().Mode);
    });

    [Fact]
    public void TheThemeTogglesAndIsRemembered() => Run(() =>
    {
        Open();
        // Holds the IsLight value from before the toggle, despite the variable's name.
        var dark = Theme.IsLight;
        Click("theme");
        Assert.NotEqual(dark, Theme.IsLight);
        Assert.Equal(Theme.IsLight ? ThemeVariant.Light : ThemeVariant.Dark, Application.Current!.RequestedThemeVariant);
        Assert.Equal(!Theme.IsLight, Main.Chooser.IsDark);
        Assert.Equal(Theme.IsLight, MobileSettings.Load().LightTheme);

        // Applying the saved settings stands for the next start, which must keep the toggled
        // theme.
        Theme.Apply(MobileSettings.Load()); // the next start
        Assert.NotEqual(dark, Theme.IsLight);
        // The second toggle returns the theme to where it was before the test.
        Click("theme");
        return Task.CompletedTask;
    });
}
