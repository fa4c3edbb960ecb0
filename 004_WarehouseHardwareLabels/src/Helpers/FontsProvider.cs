/*
 * Resolves a requested font family and size to a device font and an integer scale for CPCL or
 * TSPL, and caches each result per language. GetFont first looks in that language's set with a key
 * built from family and size, so a hit depends on FontCompareModel's equality. On a miss it runs
 * PrepareFont over the language's FontsStorage table, with a maximum scale of 8 for CPCL and 10
 * for TSPL, then stores the result. The static caches only grow, so each later request with the
 * same key reuses the first answer. ZPL, EPL and any other protocol throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Warehouse.Hardware.Labels.Enums;
using Warehouse.Hardware.Labels.Interfaces;
using Warehouse.Hardware.Labels.Models;
using Warehouse.Hardware.Labels.Resources;
using Warehouse.Hardware.Labels.Resources.Models;

namespace Warehouse.Hardware.Labels.Helpers
{
    public static class FontsProvider
    {
        #region Constructors
        static FontsProvider()
        {
            cPCLfonts = new HashSet<IFontCompare>();
            tSPLfonts = new HashSet<IFontCompare>();
        }
        #endregion

        #region Properties
        private static HashSet<IFontCompare> cPCLfonts;
        private static HashSet<IFontCompare> tSPLfonts;
        #endregion

        #region Methods - Public
        public static IFontCompare GetFont(ELanguageTypes protocol, string family, int size)
        {
            IFontCompare font;
            switch (protocol)
            {
                case ELanguageTypes.CPCL:
                    // The probe key carries no font data; on a hit, font receives the cached entry
                    // that does.
                    if (cPCLfonts.TryGetValue(new FontCompareModel(family, size), out font))
                    {
                        break;
                    }
                    int cPCLscale;
                    var cPCLFont = PrepareFont(FontsStorage.CPCL, family, size, 8, out cPCLscale);

                    font = new FontCompareModel(family, size, cPCLFont, cPCLscale);
                    cPCLfonts.Add(font);
                    break;
                case ELanguageTypes.TSPL:
                    if (tSPLfonts.TryGetValue(new FontCompareModel(family, size), out font))
                    {
                        break;
                    }
                    int tSPLscale;
                    var tSPLFont = PrepareFont(FontsStorage.TSPL, family, size, 10, out tSPLscale);

                    font = new FontCompareModel(family, size, tSPLFont, tSPLscale);
                    tSPLfonts.Add(font);
                    break;
                case ELanguageTypes.ZPL:
                    throw new NotSupportedException();
                case ELanguageTypes.EPL:
                    throw new NotSupportedException();
                default:
                    throw new NotSupportedException();
            }
            return font;
        }
        #endregion

        #region Methods - Private
        /// <summary>
        /// Picks the font and scale whose product comes closest to size without exceeding it,
        /// judged on size alone. The loop stops at the first font larger than size, so it expects
        /// fonts in ascending OSFont.Size order. An exact size match returns at once with scale 1.
        /// </summary>
        private static FontParametersModel PrepareFont(IEnumerable<FontParametersModel> fonts, string family, int size, int maxScale, out int scale)
        {
            // If every font is larger than size, the first font is returned with scale 1; an empty
            // list makes First throw.
            var result = fonts.First();
            scale = 1;
            float minDiff = size;
            foreach (var font in fonts)
            {
                if (font.OSFont.Size > size)
                {
                    break;
                }
                else if (font.OSFont.Size == size)
                {
                    scale = 1;
                    return font;
                }
                else
                {
                    for (int currentScale = 1; currentScale <= maxScale; currentScale++)
                    {
                        if (currentScale * font.OSFont.Size > size)
                        {
                            break;
                        }
                        float currentDiff = size - (currentScale * font.OSFont.Size);
                        // Strict less-than keeps the earlier candidate on a tie, so the smaller
                        // font and lower scale win. Example with size 20, font sizes 8, 12, 24 and
                        // maxScale 8: font 8 gives a difference of 12 at scale 1 and 4 at scale 2,
                        // and scale 3 overshoots. Font 12 gives 8, which is no better. Font 24
                        // ends the loop, so font 8 at scale 2 is returned.
                        if (currentDiff < minDiff)
                        {
                            minDiff = currentDiff;
                            scale = currentScale;
                            result = font;
                        }
                    }
                }
            }
            return result;
        }
        #endregion
    }
}
