using System.Globalization;

namespace Warehouse.Business.Entities
{
    public static class Percent
    {
        /// <summary>The percentage with up to two decimals and the % sign, for example "12.5%".</summary>
        public static string ToString(double value) => value.ToString("0.##", CultureInfo.InvariantCulture) + "%";
    }
}
