namespace ValtaTro.Mobile.ViewModels;

/// <summary>
/// «Más de SyneVik». Este paso trae su entrada (volver a la venta, salir, los
/// vínculos de las tarjetas); la lista de tarjetas llega con su vista.
/// </summary>
public sealed class AboutSyneVikViewModel : ViewModelBase
{
    public AboutSyneVikViewModel(Action back, Action logout, PromoLinks promos)
    {
        Promos = promos;
        GoToSaleCommand = new Command(back);
        LogoutCommand = new Command(logout);
    }

    public PromoLinks Promos { get; }
    public Command GoToSaleCommand { get; }
    public Command LogoutCommand { get; }
}
