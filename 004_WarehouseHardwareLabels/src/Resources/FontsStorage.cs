/*
 * Holds fixed font data for the library, building each table on its first read and keeping it in a
 * static field for the life of the process. Arial_8pt maps single characters to integer widths.
 * The CPCL text size calculator sums these widths per character, uses 11 for characters not in the
 * table, and scales the total from 203 dots to the printer resolution. The CPCL and TSPL tables
 * pair a printer-side font with a Cascadia Code font plus three integers, one entry per printer
 * font step. No lock guards the first read, so concurrent first callers may each build a table;
 * the contents are the same and the last assignment is kept.
 */
using System.Collections.Generic;
using Warehouse.Hardware.Labels.Resources.Models;

namespace Warehouse.Hardware.Labels.Resources
{
    /// <summary>
    /// Internal and static, so only this assembly reads these tables and no instance is ever
    /// created.
    /// </summary>
    internal static class FontsStorage
    {
        /// <summary>
        /// Cache behind Arial_8pt; null until the first read.
        /// </summary>
        private static IDictionary<char, int> arial_8pt;
        /// <summary>
        /// Cache behind CPCL; null until the first read.
        /// </summary>
        private static IEnumerable<FontParametersModel> cPCL;
        /// <summary>
        /// Cache behind TSPL; null until the first read.
        /// </summary>
        private static IEnumerable<FontParametersModel> tSPL;

        /// <summary>
        /// Keys are case-sensitive characters covering Latin letters, digits, ASCII punctuation and
        /// Cyrillic letters, including І, Є, Ї and Ґ. Any other character, such as a tab or an
        /// accented Latin letter, is missing, so readers should use TryGetValue. For example, "Hi"
        /// sums to 14 + 5 = 19 before the CPCL size multiplier is applied.
        /// </summary>
        public static IDictionary<char, int> Arial_8pt
        {
            get
            {
                // Later reads skip construction and return the same dictionary instance, so an
                // entry added through the IDictionary interface is seen by every caller.
                if (arial_8pt == null)
                {
                    arial_8pt = new Dictionary<char, int>
                    {
                        { 'A', 14 },
                        { 'B', 13 },
                        { 'C', 13 },
                        { 'D', 14 },
                        { 'E', 12 },
                        { 'F', 11 },
                        { 'G', 14 },
                        { 'H', 14 },
                        { 'I', 6 },
                        { 'J', 9 },
                        { 'K', 13 },
                        { 'L', 11 },
                        { 'M', 17 },
                        { 'N', 14 },
                        { 'O', 14 },
                        { 'P', 13 },
                        { 'Q', 14 },
                        { 'R', 13 },
                        { 'S', 12 },
                        { 'T', 12 },
                        { 'U', 14 },
                        { 'V', 13 },
                        { 'W', 19 },
                        { 'X', 13 },
                        { 'Y', 13 },
                        { 'Z', 12 },
                        { 'a', 11 },
                        { 'b', 11 },
                        { 'c', 10 },
                        { 'd', 11 },
                        { 'e', 11 },
                        { 'f', 7 },
                        { 'g', 11 },
                        { 'h', 11 },
                        { 'i', 5 },
                        { 'j', 5 },
                        { 'k', 10 },
                        { 'l', 5 },
                        { 'm', 17 },
                        { 'n', 11 },
                        { 'o', 11 },
                        { 'p', 11 },
                        { 'q', 11 },
                        { 'r', 7 },
                        { 's', 10 },
                        { 't', 7 },
                        { 'u', 11 },
                        { 'v', 10 },
                        { 'w', 15 },
                        { 'x', 10 },
                        { 'y', 10 },
                        { 'z', 10 },
                        { '0', 11 },
                        { '1', 11 },
                        { '2', 11 },
                        { '3', 11 },
                        { '4', 11 },
                        { '5', 11 },
                        { '6', 11 },
                        { '7', 11 },
                        { '8', 11 },
                        { '9', 11 },
                        { ' ', 6 },
                        { '.', 5 },
                        { ',', 5 },
                        { ':', 5 },
                        { ';', 5 },
                        { '\'', 3 },
                        { '"', 6 },
                        { '!', 5 },
                        { '?', 8 },
                        { '-', 6 },
                        { '_', 8 },
                        { '+', 10 },
                        { '=', 10 },
                        { '/', 6 },
                        { '\\', 6 },
                        { '(', 7 },
                        { ')', 7 },
                        { '[', 7 },
                        { ']', 7 },
                        { '{', 8 },
                        { '}', 8 },
                        { '<', 10 },
                        { '>', 10 },
                        { '@', 15 },
                        { '#', 12 },
                        { '$', 11 },
                        { '%', 18 },
                        { '^', 8 },
                        { '&', 13 },
                        { '*', 8 },
                        { '~', 10 },
                        { '`', 4 },
                        { '|', 4 },
                        { 'А', 14 },
                        { 'Б', 13 },
                        { 'В', 13 },
                        { 'Г', 11 },
                        { 'Д', 15 },
                        { 'Е', 12 },
                        { 'Ё', 12 },
                        { 'Ж', 18 },
                        { 'З', 12 },
                        { 'И', 14 },
                        { 'Й', 14 },
                        { 'К', 13 },
                        { 'Л', 14 },
                        { 'М', 17 },
                        { 'Н', 14 },
                        { 'О', 14 },
                        { 'П', 15 },
                        { 'Р', 13 },
                        { 'С', 13 },
                        { 'Т', 12 },
                        { 'У', 13 },
                        { 'Ф', 16 },
                        { 'Х', 13 },
                        { 'Ц', 15 },
                        { 'Ч', 12 },
                        { 'Ш', 19 },
                        { 'Щ', 20 },
                        { 'Ъ', 14 },
                        { 'Ы', 17 },
                        { 'Ь', 11 },
                        { 'Э', 14 },
                        { 'Ю', 20 },
                        { 'Я', 14 },
                        { 'а', 11 },
                        { 'б', 11 },
                        { 'в', 11 },
                        { 'г', 7 },
                        { 'д', 12 },
                        { 'е', 11 },
                        { 'ё', 11 },
                        { 'ж', 15 },
                        { 'з', 10 },
                        { 'и', 11 },
                        { 'й', 11 },
                        { 'к', 10 },
                        { 'л', 11 },
                        { 'м', 17 },
                        { 'н', 11 },
                        { 'о', 11 },
                        { 'п', 11 },
                        { 'р', 11 },
                        { 'с', 10 },
                        { 'т', 7 },
                        { 'у', 10 },
                        { 'ф', 13 },
                        { 'х', 10 },
                        { 'ц', 12 },
                        { 'ч', 9 },
                        { 'ш', 15 },
                        { 'щ', 16 },
                        { 'ъ', 11 },
                        { 'ы', 13 },
                        { 'ь', 7 },
                        { 'э', 11 },
                        { 'ю', 16 },
                        { 'я', 11 },
                        { 'І', 6 },
                        { 'і', 5 },
                        { 'Є', 12 },
                        { 'є', 11 },
                        { 'Ї', 6 },
                        { 'ї', 5 },
                        { 'Ґ', 14 },
                        { 'ґ', 11 }
                    };
                }
                return arial_8pt;
            }
        }

