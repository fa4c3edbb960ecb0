/*
 * Code-behind whose constructor only loads the matching XAML markup into this control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ValtaTro.Mobile.ViewModels;

namespace ValtaTro.Mobile.Views;

public partial class CompanyView : UserControl
{
    public CompanyView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
