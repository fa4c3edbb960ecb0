using System.Globalization;
using Avalonia.Data.Converters;
using Warehouse.Business.Shifts;

namespace ValtaTro.Mobile.Views;

/// <summary>Converters of the shift screen.</summary>
public static class ShiftConverters
{
    /// <summary>A movement type with its direction: ↑ money in, ↓ money out.</summary>
    public static readonly IValueConverter MovementArrow = new FuncValueConverter<ShiftEntryType, string>(
        type => type is null ? string.Empty : (type.Income ? "↑ " : "↓ ") + type.Name);
}
