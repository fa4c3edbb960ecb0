using System.Globalization;

namespace Warehouse.Business.Entities
{
    /// <summary>Quantities to the precision the settings give (QuantityPrecision).</summary>
    public static class Quantity
    {
        static int Digits => Math.Clamp(BusinessDomain.AppConfiguration.QuantityPrecision, 0, 15);

        public static double Round(double value) => Math.Round(value, Digits, MidpointRounding.AwayFromZero);

        /// <summary>The rounded quantity without trailing zeros, with a point for decimals (as devices and receipt scripts read it).</summary>
        public static string ToString(double value) =>
            Round(value).ToString(Digits == 0 ? "0" : "0." + new string('#', Digits), CultureInfo.InvariantCulture);
    }
}
