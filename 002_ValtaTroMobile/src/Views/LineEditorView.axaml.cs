using Avalonia.Controls;

namespace ValtaTro.Mobile.Views;

/// <summary>The line editor: quantity, discount and price on the pad, and the notes.</summary>
public partial class LineEditorView : UserControl
{
    public LineEditorView() => InitializeComponent();
}
