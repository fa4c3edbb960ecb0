using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace ValtaTro.Mobile;

/// <summary>
/// Bool de "seleccionado" → brush: el acento (theme Link) cuando es true, transparente
/// cuando no. Suple al ToggleButton:checked de Avalonia, que dibuja un recuadro gris
/// duro alrededor de la burbuja del selector.
/// </summary>
public sealed class ActiveBrush : IValueConverter
{
    public static readonly ActiveBrush Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not true)
            return Brushes.Transparent;

        object? res = null;
        Application.Current?.TryGetResource("Link", Application.Current.ActualThemeVariant, out res);
        return (res as IBrush) ?? Brushes.DodgerBlue;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
