/*
 * Loads the first-run screen's markup, then passes it to Adaptive.Watch.
 */
using Avalonia.Controls;

namespace ValtaTro.Mobile.Views;

public partial class FirstRunView : UserControl
{
    public FirstRunView()
    {
        InitializeComponent();
        Adaptive.Watch(this);
    }
}
