/*
 * Builds period reports for the screen and sends the shown lines to the receipt printer, to
 * sharing as text, or to a CSV file through the platform host. Picking a report or a period
 * through the parameter commands stores the choice and reruns Show, which builds the lines off the
 * UI thread with Kiosk.Reports.Build and keeps them in shown and Lines. Print, Share and SaveCsv
 * all read from shown. Their commands are enabled only while there are lines and nothing is busy,
 * and the Busy setter makes them check again.
 */
using System.Collections.ObjectModel;
using System.Text;
using ValtaTro.Kiosk;
using ValtaTro.Kiosk.Devices;
using Warehouse.Business.Shifts;

namespace ValtaTro.Mobile.ViewModels;

/// <summary>
/// Los informes por período: se elige el informe y el período, se ve en la
/// pantalla, se imprime por la impresora de tickets, se comparte como texto o
/// se guarda como CSV por la plataforma.
/// </summary>
public sealed class ReportsViewModel : ViewModelBase
{
    private ReportOption report;
    private PeriodOption period;
    private string status = string.Empty;
    private bool busy;
    private List<ReportLine> shown = new();

    public ReportsViewModel(KioskContext context, Action back, Action logout, PromoLinks promos)
    {
        Context = context;
        Promos = promos;
        BackCommand = new Command(back);
        LogoutCommand = new Command(logout);
        // A parameter of any other type is ignored, so the current choice and lines stay as they
        // are.
        ReportCommand = new ParamCommand(p => { if (p is ReportOption r) { report = r; Show(); } });
        PeriodCommand = new ParamCommand(p => { if (p is PeriodOption o) { period = o; Show(); } });
        // All three share one condition. Because HasLines is not observed by the commands, they
        // are only rechecked when Busy changes.
        PrintCommand = new Command(Print, () => HasLines && !Busy);
        ShareCommand = new Command(Share, () => HasLines && !Busy);
        SaveCsvCommand = new Command(SaveCsv, () => HasLines && !Busy);
        Reports = Kiosk.Reports.All.Select(n => new ReportOption(n)).ToList();
        Periods = new[]
        {
            new PeriodOption(Tr.T("Today"), Kiosk.Reports.Period.Today),
            new PeriodOption(Tr.T("Yesterday"), Kiosk.Reports.Period.Yesterday),
            new PeriodOption(Tr.T("This week"), Kiosk.Reports.Period.ThisWeek),
            new PeriodOption(Tr.T("This month"), Kiosk.Reports.Period.ThisMonth),
        };
        // Starts on the first report and on Today. Kiosk.Reports.All must hold at least one name,
        // or this indexing throws.
        report = Reports[0];
        period = Periods[0];
        WatchTheme();
        ShowFooterPromo();
        Show();
    }

    public KioskContext Context { get; }
    public PromoLinks Promos { get; }
    public Command BackCommand { get; }
    public Command LogoutCommand { get; }
    public ParamCommand ReportCommand { get; }
    public ParamCommand PeriodCommand { get; }
    public Command PrintCommand { get; }
    public Command ShareCommand { get; }
    public Command SaveCsvCommand { get; }

    public IReadOnlyList<ReportOption> Reports { get; }
    public IReadOnlyList<PeriodOption> Periods { get; }
    public ReportOption Report => report;
    public string Title => report.Title;
    /// <summary>
    /// The stock report is labelled "Now" whatever period is picked. Every other report shows the
    /// label of the period built fresh by Make.
    /// </summary>
    public string PeriodText => report.Name == Kiosk.Reports.StockName ? Tr.T("Now") : period.Make().Label();

    public ObservableCollection<ReportLine> Lines { get; } = new();
    public bool HasLines => Lines.Count > 0;

    public string Status { get => status; private set { if (Set(ref status, value ?? string.Empty)) Raise(nameof(HasStatus)); } }
    public bool HasStatus => Status.Length > 0;

    public bool Busy
    {
        get => busy;
        private set { if (Set(ref busy, value)) Commands(); }
    }

    public PromoCardViewModel Promo { get; private set; }
    public bool HasPromo => Promo is not null;

    private void Commands()
    {
        PrintCommand.RaiseCanExecuteChanged();
        ShareCommand.RaiseCanExecuteChanged();
        SaveCsvCommand.RaiseCanExecuteChanged();
    }

