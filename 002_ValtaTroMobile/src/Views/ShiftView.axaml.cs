/*
 * Code-behind that builds the control's markup, then passes the control to Adaptive.Watch.
 */
namespace ValtaTro.Mobile.Views;

using Avalonia.Controls;

public partial class ShiftView : UserControl
{
    public ShiftView()
    {
        InitializeComponent();
        // Called after InitializeComponent, so the control tree already exists.
        Adaptive.Watch(this);
    }
}
