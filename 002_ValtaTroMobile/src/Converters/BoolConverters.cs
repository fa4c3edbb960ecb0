/*
 * Two stateless Avalonia binding converters, each shared through a static Instance: one negates a
 * bool both ways, the other maps a bool to the strings Visible or Collapsed and back.
 */
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace ValtaTro.Mobile.Converters;

/// <summary>Invierte un bool.</summary>
public class InvertBoolConverter : IValueConverter
{
    public static readonly InvertBoolConverter Instance = new();

    /// <summary>
    /// Null or any non-bool counts as false, so it converts to true.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => !(value is true);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => !(value is true);
}

/// <summary>bool → Visible/Collapsed (y el inverso al volver).</summary>
public class BoolToVisibilityConverter : IValueConverter
{
    public static readonly BoolToVisibilityConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? "Visible" : "Collapsed";

    /// <summary>
    /// Only the exact string Visible maps back to true.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is "Visible";
}
