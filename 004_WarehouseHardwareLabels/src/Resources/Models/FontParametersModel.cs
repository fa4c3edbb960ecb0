/*
 * Holds a printer font paired with an OS font plus line metrics, and answers per-character widths
 * from an override table that falls back to a default width. Equality and hashing look only at the
 * printer font's family and size, so two instances that differ in any other field still count as
 * equal and share a hash.
 */
using System.Collections.Generic;

namespace Warehouse.Hardware.Labels.Resources.Models
{
    public class FontParametersModel
    {
        private readonly IDictionary<char, int> characterWidth;
        private readonly int defaultCharacterWidth;

        /// <summary>
        /// With no overrides, every character measures at the given width.
        /// </summary>
        public FontParametersModel(FontModel printerFont, FontModel oSFont, int lineSpace, int height, int characterWidth) : this(printerFont, oSFont, lineSpace, height, characterWidth, new Dictionary<char, int>())
        {
        }

        public FontParametersModel(FontModel printerFont, FontModel oSFont, int lineSpace, int height, int defaultCharacterWidth, IDictionary<char, int> characterWidth)
        {
            PrinterFont = printerFont;
            OSFont = oSFont;
            LineSpace = lineSpace;
            Height = height;
            this.defaultCharacterWidth = defaultCharacterWidth;
            // The dictionary is stored as passed, not copied, so later changes the caller makes to
            // it change the widths returned.
            this.characterWidth = characterWidth;
        }

        public FontModel PrinterFont { get; private set; }
        public FontModel OSFont { get; private set; }

        public int LineSpace { get; private set; }
        public int Height { get; private set; }
        
        public int GetCharacterWidth(char character)
        {
            // An override wins, otherwise the default applies. For example, with {'W': 12} and
            // default 8, 'W' gives 12 and 'a' gives 8.
            return characterWidth.ContainsKey(character) ? characterWidth[character] : defaultCharacterWidth;
        }

        public override string ToString()
        {
            return $"Font {PrinterFont.Family}, Size {PrinterFont.Size}";
        }

        public override int GetHashCode()
        {
            return System.HashCode.Combine(PrinterFont.Family, PrinterFont.Size);
        }

        public override bool Equals(object? obj)
        {
            if (obj != null && obj is FontParametersModel fontObject)
            {
                return fontObject.PrinterFont.Family == PrinterFont.Family && fontObject.PrinterFont.Size == PrinterFont.Size;
            }
            
            // Here obj is null or of another type, so the reference comparison returns false.
            return base.Equals(obj);
        }
    }
}
