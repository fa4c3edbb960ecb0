/*
 * Holds shared helpers: tolerance checks for doubles, counting decimal digits, fitting text into
 * fixed widths, a 24-hour flag and platform detection. AlignCenter and AlignRight call the Trim
 * extension first, so their results are never longer than the width.
 */
using System.Globalization;
using System.Text;

namespace Warehouse.Data
{
    public static class Number
    {
        /// <summary>
        /// Two doubles closer than this count as equal, so 0.1 + 0.2 compares equal to 0.3.
        /// </summary>
        public const double Epsilon = 0.0000001;

        public static bool IsZero(double value) => Math.Abs(value) < Epsilon;

        public static bool IsEqualTo(double a, double b) => Math.Abs(a - b) < Epsilon;

        /// <summary>How many digits the value has after the decimal point (up to 8).</summary>
        public static int GetNumberOfSignificantDigits(double value)
        {
            // Rounding to 8 places comes first, and the format drops trailing zeros: 2.50 gives
            // "2.5" and 1 digit, while 3.0 gives "3" and 0.
            var text = Math.Round(Math.Abs(value), 8).ToString("0.########", CultureInfo.InvariantCulture);
            var point = text.IndexOf('.');
            return point < 0 ? 0 : text.Length - point - 1;
        }
    }

    public static class Str
    {
        public static string AlignCenter(string text, int width)
        {
            text = (text ?? string.Empty).Trim(width);
            // Any odd leftover space goes to the right: "abc" in width 6 gets 1 space on the left
            // and 2 on the right.
            var left = (width - text.Length) / 2;
            return new string(' ', left) + text + new string(' ', width - text.Length - left);
        }

        public static string AlignRight(string text, int width)
        {
            text = (text ?? string.Empty).Trim(width);
            return text.PadLeft(width);
        }

        /// <summary>Cuts the text to the length, with "..." at the end when <paramref name="ellipsize"/>.</summary>
        public static string Trim(this string text, int maxLength, bool ellipsize = false)
        {
            // A negative maxLength returns the text unchanged, and null returns an empty string.
            if (text == null || maxLength < 0 || text.Length <= maxLength)
                return text ?? string.Empty;
            // The ellipsis is used only when maxLength is over 3, so "abcdef" cut to 5 gives
            // "ab...".
            if (ellipsize && maxLength > 3)
                return text.Substring(0, maxLength - 3) + "...";
            return text.Substring(0, maxLength);
        }

        public static string FilterControlCharacters(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text ?? string.Empty;
            var sb = new StringBuilder(text.Length);
            foreach (var c in text)
                sb.Append(char.IsControl(c) ? ' ' : c);
            return sb.ToString();
        }
    }

    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }

    public static class DataHelper
    {
        /// <summary>When set, the day of an operation is taken from its time stamp (a shop open 24 hours).</summary>
        public static bool Is24HoursMode { get; set; }
    }

    public enum PlatformTypes
    {
        Windows,
        Linux,
        MacOSX
    }

    public static class PlatformHelper
    {
        /// <summary>
        /// Any system that is neither Windows nor macOS counts as Linux.
        /// </summary>
        public static PlatformTypes Platform =>
            OperatingSystem.IsWindows() ? PlatformTypes.Windows : OperatingSystem.IsMacOS() ? PlatformTypes.MacOSX : PlatformTypes.Linux;
    }
}
