using System.Collections.ObjectModel;
using ValtaTro.Kiosk;

namespace ValtaTro.Mobile.ViewModels;

/// <summary>
/// «Más de SyneVik»: las tarjetas de la página, la más pertinente primero.
/// Cada una abre su vínculo por la plataforma (o la pantalla que nombra); la
/// que se esconde sale de la lista.
/// </summary>
public sealed class AboutSyneVikViewModel : ViewModelBase
{
    private bool isLoading;
    private string statusText = string.Empty;

    public AboutSyneVikViewModel(Action back, Action logout, PromoLinks promos)
    {
        Promos = promos;
        GoToSaleCommand = new Command(back);
        LogoutCommand = new Command(logout);
        WatchTheme();
        Load();
    }

    public PromoLinks Promos { get; }
    public Command GoToSaleCommand { get; }
    public Command LogoutCommand { get; }

    public ObservableCollection<PromoCardViewModel> Cards { get; } = new();

    public bool IsLoading { get => isLoading; private set => Set(ref isLoading, value); }

    public string StatusText
    {
        get => statusText;
        private set { if (Set(ref statusText, value ?? string.Empty)) Raise(nameof(HasStatus)); }
    }

    public bool HasStatus => StatusText.Length > 0;

    private async void Load()
    {
        IsLoading = true;
        try
        {
            var fingerprint = PlatformHost.Current?.DeviceFingerprint ?? string.Empty;
            var picks = await Task.Run(() => Promotions.ForPage(fingerprint, DateTime.Now));
            Cards.Clear();
            if (Promos is not null)
                foreach (var pick in picks)
                    Cards.Add(new PromoCardViewModel(pick, Promos, card =>
                    {
                        // Escondida (o ya abierta una que no vuelve): fuera de la página.
                        if (Promotions.IsDismissed(pick.Card, DateTime.Now)) Cards.Remove(card);
                        StatusText = Cards.Count == 0 ? Tr.T("Nothing new from SyneVik right now.") : string.Empty;
                    }));
            StatusText = Cards.Count == 0 ? Tr.T("Nothing new from SyneVik right now.") : string.Empty;
        }
        catch (Exception ex)
        {
            StatusText = Tr.T("The news could not be read: ") + ex.GetBaseException().Message;
        }
        finally { IsLoading = false; }
    }
}
