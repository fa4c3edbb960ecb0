using ValtaTro.Kiosk;

namespace ValtaTro.Mobile.ViewModels;

/// <summary>
/// Mermas y toma de inventario. Este paso trae su entrada (contexto, volver a
/// la venta, salir); los grupos, las líneas y el guardar llegan con su vista.
/// </summary>
public sealed class InventoryViewModel : ViewModelBase
{
    public InventoryViewModel(KioskContext context, Action back, Action logout, Action? promoAction)
    {
        Context = context;
        BackCommand = new Command(back);
        ExitCommand = new Command(logout);
        PromoCommand = new Command(() => promoAction?.Invoke(), () => promoAction is not null);
    }

    public KioskContext Context { get; }
    public Command BackCommand { get; }
    public Command ExitCommand { get; }
    public Command PromoCommand { get; }
}
