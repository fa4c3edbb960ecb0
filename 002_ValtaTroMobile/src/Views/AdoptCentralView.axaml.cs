using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ValtaTro.Mobile.Views;

/// <summary>
/// Pagina de adopcion del almacen local a un central.
/// </summary>
public partial class AdoptCentralView : UserControl
{
    public AdoptCentralView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
