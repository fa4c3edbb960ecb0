using Avalonia.Controls;

namespace ValtaTro.Mobile.Views;

/// <summary>A SyneVik card, shown on the sign-in promo and the pages that list cards.</summary>
public partial class PromoCard : UserControl
{
    public PromoCard() => InitializeComponent();
}
