using Avalonia.Controls;

namespace ValtaTro.Mobile.Views;

/// <summary>The label printer's set-up (<see cref="ViewModels.LabelPrinterViewModel"/>).</summary>
public partial class LabelPrinterView : UserControl
{
    public LabelPrinterView()
    {
        InitializeComponent();
        Adaptive.Watch(this);
    }
}
