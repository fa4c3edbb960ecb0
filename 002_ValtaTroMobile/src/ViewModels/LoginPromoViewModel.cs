namespace ValtaTro.Mobile.ViewModels
{
    /// <summary>
    /// The licence promo beside the login — the current build's promo card.
    /// </summary>
    public class LoginPromoViewModel
    {
        public LoginPromoViewModel(PromoCardViewModel card, Action @continue, Action logout)
        {
            Card = card;
            ContinueCommand = new Command(@continue);
            LogoutCommand = new Command(logout);
        }

        public PromoCardViewModel? Card { get; init; }
        public Command? ContinueCommand { get; init; }
        public Command LogoutCommand { get; init; } = null!;
    }
}
