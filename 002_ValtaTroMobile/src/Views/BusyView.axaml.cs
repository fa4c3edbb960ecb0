using Avalonia.Controls;

namespace ValtaTro.Mobile.Views;

/// <summary>A wait or a stop: the message, and the way back or the one action it offers.</summary>
public partial class BusyView : UserControl
{
    public BusyView() => InitializeComponent();
}
