using Avalonia.Controls;

namespace ValtaTro.Mobile.Views;

/// <summary>The count of one currency (a <see cref="ViewModels.CountRow"/>) on the shift screen.</summary>
public partial class MoneyCell : UserControl
{
    public MoneyCell() => InitializeComponent();
}
