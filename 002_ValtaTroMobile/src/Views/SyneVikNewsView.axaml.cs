using Avalonia.Controls;

namespace ValtaTro.Mobile.Views;

/// <summary>
/// Tablero de tarjetas de novedades y ofertas.
/// </summary>
public partial class SyneVikNewsView : UserControl
{
    public SyneVikNewsView()
    {
        InitializeComponent();
    }
}
