/*
 * Collects an administrator name and the company's three fields, then completes the first run on a
 * pool thread after making sure the database is open. The user that FirstRun.Complete returns is
 * handed to done. While this runs, Busy disables both Start and the switch to the central screen.
 * Any failure shows its base message in Error and keeps the screen open.
 */
using ValtaTro.Kiosk;
using Warehouse.Business.Entities;

namespace ValtaTro.Mobile.ViewModels;

/// <summary>
/// El primer arranque sin central: el administrador y los tres datos de la
/// empresa. Deja la marca firstrun.done y entra a vender como el administrador.
/// </summary>
public sealed class FirstRunViewModel : ViewModelBase
{
    private readonly Action<User> done;
    private string adminName = string.Empty;
    private string error = string.Empty;
    private bool busy;

    public FirstRunViewModel(Action<User> done, Action central)
    {
        this.done = done;
        StartCommand = new Command(Start, () => !Busy);
        CentralCommand = new Command(central, () => !Busy);
    }

    public string AdminName { get => adminName; set => Set(ref adminName, value ?? string.Empty); }

    public CompanyViewModel Company { get; } = new();

    public string Error
    {
        get => error;
        private set { if (Set(ref error, value)) Raise(nameof(HasError)); }
    }
    public bool HasError => Error.Length > 0;

    public bool Busy
    {
        get => busy;
        private set
        {
            if (!Set(ref busy, value)) return;
            StartCommand.RaiseCanExecuteChanged();
            CentralCommand.RaiseCanExecuteChanged();
        }
    }

    public Command StartCommand { get; }
    public Command CentralCommand { get; }

    private async void Start()
    {
        Error = string.Empty;
        Busy = true;
        try
        {
            // The values are copied on the UI thread before the background work starts.
            var (name, company, address, city) = (AdminName, Company.Name, Company.Address, Company.City);
            var admin = await Task.Run(() =>
            {
                TerminalDatabase.EnsureOpen();
                // The company fields go straight to FirstRun.Complete rather than through the Save
                // method of CompanyViewModel.
                return FirstRun.Complete(name, company, address, city);
            });
            // Runs back on the calling context, so the done callback can navigate.
            done(admin);
        }
        catch (Exception ex)
        {
            Error = ex.GetBaseException().Message;
        }
        finally
        {
            Busy = false;
        }
    }
}
