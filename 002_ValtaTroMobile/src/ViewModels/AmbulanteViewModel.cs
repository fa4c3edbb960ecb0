/*
 * Backs the central screen. It loads the terminal's saved central, user and location codes, or a
 * preset's, and learns whether the central may be changed, adopted or left behind. Loading and
 * syncing run on a background task while Busy is set, and Busy gates the sync, offline and adopt
 * commands. Before syncing, it asks KioskSync whether the new address is refused or is a change of
 * central. A change needs a second Sync touch, held in confirmReplace until the address is edited
 * or a sync runs. Continue opens only after a successful sync with a ready database.
 */
using ValtaTro.Kiosk;
using ValtaTro.Sync;

namespace ValtaTro.Mobile.ViewModels;

/// <summary>
/// La pantalla del central: a qué central mira este terminal, con qué usuario
/// y qué códigos de local; sincroniza (subir lo pendiente y bajar el catálogo)
/// y sigue. Sin central se puede empezar sin red (el primer arranque) o, con
/// el terminal ya armado sin central, adoptar uno.
/// </summary>
public sealed class AmbulanteViewModel : ViewModelBase
{
    /// <summary>
    /// Null when the screen was opened with no way to start without a network; CanStartOffline
    /// reads it.
    /// </summary>
    private readonly Action? startOffline;
    private string status = string.Empty;
    private string cloudUrl = string.Empty;
    private string user = string.Empty;
    private string password = string.Empty;
    private string locationCodes = string.Empty;
    private string lightMinutes = string.Empty;
    private string countsText = string.Empty;
    private string adminUrl = string.Empty;
    private bool adminAsKiosk;
    private bool canChangeCentral = true;
    private bool canContinue;
    private bool canAdopt;
    private bool busy;
    /// <summary>
    /// Set by a first Sync touch that would change the central. It is cleared when CloudUrl changes
    /// or after RunAsync returns, so a confirmation only holds for the address it was given for.
    /// </summary>
    private bool confirmReplace;

    public AmbulanteViewModel(Action back, Action? after, Preset? preset, Action? startOffline, Action adopt,
                              Action<DeviceKind> setUpDevice)
    {
        this.startOffline = startOffline;
        BackCommand = new Command(back);
        // The sync, offline and adopt commands are disabled while Busy; the Busy setter raises
        // their CanExecuteChanged so bound buttons refresh.
        SyncCommand = new Command(Sync, () => !Busy);
        ContinueCommand = new Command(after ?? back);
        StartOfflineCommand = new Command(StartOffline, () => CanStartOffline && !Busy);
        AdoptCommand = new Command(() => adopt(), () => CanAdopt && !Busy);
        AdminCommand = new Command(() => PlatformHost.Current?.OpenWeb(AdminUrl, AdminAsKiosk));
        SetUpDeviceCommand = new ParamCommand(p => { if (p is DeviceKind kind) setUpDevice(kind); });
        // A preset is written straight into the fields, with no notifications. LoadAsync then
        // leaves the address, user and location codes as the preset gave them.
        if (preset is not null)
        {
            cloudUrl = preset.CloudUrl;
            user = preset.User;
            password = preset.Password;
            locationCodes = preset.LocationCodes;
        }
        // Not awaited: the constructor returns at once, and Busy stays true until the load
        // finishes.
        _ = LoadAsync(preset);
    }

    public Command BackCommand { get; }
    public Command SyncCommand { get; }
    public Command ContinueCommand { get; }
    public Command StartOfflineCommand { get; }
    public Command AdoptCommand { get; }
    public Command AdminCommand { get; }
    public ParamCommand SetUpDeviceCommand { get; }

    // La parte «Impresora»: se oculta solo si al usuario que entró le niegan los dispositivos.
    public bool CanSetUpDevices => KioskPermissions.Can(KioskPermissions.Devices);

    public UpdateBannerViewModel Update { get; } = new();
    public SyneVikNewsViewModel News { get; } = new();
    public CompanyViewModel Company { get; } = new();

    public string Status { get => status; private set => Set(ref status, value); }

    public string CloudUrl
    {
        get => cloudUrl;
        set
        {
            // Editing the address withdraws any pending confirmation to replace the central, and
            // refreshes CanAdmin, which is derived from it.
            if (!Set(ref cloudUrl, value ?? string.Empty)) return;
            confirmReplace = false;
            Raise(nameof(CanAdmin));
        }
    }

    public bool CanChangeCentral { get => canChangeCentral; private set => Set(ref canChangeCentral, value); }
    public string User { get => user; set => Set(ref user, value ?? string.Empty); }
    public string Password { get => password; set => Set(ref password, value ?? string.Empty); }
    public string LocationCodes { get => locationCodes; set => Set(ref locationCodes, value ?? string.Empty); }
    public string LightMinutes { get => lightMinutes; private set => Set(ref lightMinutes, value); }
    public string CountsText { get => countsText; private set => Set(ref countsText, value); }

    public bool CanContinue { get => canContinue; private set => Set(ref canContinue, value); }
    public bool CanStartOffline => startOffline is not null;

    public bool CanAdopt
    {
        get => canAdopt;
        // Only a real change notifies the adopt command, so its button state follows CanAdopt.
        private set { if (Set(ref canAdopt, value)) AdoptCommand.RaiseCanExecuteChanged(); }
    }

