using Avalonia.Controls;

namespace ValtaTro.Mobile.Views;

/// <summary>The catalogue's items and their form (<see cref="ViewModels.ItemsViewModel"/>).</summary>
public partial class ItemsView : UserControl
{
    public ItemsView()
    {
        InitializeComponent();
        Adaptive.Watch(this);
    }
}
