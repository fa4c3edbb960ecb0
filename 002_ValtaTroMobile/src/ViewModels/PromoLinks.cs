using ValtaTro.Kiosk;

namespace ValtaTro.Mobile.ViewModels;

/// <summary>
/// Lo que las tarjetas de SyneVik pueden abrir dentro de la app, y si este
/// terminal puede esconderlas (según su licencia, su central y el interruptor).
/// </summary>
public sealed class PromoLinks
{
    public PromoLinks(Promotions.Audience audience, Action? adoptCentral, Action about, Action license)
    {
        Audience = audience;
        AdoptCentral = adoptCentral;
        About = about;
        License = license;
    }

    public Promotions.Audience Audience { get; }

    /// <summary>Un terminal libre ve todas las tarjetas y no esconde ninguna.</summary>
    public bool CanHide => Audience.CanHide;

    /// <summary>Null con central: ya mira a uno.</summary>
    public Action? AdoptCentral { get; }
    public Action About { get; }
    public Action License { get; }
}
