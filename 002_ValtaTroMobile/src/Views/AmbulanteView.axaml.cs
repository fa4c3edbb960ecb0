/*
 * Code-behind that only loads the view's XAML markup when constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ValtaTro.Mobile.Views;

public partial class AmbulanteView : UserControl
{
    public AmbulanteView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
