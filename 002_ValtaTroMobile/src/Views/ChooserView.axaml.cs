/*
 * Loads the chooser screen's markup, then passes it to Adaptive.Watch.
 */
using Avalonia.Controls;

namespace ValtaTro.Mobile.Views;

public partial class ChooserView : UserControl
{
    public ChooserView()
    {
        InitializeComponent();
        Adaptive.Watch(this);
    }
}
