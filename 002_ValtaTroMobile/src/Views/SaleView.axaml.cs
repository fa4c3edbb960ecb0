using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using ValtaTro.Mobile.ViewModels;

namespace ValtaTro.Mobile.Views;

/// <summary>
/// The sale-receipt finder of the returns screen. A barcode reader types the receipt's
/// number into the search box and ends with Enter, which searches.
/// </summary>
public partial class SaleView : UserControl
{
    public SaleView()
    {
        InitializeComponent();
        Adaptive.Watch(this);
    }

    private void OnQueryKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not ReturnsViewModel vm) return;
        vm.SearchCommand.Execute(null);
        e.Handled = true;
    }

    /// <summary>Scanning: the box is emptied and takes the focus, so the reader's number lands in it.</summary>
    private void OnScanTapped(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ReturnsViewModel vm) vm.Query = string.Empty;
        this.FindControl<TextBox>("QueryBox")?.Focus();
    }
}
