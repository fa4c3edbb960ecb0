using Warehouse.Business.Labels;

namespace ValtaTro.Kiosk.Labels;

/// <summary>The labels the kiosk prints by itself.</summary>
public static class KioskLabels
{
    /// <summary>A 50 x 30 mm test label: a name, a price, an EAN-13 barcode and a frame.</summary>
    public static LabelDefinition Sample() => new()
    {
        Width = 50,
        Height = 30,
        Elements =
        {
            new LabelElement { Type = "rect", X = 1, Y = 1, Width = 48, Height = 28, StrokeWidth = 0.3 },
            new LabelElement { Type = "text", X = 3, Y = 3, Width = 44, Height = 7, Text = "ValtaTro: Áéíóú ñÑ", FontSize = 8 },
            new LabelElement { Type = "price", X = 3, Y = 10, Width = 44, Height = 6, Text = "1.234,56", FontSize = 12, Align = "right" },
            new LabelElement { Type = "barcode", X = 3, Y = 17, Width = 40, Height = 9, Text = "8412345678905", Symbology = Symbology.EAN13, ShowText = true }
        }
    };
}