    /// <summary>Arma el informe elegido sobre el período elegido.</summary>
    private async void Show()
    {
        // Only the chosen option is marked on, compared by reference, so the lists highlight
        // exactly one report and one period.
        foreach (var r in Reports) r.IsOn = ReferenceEquals(r, report);
        foreach (var p in Periods) p.IsOn = ReferenceEquals(p, period);
        Raise(nameof(Report));
        Raise(nameof(Title));
        Raise(nameof(PeriodText));
        Busy = true;
        Status = string.Empty;
        try
        {
            // The name and range are taken before the await so the finished build can be compared
            // with the choice made since.
            var name = report.Name;
            var range = period.Make();
            shown = await Task.Run(() => Kiosk.Reports.Build(name, Context, range));
            // If the user picked another report or period while this build ran, its lines are not
            // put on screen. The newer Show call fills them instead.
            if (name != report.Name || range != period.Make()) return; // otro pedido llegó mientras tanto
            Lines.Clear();
            foreach (var line in shown) Lines.Add(line);
            // An empty result is not an error: the list stays empty and the status says so.
            if (Lines.Count == 0) Status = Tr.T("Nothing in this period.");
        }
        catch (Exception ex)
        {
            Lines.Clear();
            Status = Tr.T("The report could not be made: ") + ex.GetBaseException().Message;
        }
        finally
        {
            // Setting Busy to false after the lines change is what makes the print, share and save
            // commands re-check HasLines.
            Raise(nameof(HasLines));
            Busy = false;
        }
    }

    private string Head => Title + " · " + PeriodText;

    /// <summary>
    /// The CSV name is the report name, a dash, the period's start day in yyyy-MM-dd form and .csv.
    /// </summary>
    private string FileName => report.Name + "-" + period.Make().From.ToString("yyyy-MM-dd") + ".csv";

    private async void Print()
    {
        Busy = true;
        try
        {
            // The lines, title and label are read on the UI thread before Task.Run, so the
            // background work does not touch view-model state.
            var lines = shown;
            var title = Title;
            var label = PeriodText;
            await Task.Run(() =>
            {
                var device = KioskDevices.Printer() ?? throw new InvalidOperationException(
                    Tr.T("There is no receipt printer set up (Central > Printer)."));
                // The text width is the printer's line width, but never below 24: a printer
                // reporting 20 gets 24, one reporting 42 gets 42.
                var text = Kiosk.Reports.ToText(lines, Math.Max(24, device.CharactersInLine));
                // The period label goes first, then the report text split into lines. The trailing
                // newline is trimmed so no blank line is printed at the end.
                KioskDevices.PrintText(device, new[] { label }.Concat(text.TrimEnd('\n').Split('\n')), title);
            });
            Status = Tr.T("{0} printed.", title);
        }
        catch (Exception ex)
        {
            Status = ex.GetBaseException().Message;
        }
        finally { Busy = false; }
    }

    private void Share()
    {
        var host = PlatformHost.Current;
        if (host is null) { Status = Tr.T("This device cannot share."); return; }
        // Shared text uses a fixed width of 40 characters, headed by the title and period.
        host.ShareText(Head + "\n" + Kiosk.Reports.ToText(shown, 40), Title);
    }

    private async void SaveCsv()
    {
        var host = PlatformHost.Current;
        if (host is null) { Status = Tr.T("This device cannot save files."); return; }
        Busy = true;
        try
        {
            var name = FileName;
            // The CSV is written as UTF-8 bytes. A false result from the host means nothing was
            // saved and is reported that way rather than as an error.
            var saved = await host.SaveFile(Encoding.UTF8.GetBytes(Kiosk.Reports.ToCsv(shown)), name);
            Status = saved ? Tr.T("Saved as {0}.", name) : Tr.T("The file was not saved.");
        }
        catch (Exception ex)
        {
            Status = ex.GetBaseException().Message;
        }
        finally { Busy = false; }
    }

    /// <summary>La tarjeta del pie de los informes, si a este terminal le toca.</summary>
    private void ShowFooterPromo()
    {
        // No card when there are no promo links or their audience visibility is None.
        if (Promos is null || Promos.Audience.Visibility == Promotions.Visibility.None) return;
        try
        {
            var pick = Promotions.Show(Promotions.ReportsFooter, PlatformHost.Current?.DeviceFingerprint ?? string.Empty, DateTime.Now);
            // Closing the card clears Promo and raises both properties, so the footer disappears.
            if (pick is not null)
                Promo = new PromoCardViewModel(pick, Promos, _ => { Promo = null; Raise(nameof(Promo)); Raise(nameof(HasPromo)); });
        }
        catch (Exception)
        {
            // Any failure while picking a card just leaves the footer without one.
            Promo = null;
        }
    }
}

/// <summary>Un informe de la lista.</summary>
public sealed class ReportOption : ViewModelBase
{
    private bool isOn;

    public ReportOption(string name) => Name = name;

    public string Name { get; }
    public string Title => Kiosk.Reports.Title(Name);
    public bool IsOn { get => isOn; set => Set(ref isOn, value); }
}

/// <summary>Un período: hoy, ayer, la semana, el mes.</summary>
public sealed class PeriodOption : ViewModelBase
{
    private bool isOn;

    public PeriodOption(string label, Func<Kiosk.Reports.Period> make)
    {
        Label = label;
        Make = make;
    }

    public string Label { get; }
    /// <summary>
    /// A factory, not a stored period, so each call works the range out at that moment.
    /// </summary>
    public Func<Kiosk.Reports.Period> Make { get; }
    public bool IsOn { get => isOn; set => Set(ref isOn, value); }
}
