using ValtaTro.Kiosk;

namespace ValtaTro.Mobile.ViewModels;

/// <summary>
/// Devoluciones de ventas recientes. Este paso trae su entrada (contexto, volver
/// a la venta, salir); la búsqueda y el reembolso llegan con su vista.
/// </summary>
public sealed class ReturnsViewModel : ViewModelBase
{
    public ReturnsViewModel(KioskContext context, Action back, Action logout)
    {
        Context = context;
        BackCommand = new Command(back);
        LogoutCommand = new Command(logout);
    }

    public KioskContext Context { get; }
    public Command BackCommand { get; }
    public Command LogoutCommand { get; }
}
