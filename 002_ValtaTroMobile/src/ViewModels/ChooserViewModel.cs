using System.Collections.ObjectModel;

namespace ValtaTro.Mobile.ViewModels;

/// <summary>
/// La primera pantalla: cómo trabaja este equipo. Puesto abre la venta web del
/// local (URL y PIN); kiosco es la caja con su propia base; demo prueba contra
/// un central de prueba. La última elección vuelve sola al arrancar.
/// </summary>
public sealed class ChooserViewModel : ViewModelBase
{
    private readonly MobileSettings settings;
    private string url;
    private bool pin;
    private string error = string.Empty;
    private CustomerScreen selectedScreen;
    private bool resumed;

    public ChooserViewModel(MobileSettings settings, Action showDemo, Action showKiosk)
    {
        this.settings = settings;
        url = settings.Url;
        pin = settings.Pin;
        PuestoCommand = new Command(OpenPuesto);
        KioskCommand = new Command(showKiosk);
        DemoCommand = new Command(showDemo);
        foreach (var screen in PlatformHost.Current?.ListCustomerScreens() ?? Array.Empty<CustomerScreen>())
            Screens.Add(screen);
        selectedScreen = Screens.FirstOrDefault(s => s.Id == settings.CustomerDisplayId);
        WatchTheme();
    }

    /// <summary>La instalación liviana solo abre puestos.</summary>
    public bool OnlyPuesto => AppFlavor.PuestoOnly;
    public bool CanKiosk => !AppFlavor.PuestoOnly;

    public string Url { get => url; set => Set(ref url, value); }
    public bool Pin { get => pin; set => Set(ref pin, value); }

    public string Error
    {
        get => error;
        private set { if (Set(ref error, value)) Raise(nameof(HasError)); }
    }
    public bool HasError => Error.Length > 0;

    public Command PuestoCommand { get; }
    public Command KioskCommand { get; }
    public Command DemoCommand { get; }

    // ventana al cliente: en qué pantalla se ve el carrito
    public ObservableCollection<CustomerScreen> Screens { get; } = new();
    public bool HasScreens => Screens.Count > 1 && !AppFlavor.PuestoOnly;

    public bool CustomerScreen
    {
        get => settings.CustomerScreen;
        set
        {
            if (settings.CustomerScreen == value) return;
            settings.CustomerScreen = value;
            SaveScreen();
            Raise(nameof(CustomerScreen));
        }
    }

    public CustomerScreen SelectedScreen
    {
        get => selectedScreen;
        set
        {
            if (!Set(ref selectedScreen, value)) return;
            settings.CustomerDisplayId = value?.Id ?? string.Empty;
            SaveScreen();
        }
    }

    /// <summary>
    /// Al arrancar vuelve a la última elección: el kiosco entra directo, el
    /// puesto reabre su página. Una sola vez: volver al menú lo deja quieto.
    /// </summary>
    public void Resume()
    {
        if (resumed) return;
        resumed = true;
        if (settings.IsKiosk && !AppFlavor.PuestoOnly) KioskCommand.Execute(null);
        else if (settings.IsPuesto) PlatformHost.Current?.OpenPuesto(settings.Url, settings.Pin);
    }

    private void OpenPuesto()
    {
        var normalized = MobileSettings.NormalizeUrl(Url);
        if (normalized.Length == 0)
        {
            Error = Tr.T("Write the address of the shop's web sale.");
            return;
        }
        Error = string.Empty;
        Url = normalized;
        settings.Url = normalized;
        settings.Pin = Pin;
        settings.Mode = MobileSettings.PuestoMode;
        settings.Save();
        PlatformHost.Current?.OpenPuesto(normalized, Pin);
    }

    private void SaveScreen()
    {
        try { settings.Save(); } catch (Exception ex) { Error = ex.GetBaseException().Message; }
        CustomerDisplay.Instance?.Start(string.Empty);
    }
}
