/*
 * Estimates TSPL text size by treating the font as fixed-width, so width is the space character's
 * width times the text length. Width, height and line spacing are rescaled from 203 dots to the
 * given resolution and multiplied by the font scale.
 */
using Warehouse.Hardware.Labels.Enums;
using Warehouse.Hardware.Labels.Helpers;
using Warehouse.Hardware.Labels.Interfaces;
using Warehouse.Hardware.Labels.Interfaces.Services;
using Warehouse.Hardware.Labels.Models;

namespace Warehouse.Hardware.Labels.Services.Calculators
{
    public class TSPLTextSizeCalculator : ITextSizeCalculator
    {
        private readonly ushort resolution;
        private readonly float defaultResolution;

        public TSPLTextSizeCalculator(ushort resolution)
        {
            this.resolution = resolution;
            defaultResolution = 203f;
        }

        public ITextSize GetTextSize(string text, string family, int size, bool isBold, bool isItalic, bool isUnderlined, out int scale)
        {
            IFontCompare font = FontsProvider.GetFont(ELanguageTypes.TSPL, family, size);
            scale = font.Scale;
            // Example: a space width of 12, text "ABCDE", resolution 300 and scale 2 give 12 × 5 /
            // 203 × 300 × 2 ≈ 177.3. A null text throws when its Length is read.
            return new TextSizeModel(font.Font.GetCharacterWidth(' ') * text.Length / defaultResolution * resolution * font.Scale, font.Font.Height / defaultResolution * resolution * font.Scale, font.Font.LineSpace / defaultResolution * resolution * font.Scale);
        }
    }
}
