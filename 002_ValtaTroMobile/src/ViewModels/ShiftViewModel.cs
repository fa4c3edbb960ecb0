using ValtaTro.Kiosk;

namespace ValtaTro.Mobile.ViewModels;

/// <summary>
/// El turno de caja. Este paso trae su entrada (quién, qué sucursal, volver a
/// la venta, salir); abrir, movimientos y cierre llegan con su vista.
/// </summary>
public sealed class ShiftViewModel : ViewModelBase
{
    public ShiftViewModel(KioskContext context, Action back, Action logout, PromoLinks promos)
    {
        Context = context;
        Promos = promos;
        AlibroDeVentas = new Command(back);
        Salir = new Command(logout);
    }

    public KioskContext Context { get; }
    public PromoLinks Promos { get; }
    public Command AlibroDeVentas { get; }
    public Command Salir { get; }
    public string Usuario => Context.User.Name;
    public string Sucursal => Context.Location.Name;
}
