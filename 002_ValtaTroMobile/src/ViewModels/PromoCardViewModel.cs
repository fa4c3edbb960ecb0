using ValtaTro.Kiosk;

namespace ValtaTro.Mobile.ViewModels;

/// <summary>
/// Una tarjeta de SyneVik: su título, su línea y su botón. El botón abre su
/// vínculo (la web, WhatsApp) o la pantalla de la app que nombra (adoptar un
/// central, la licencia); esconderla solo se puede donde la licencia lo deja.
/// </summary>
public sealed class PromoCardViewModel : ViewModelBase
{
    private readonly Promotions.Pick pick;
    private readonly PromoLinks links;
    private readonly Action<PromoCardViewModel> done;

    public PromoCardViewModel(Promotions.Pick pick, PromoLinks links, Action<PromoCardViewModel> done)
    {
        this.pick = pick;
        this.links = links;
        this.done = done;
        OpenCommand = new Command(Open);
        HideCommand = new Command(Hide, () => CanHide);
    }

    public string Title => pick.Title;
    public string Line => pick.Line;
    public bool HasLine => Line.Length > 0;
    public string Button => pick.Button;
    public string Link => pick.Link;

    public bool CanHide => links.CanHide;

    public Command OpenCommand { get; }
    public Command HideCommand { get; }

    private void Open()
    {
        Promotions.Tapped(pick, DateTime.Now);
        switch (pick.Action)
        {
            case Promotions.Action.AdoptCentral:
                links.AdoptCentral?.Invoke();
                return;
            case Promotions.Action.License:
                links.License();
                return;
        }
        // Lo que sale de la app solo sale a los sitios permitidos.
        if (!Promotions.IsAllowedLink(Link)) return;
        if (pick.Action == Promotions.Action.OpenWeb) PlatformHost.Current?.OpenWeb(Link, false);
        else PlatformHost.Current?.OpenLink(Link);
        done(this);
    }

    private void Hide()
    {
        if (!CanHide) return;
        Promotions.Dismiss(pick.Card);
        done(this);
    }
}
