using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ValtaTro.Mobile.ViewModels;

namespace ValtaTro.Mobile.Views;

public partial class AboutSyneVikView : UserControl
{
    public AboutSyneVikView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
