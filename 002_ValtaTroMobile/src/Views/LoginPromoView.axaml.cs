/*
 * Loads the sign-in promo's markup, then passes it to Adaptive.Watch.
 */
using Avalonia.Controls;

namespace ValtaTro.Mobile.Views;

public partial class LoginPromoView : UserControl
{
    public LoginPromoView()
    {
        InitializeComponent();
        Adaptive.Watch(this);
    }
}
