using Avalonia.Controls;
using ValtaTro.Mobile.ViewModels;

namespace ValtaTro.Mobile.Views;

/// <summary>
/// Shows <see cref="MainViewModel.Current"/> through the view of its kind, with
/// the breakpoint classes of the window it is in. Once shown, the chooser goes
/// back to the device's last choice.
/// </summary>
public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();
        Adaptive.WatchTopLevel(this);
        AttachedToVisualTree += (_, _) =>
        {
            if (DataContext is MainViewModel main && ReferenceEquals(main.Current, main.Chooser))
                main.Chooser.Resume();
        };
    }
}
