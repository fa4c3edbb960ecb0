/*
 * Avalonia view whose constructor loads its markup, then passes itself to Adaptive.Watch.
 */
using Avalonia.Controls;

namespace ValtaTro.Mobile.Views;

public partial class AboutSyneVikView : UserControl
{
    public AboutSyneVikView()
    {
        InitializeComponent();
        Adaptive.Watch(this);
    }
}
