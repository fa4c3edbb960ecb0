/*
 * Lets a terminal that was set up without a central adopt one. Check probes the central with the
 * typed address and credentials, then either confirms that it knows this shop's code or fills
 * CentralCodes for UseCode to recode the shop. Adopt uploads either today's stock or the whole
 * history and calls the adopted callback only on success. The probe and the adoption run on pool
 * threads, and their progress lines reach the device log and, through the UI thread, Log. Busy
 * disables Back, Check and Adopt while either is running.
 */
using System.Collections.ObjectModel;
using ValtaTro.Kiosk;
using ValtaTro.Sync;

namespace ValtaTro.Mobile.ViewModels;

/// <summary>
/// Adoptar un central desde un terminal armado sin él: se chequean los locales
/// del central, el local de esta caja toma uno de sus códigos si hace falta, y
/// se sube el stock de hoy como inventario inicial o todo el historial.
/// </summary>
public sealed class AdoptCentralViewModel : ViewModelBase
{
    /// <summary>
    /// Passed to the adoption so it can work with this terminal's data.
    /// </summary>
    private readonly KioskContext context;
    /// <summary>
    /// Invoked only after an adoption whose outcome is Ok.
    /// </summary>
    private readonly Action adopted;
    private string status = string.Empty;
    private string detail = string.Empty;
    private string cloudUrl = string.Empty;
    private string user = string.Empty;
    private string password = string.Empty;
    private string localCodeText = string.Empty;
    private bool isHistory;
    private bool busy;

    public AdoptCentralViewModel(KioskContext context, Action back, Action adopted)
    {
        this.context = context;
        this.adopted = adopted;
        // Back, Check and Adopt are disabled while Busy. The mode and code commands have no such
        // guard.
        BackCommand = new Command(back, () => !Busy);
        CheckCommand = new Command(Check, () => !Busy);
        AdoptCommand = new Command(Adopt, () => !Busy);
        // Los dos botones eligen un modo: tocar el ya elegido lo deja elegido.
        StockModeCommand = new Command(() => { IsHistory = false; Raise(nameof(IsStockOnly)); });
        HistoryModeCommand = new Command(() => { IsHistory = true; Raise(nameof(IsHistory)); });
        // Any parameter that is not a string reaches UseCode as null.
        UseCodeCommand = new ParamCommand(p => UseCode(p as string));
        // A refusal from KioskSync becomes the opening status, but it does not disable any
        // command.
        var refusal = KioskSync.AdoptRefusal();
        Status = refusal ?? Tr.T("Write the central and check it.");
        LocalCodeText = Tr.T("This shop: {0}", KioskSync.LocalShopCode());
    }

    public Command BackCommand { get; }
    public Command CheckCommand { get; }
    public Command AdoptCommand { get; }
    public Command StockModeCommand { get; }
    public Command HistoryModeCommand { get; }
    public ParamCommand UseCodeCommand { get; }

    public string Status { get => status; private set => Set(ref status, value); }

    public string Detail
    {
        get => detail;
        private set { if (Set(ref detail, value)) Raise(nameof(HasDetail)); }
    }
    public bool HasDetail => Detail.Length > 0;

    public bool Busy
    {
        get => busy;
        private set
        {
            // CanExecuteChanged is raised only when the value really changes.
            if (!Set(ref busy, value)) return;
            BackCommand.RaiseCanExecuteChanged();
            CheckCommand.RaiseCanExecuteChanged();
            AdoptCommand.RaiseCanExecuteChanged();
        }
    }

    public string CloudUrl { get => cloudUrl; set => Set(ref cloudUrl, value ?? string.Empty); }
    public string User { get => user; set => Set(ref user, value ?? string.Empty); }
    public string Password { get => password; set => Set(ref password, value ?? string.Empty); }
    public string LocalCodeText { get => localCodeText; private set => Set(ref localCodeText, value); }

