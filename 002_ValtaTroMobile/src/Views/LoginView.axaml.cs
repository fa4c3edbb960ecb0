/*
 * Loads the sign-in screen's markup, then passes it to Adaptive.Watch.
 */
using Avalonia.Controls;

namespace ValtaTro.Mobile.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
        Adaptive.Watch(this);
    }
}
