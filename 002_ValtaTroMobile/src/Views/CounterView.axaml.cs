using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ValtaTro.Mobile.ViewModels;

namespace ValtaTro.Mobile.Views;

/// <summary>
/// The counter. What a keyboard-wedge scanner types (fast, ended by Enter)
/// goes to the sale as a code, wherever the focus is.
/// </summary>
public partial class CounterView : UserControl
{
    public CounterView()
    {
        InitializeComponent();
        Adaptive.Watch(this);
        Styles.Add(InventoryView.SearchColours());
        AddHandler(TextInputEvent, OnText, RoutingStrategies.Tunnel);
        AddHandler(KeyDownEvent, OnKey, RoutingStrategies.Tunnel);
        // The counter holds the keyboard whenever it is shown, so that a scan finds it with nothing touched.
        Focusable = true;
        AttachedToVisualTree += (_, _) => Focus();
        // A sheet that closes takes the focus with it: the counter has it back.
        LostFocus += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            if (TopLevel.GetTopLevel(this)?.FocusManager is { } focus && focus.GetFocusedElement() is null) Focus();
        });
    }

    private void OnText(object? sender, TextInputEventArgs e)
    {
        if (DataContext is SaleViewModel sale && e.Text is { Length: > 0 } text)
            sale.ScanText(text, DateTime.Now);
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not SaleViewModel sale) return;
        if (sale.ScanEnter(DateTime.Now))
        {
            // El código no se queda escrito en la búsqueda.
            if (e.Source is TextBox box && box.Name == "search") sale.SearchText = string.Empty;
            e.Handled = true;
        }
    }
}
