using Avalonia.Controls;

namespace ValtaTro.Mobile.Views;

/// <summary>The dining rooms and their tables: free, or open with their total.</summary>
public partial class TablesView : UserControl
{
    public TablesView()
    {
        InitializeComponent();
        Adaptive.Watch(this);
    }
}
