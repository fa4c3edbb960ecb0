using ValtaTro.Kiosk;

namespace ValtaTro.Mobile.ViewModels;

/// <summary>
/// Los informes por período. Este paso trae su entrada (contexto, volver a la
/// venta, salir, las tarjetas); ver, imprimir y exportar llegan con su vista.
/// </summary>
public sealed class ReportsViewModel : ViewModelBase
{
    public ReportsViewModel(KioskContext context, Action back, Action logout, PromoLinks promos)
    {
        Context = context;
        Promos = promos;
        BackCommand = new Command(back);
        LogoutCommand = new Command(logout);
    }

    public KioskContext Context { get; }
    public PromoLinks Promos { get; }
    public Command BackCommand { get; }
    public Command LogoutCommand { get; }
}
