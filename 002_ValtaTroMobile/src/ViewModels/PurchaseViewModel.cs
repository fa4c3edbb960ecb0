using ValtaTro.Kiosk;

namespace ValtaTro.Mobile.ViewModels;

/// <summary>
/// Compras a proveedores. Este paso trae su entrada (contexto, volver a la
/// venta, salir, las tarjetas); proveedor, líneas y pago llegan con su vista.
/// </summary>
public sealed class PurchaseViewModel : ViewModelBase
{
    public PurchaseViewModel(KioskContext context, Action back, Action logout, Action? promoAction, PromoLinks promos)
    {
        Context = context;
        Promos = promos;
        GoToSaleCommand = new Command(back);
        LogoutCommand = new Command(logout);
        PromoCommand = new Command(() => promoAction?.Invoke(), () => promoAction is not null);
    }

    public KioskContext Context { get; }
    public PromoLinks Promos { get; }
    public Command GoToSaleCommand { get; }
    public Command LogoutCommand { get; }
    public Command PromoCommand { get; }
}
