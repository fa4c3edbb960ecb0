using Avalonia.Controls;

namespace ValtaTro.Mobile.Views;

/// <summary>Which sent lines of the table go to another one.</summary>
public partial class SplitView : UserControl
{
    public SplitView() => InitializeComponent();
}
