/*
 * Loads the label template screen's markup and then hands the control to Adaptive.Watch.
 */
using Avalonia.Controls;

namespace ValtaTro.Mobile.Views;

/// <summary>The label templates (<see cref="ViewModels.LabelTemplateViewModel"/>).</summary>
public partial class LabelTemplateView : UserControl
{
    public LabelTemplateView()
    {
        InitializeComponent();
        Adaptive.Watch(this);
    }
}
