/*
 * Estimates the printed size of a text run for CPCL printers. It looks up the matching CPCL font
 * and sums per-character widths from the Arial_8pt table, scaled by a multiplier that depends on
 * the printer font size. It then converts width, height and line spacing from 203 dots to the
 * configured resolution and multiplies them by the font scale.
 */
using Warehouse.Hardware.Labels.Enums;
using Warehouse.Hardware.Labels.Helpers;
using Warehouse.Hardware.Labels.Interfaces;
using Warehouse.Hardware.Labels.Interfaces.Services;
using Warehouse.Hardware.Labels.Models;
using Warehouse.Hardware.Labels.Resources;

namespace Warehouse.Hardware.Labels.Services.Calculators
{
    public class CPCLTextSizeCalculator : ITextSizeCalculator
    {
        private readonly ushort resolution;

        public CPCLTextSizeCalculator(ushort resolution)
        {
            this.resolution = resolution;
        }

        public ITextSize GetTextSize(string text, string family, int size, bool isBold, bool isItalic, bool isUnderlined, out int scale)
        {
            IFontCompare font = FontsProvider.GetFont(ELanguageTypes.CPCL, family, size);
            float width = 0f;
            float multiply = 1f;
            // The multiplier is chosen by the printer font size. Sizes 4 to 6 keep 1, and any size
            // outside 0 to 6 throws NotImplementedException.
            switch (font.Font.PrinterFont.Size)
            {
                case 0:
                    multiply = 0.825f;
                    break;
                case 1:
                    multiply = 1.2625f;
                    break;
                case 2:
                    multiply = 1.3125f;
                    break;
                case 3:
                    multiply = 1.8125f;
                    break;
                case 4:
                case 5:
                case 6:
                    break;
                default:
                    throw new System.NotImplementedException();
            }

            foreach (char character in text)
            {
                // Characters not in the table count as 11, and empty text gives a width of 0.
                // Example: "Ab" at size 2 is (14 + 11) × 1.3125 = 32.8125.
                width += (FontsStorage.Arial_8pt.TryGetValue(character, out var value) ? value : 11) * multiply;
            }

            scale = font.Scale;
            // Continuing the example at resolution 300 and scale 1, the width is 32.8125 / 203 ×
            // 300 ≈ 48.5, which the int cast truncates to 48.
            return new TextSizeModel((int)(width / 203f * resolution * font.Scale), (int)(font.Font.Height / 203f * resolution * font.Scale), (int)(font.Font.LineSpace / 203f * resolution * font.Scale));
        }
    }
}
