using Avalonia.Controls;
using ValtaTro.Mobile.ViewModels;

namespace ValtaTro.Mobile.Views;

public partial class InventoryView : UserControl
{
    public InventoryView()
    {
        InitializeComponent();
        Adaptive.Watch(this);
    }

    private void SelectGroup(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is Control { Tag: GroupTile g } && DataContext is InventoryViewModel vm)
        {
            vm.SelectGroupCommand.Execute(g);
        }
    }
}
