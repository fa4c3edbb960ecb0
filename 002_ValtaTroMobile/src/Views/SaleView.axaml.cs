using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ValtaTro.Kiosk.Services;
using ValtaTro.Kiosk.ViewModels;

namespace ValtaTro.Mobile.Views;

public partial class SaleView : UserControl
{
    internal static readonly FuncDataTemplate<object> TileTemplate = new((_, _) =>
    {
        var glyphText = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        glyphText.Classes.Add("gink");
        glyphText.Bind(TextBlock.TextProperty, new Binding("Glyph"));

        var glyph = new Border
        {
            CornerRadius = new CornerRadius(8),
            Width = 40,
            Height = 40,
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = glyphText
        };
        glyph.Classes.Add("gglyph");

        var label = new TextBlock
        {
            FontSize = 13,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        label.Classes.Add("gink");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));

        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(glyph);
        stack.Children.Add(label);

        var tile = new Border
        {
            CornerRadius = new CornerRadius(HoldTolerance),
            Padding = new Thickness(10, 14),
            Child = stack
        };
        tile.Classes.Add("gtile");
        return tile;
    });

    private static string Fmt(string iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return "";
        if (DateTime.TryParse(iso, out var dt)) return dt.ToString("dd/MM  HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        return iso.Replace('T', ' ');
    }
}
