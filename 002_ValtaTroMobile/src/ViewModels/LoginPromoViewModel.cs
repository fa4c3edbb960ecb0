namespace ValtaTro.Mobile.ViewModels
{
    /// <summary>
    /// The licence promo beside the login — the current build's promo card.
    /// </summary>
    public class LoginPromoViewModel
    {
        public PromoCardViewModel? Card { get; init; }
        public Command? ContinueCommand { get; init; }
        public Command LogoutCommand { get; init; } = null!;
    }
}
