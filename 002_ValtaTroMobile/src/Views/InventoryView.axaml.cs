using Avalonia.Controls;
using ValtaTro.Mobile.Localization;
using ValtaTro.Mobile.ViewModels;

namespace ValtaTro.Mobile.Views;

public partial class InventoryView : UserControl
{
    public InventoryView()
    {
        InitializeComponent();
        ((App)Avalonia.Application.Current!).Localization.PropertyChanged += (_, _) => Relabel();
    }

    protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLoaded(e);
        Localized.Apply(this);
    }

    private void Relabel() => Localized.Apply(this);

    private void SelectGroup(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is Control { Tag: GroupTile g } && DataContext is InventoryViewModel vm)
        {
            vm.SelectGroupCommand.Execute(g);
        }
    }
}