        /// <summary>
        /// Seven entries for printer family "0" at sizes 0 through 6, paired with Cascadia Code at
        /// 8 to 20 in steps of 2. The CPCL calculator's switch accepts exactly sizes 0 to 6 and
        /// throws for any other size.
        /// </summary>
        public static IEnumerable<FontParametersModel> CPCL
        {
            get
            {
                if (cPCL == null)
                {
                    // Stored as an array behind IEnumerable, so the order is fixed with the
                    // smallest printer size first. All three trailing integers rise with each
                    // step, for example 16 up to 40 in the first position.
                    cPCL = new FontParametersModel[]
                    {
                        new FontParametersModel(new FontModel("0", 0), new FontModel("Cascadia Code", 8), 16, 12, 8),
                        new FontParametersModel(new FontModel("0", 1), new FontModel("Cascadia Code", 10), 20, 16, 11),
                        new FontParametersModel(new FontModel("0", 2), new FontModel("Cascadia Code", 12), 24, 20, 13),
                        new FontParametersModel(new FontModel("0", 3), new FontModel("Cascadia Code", 14), 28, 24, 16),
                        new FontParametersModel(new FontModel("0", 4), new FontModel("Cascadia Code", 16), 32, 28, 18),
                        new FontParametersModel(new FontModel("0", 5), new FontModel("Cascadia Code", 18), 36, 32, 21),
                        new FontParametersModel(new FontModel("0", 6), new FontModel("Cascadia Code", 20), 40, 36, 24)
                    };
                }
                return cPCL;
            }
        }

        /// <summary>
        /// Five entries whose printer families are the strings "1" to "5", each at size 0, paired
        /// with Cascadia Code at sizes 6, 8, 12, 14 and 24. Here the family string, not the size,
        /// tells the printer fonts apart.
        /// </summary>
        public static IEnumerable<FontParametersModel> TSPL
        {
            get
            {
                if (tSPL == null)
                {
                    // Ordered from family "1" to "5". The trailing integers rise in the same
                    // order, for example from 16 to 56 in the first position.
                    tSPL = new FontParametersModel[]
                    {
                        new FontParametersModel(new FontModel("1", 0), new FontModel("Cascadia Code", 6), 16, 12, 10),
                        new FontParametersModel(new FontModel("2", 0), new FontModel("Cascadia Code", 8), 20, 16, 14),
                        new FontParametersModel(new FontModel("3", 0), new FontModel("Cascadia Code", 12), 28, 24, 16),
                        new FontParametersModel(new FontModel("4", 0), new FontModel("Cascadia Code", 14), 36, 32, 24),
                        new FontParametersModel(new FontModel("5", 0), new FontModel("Cascadia Code", 24), 56, 48, 32)
                    };
                }
                return tSPL;
            }
        }
    }
}