    /// <summary>Stock de hoy como inventario inicial (lo de siempre) o todo el historial.</summary>
    public bool IsHistory
    {
        get => isHistory;
        set { if (Set(ref isHistory, value)) Raise(nameof(IsStockOnly)); }
    }
    public bool IsStockOnly => !IsHistory;

    /// <summary>Los códigos del central se ofrecen cuando el de esta caja no está entre ellos.</summary>
    public bool OfferCodes => CentralCodes.Count > 0;
    public ObservableCollection<string> CentralCodes { get; } = new();
    public ObservableCollection<string> Log { get; } = new();

    private async void Check()
    {
        Busy = true;
        Detail = string.Empty;
        CentralCodes.Clear();
        try
        {
            // The inputs are copied on the UI thread, so the background probe sees fixed values
            // even if the user keeps typing.
            var (url, name, pw) = (CloudUrl, User, Password);
            var probe = await Task.Run(() => KioskSync.ProbeAsync(url, name, pw, Write));
            LocalCodeText = Tr.T("This shop: {0}", probe.LocalCode);
            // A probe error, a known code and an unknown code are the three outcomes. Central
            // codes are listed only for the unknown code.
            if (probe.Error is not null)
                Status = probe.Error;
            else if (probe.LocalCodeKnown)
                Status = Tr.T("The central knows this shop: it can be adopted.");
            else
            {
                Status = Tr.T("The central has no location «{0}»: use one of its codes.", probe.LocalCode);
                foreach (var code in probe.CentralCodes) CentralCodes.Add(code);
            }
            // The location count is shown whatever the status, including after a probe error.
            Detail = Tr.T("{0} locations in the central.", probe.CentralCodes.Count);
        }
        catch (Exception ex)
        {
            Status = ex.GetBaseException().Message;
        }
        finally
        {
            // OfferCodes is computed from CentralCodes, so it is raised by hand. Doing this in
            // finally refreshes it after a failure too, when the list was cleared at the start.
            Raise(nameof(OfferCodes));
            Busy = false;
        }
    }

    /// <summary>
    /// On success the shop code is read back, and the offered codes are cleared because the shop
    /// now matches one of them. A failure only sets Status and leaves the list in place.
    /// </summary>
    private void UseCode(string? code)
    {
        try
        {
            KioskSync.RecodeShop(code);
            LocalCodeText = Tr.T("This shop: {0}", KioskSync.LocalShopCode());
            Status = Tr.T("This shop now has the code {0}: adopt the central.", code);
            CentralCodes.Clear();
            Raise(nameof(OfferCodes));
        }
        catch (Exception ex)
        {
            Status = ex.GetBaseException().Message;
        }
    }

    private async void Adopt()
    {
        Busy = true;
        try
        {
            var (url, name, pw) = (CloudUrl, User, Password);
            // The stock-only choice maps to InitialStock and anything else to History.
            var mode = IsStockOnly ? SyncClient.AdoptMode.InitialStock : SyncClient.AdoptMode.History;
            var result = await Task.Run(() => KioskSync.AdoptAsync(url, name, pw, mode, context, Write));
            // The counts are shown even when the outcome failed.
            Detail = result.Counts.ToString();
            if (!result.Outcome.Ok)
            {
                Status = Tr.T("Not adopted: {0}", result.Outcome.Error);
                return;
            }
            Status = Tr.T("Adopted: this terminal now looks at {0}.", result.CloudUrl);
            adopted();
        }
        catch (Exception ex)
        {
            Status = Tr.T("Not adopted: {0}", ex.GetBaseException().Message);
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// Called from the background task: the log file is written right away, while the Log
    /// collection, which is bound to the view, is changed only through a post to the UI thread.
    /// </summary>
    private void Write(string line)
    {
        DeviceLog.Write("adopt", line);
        Avalonia.Threading.Dispatcher.UIThread.Post(() => Log.Add(line));
    }
}
