/*
 * Loads the licence screen's markup and then hands it to Adaptive.Watch.
 */
using Avalonia.Controls;

namespace ValtaTro.Mobile.Views;

/// <summary>The licence screen (<see cref="ViewModels.LicenseViewModel"/>).</summary>
public partial class LicenseView : UserControl
{
    public LicenseView()
    {
        InitializeComponent();
        Adaptive.Watch(this);
    }
}
