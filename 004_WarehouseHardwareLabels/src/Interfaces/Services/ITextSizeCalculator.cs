/*
 * Measures text in a given font and style, and returns through scale the font multiplier that the
 * measurement uses.
 */
using Warehouse.Hardware.Labels.Enums;
using Warehouse.Hardware.Labels.Interfaces;

namespace Warehouse.Hardware.Labels.Interfaces.Services
{
    public interface ITextSizeCalculator
    {
        ITextSize GetTextSize(string text, string family, int size, bool isBold, bool isItalic, bool isUnderlined, out int scale);
    }
}
