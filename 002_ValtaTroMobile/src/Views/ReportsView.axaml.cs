/*
 * Loads the reports screen's markup and then hands it to Adaptive.Watch.
 */
using Avalonia.Controls;

namespace ValtaTro.Mobile.Views;

/// <summary>The reports screen (<see cref="ViewModels.ReportsViewModel"/>).</summary>
public partial class ReportsView : UserControl
{
    public ReportsView()
    {
        InitializeComponent();
        Adaptive.Watch(this);
    }
}