    public bool Busy
    {
        get => busy;
        private set
        {
            if (!Set(ref busy, value)) return;
            SyncCommand.RaiseCanExecuteChanged();
            StartOfflineCommand.RaiseCanExecuteChanged();
            AdoptCommand.RaiseCanExecuteChanged();
        }
    }

    // La web del central, para quien lo administra.
    public bool CanAdmin => KioskSync.NormalizeUrl(CloudUrl).Length > 0;
    public string AdminUrl { get => adminUrl; set => Set(ref adminUrl, value ?? string.Empty); }
    public bool AdminAsKiosk { get => adminAsKiosk; set => Set(ref adminAsKiosk, value); }

    private async Task LoadAsync(Preset? preset)
    {
        Busy = true;
        try
        {
            // The database work runs off the calling thread; its results come back as one tuple
            // and are set on the properties afterwards.
            var state = await Task.Run(() =>
            {
                TerminalDatabase.EnsureOpen();
                var saved = StationSettings.Load();
                var savedUrl = saved.UrlCloud ?? string.Empty;
                // With no saved central there is nothing to refuse. Otherwise, pending operations,
                // pending shifts or an open shift may make KioskSync refuse a change, and that
                // text becomes the status.
                var refused = savedUrl.Length == 0
                    ? null
                    : KioskSync.CentralChangeRefusal(SyncClient.PendingOperations(), SyncClient.PendingShifts(),
                                                     SyncClient.AnyOpenShift(), savedUrl);
                return (saved, refused, KioskSync.LightPassMinutes, KioskDatabase.Counts(),
                        KioskDatabase.IsReady(), KioskSync.AdoptRefusal());
            });
            var (saved, refused, minutes, counts, ready, adoptRefusal) = state;
            if (preset is null)
            {
                // Only the address, user and location codes come from the saved settings; the
                // password field is left as it is.
                CloudUrl = saved.UrlCloud ?? string.Empty;
                User = saved.UrlCloudUser ?? string.Empty;
                LocationCodes = saved.EntityCodeOnImortExport ?? string.Empty;
            }
            AdminUrl = KioskSync.NormalizeUrl(CloudUrl);
            // A refusal locks the central field and also replaces the usual status line below.
            CanChangeCentral = refused is null;
            LightMinutes = Tr.T("Between syncs the terminal checks the central every {0} minutes.", minutes);
            CountsText = counts.ToString();
            CanContinue = ready;
            CanAdopt = adoptRefusal is null;
            Status = refused
                     ?? (string.IsNullOrEmpty(saved.UrlCloud)
                         ? Tr.T("This terminal has no central yet.")
                         : Tr.T("This terminal looks at {0}.", saved.UrlCloud));
        }
        catch (Exception ex)
        {
            Status = Tr.T("The terminal database could not be read: ") + ex.GetBaseException().Message;
        }
        finally
        {
            Busy = false;
        }
    }

    private async void Sync()
    {
        var url = KioskSync.NormalizeUrl(CloudUrl);
        // An address that normalizes to empty stops here, before Busy is set.
        if (url.Length == 0)
        {
            Status = Tr.T("Write the address of the central.");
            return;
        }
        Busy = true;
        try
        {
            var change = await Task.Run(() => KioskSync.CheckCentralChange(url));
            if (change.Refused is not null)
            {
                Status = change.Refused;
                return;
            }
            // Cambiar de central vacía la base local: se pide un segundo toque.
            if (change.Changes && !confirmReplace)
            {
                // For example, the saved central is A and the typed one is B. The first touch only
                // sets this flag and warns. A second touch, with B unchanged, reaches RunAsync
                // with replace set to true.
                confirmReplace = true;
                Status = Tr.T("This terminal looks at {0}. Changing the central erases its local database: touch Sync again to confirm.",
                              change.SavedUrl);
                return;
            }
            Status = Tr.T("Syncing with {0}...", url);
            // The bound values are copied before the background task, so edits made during the
            // sync do not reach it.
            var (name, pw, codes, replace) = (User, Password, LocationCodes, confirmReplace);
            var result = await Task.Run(() => KioskSync.RunAsync(url, name, pw, codes, Log, default, replace));
            // Reset once RunAsync returns, whatever its outcome, so any later change of central
            // needs a new confirmation.
            confirmReplace = false;
            CountsText = result.Counts.ToString();
            var (ready, adoptRefusal) = await Task.Run(() => (KioskDatabase.IsReady(), KioskSync.AdoptRefusal()));
            // A successful sync still leaves Continue off until the database reports itself ready.
            CanContinue = result.Outcome.Ok && ready;
            CanAdopt = adoptRefusal is null;
            AdminUrl = result.CloudUrl;
            Status = result.Outcome.Ok
                ? Tr.T("Synced with {0}: {1} operations up.", result.CloudUrl, result.Outcome.Operations)
                : Tr.T("Sync failed: {0}", result.Outcome.Error);
        }
        catch (Exception ex)
        {
            Status = Tr.T("Sync failed: {0}", ex.GetBaseException().Message);
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>Sin red: los tres datos de la empresa quedan guardados para el primer arranque.</summary>
    private void StartOffline()
    {
        // A blank company name skips saving and still starts offline; a filled one is saved first,
        // and a false result from Save keeps the screen open.
        if (Company.HasName && !Company.Save()) return;
        startOffline?.Invoke();
    }

    /// <summary>
    /// Sync progress lines are written to the device log under the central channel.
    /// </summary>
    private static void Log(string line) => DeviceLog.Write("central", line);
}
