using Avalonia.Controls;

namespace ValtaTro.Mobile.Views;

/// <summary>Picks the ticket's customer, or keys in a new one.</summary>
public partial class PartnerPickerView : UserControl
{
    public PartnerPickerView() => InitializeComponent();
}
