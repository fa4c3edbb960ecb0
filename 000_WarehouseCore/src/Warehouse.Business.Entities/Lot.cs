namespace Warehouse.Business.Entities
{
    public static class Lot
    {
        /// <summary>
        /// True when the two lot numbers are the same lot. An empty one and "NA" (what a row
        /// without a lot holds) both mean no lot, so they match each other.
        /// </summary>
        public static bool CompareLots(string lot1, string lot2) =>
            string.Equals(Normalize(lot1), Normalize(lot2), StringComparison.Ordinal);

        static string Normalize(string lot)
        {
            var trimmed = (lot ?? string.Empty).Trim();
            return trimmed.Equals("NA", StringComparison.OrdinalIgnoreCase) ? string.Empty : trimmed;
        }
    }
}
