using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;

namespace ValtaTro.Mobile.Views;

/// <summary>The waste and stock-taking screen (<see cref="ViewModels.InventoryViewModel"/>).</summary>
public partial class InventoryView : UserControl
{
    public InventoryView()
    {
        InitializeComponent();
        Adaptive.Watch(this);
        Styles.Add(SearchColours());
    }

    /// <summary>A search box's pointer-over and focus colours, the palette's own (the counter's box takes them too).</summary>
    internal static Style SearchColours()
    {
        // The palette's brushes live in its theme dictionaries, which a static resource of the
        // view's styles does not reach: they are read here for each theme, so the box follows a toggle.
        var search = new Style(x => x.OfType<TextBox>().Class("search"));
        foreach (var theme in new[] { ThemeVariant.Light, ThemeVariant.Dark })
        {
            // A fresh dictionary per theme keeps the two sets apart.
            var colours = new ResourceDictionary();
            // Keys whose palette brush cannot be found, or with no running application, are left
            // out, so the text box keeps its own theme value for them.
            foreach (var (key, from) in new[]
                     {
                         ("TextControlPlaceholderForeground", "AppTextPlaceholder"),
                         ("TextControlPlaceholderForegroundPointerOver", "AppTextPlaceholder"),
                         ("TextControlPlaceholderForegroundFocused", "AppTextPlaceholder"),
                         ("TextControlForegroundPointerOver", "SearchInk"),
                         ("TextControlForegroundFocused", "SearchInk"),
                         ("TextControlBackgroundPointerOver", "SearchBg"),
                         ("TextControlBackgroundFocused", "SearchBg"),
                     })
                if (Application.Current?.FindResource(theme, from) is { } brush)
                    colours[key] = brush;
            // Keyed by variant, so the box's resources resolve to the light or dark set at lookup
            // time and change when the theme toggles.
            search.Resources.ThemeDictionaries[theme] = colours;
        }
        return search;
    }
}
