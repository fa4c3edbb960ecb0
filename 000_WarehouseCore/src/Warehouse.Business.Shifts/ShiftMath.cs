using Newtonsoft.Json;

namespace Warehouse.Business.Shifts
{
    /// <summary>The money counted of one currency: pieces per denomination and an amount counted without pieces.</summary>
    public class CurrencyCount
    {
        public long CurrencyId { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>What one unit is worth in the base currency (amount x rate = base).</summary>
        public double Rate { get; set; } = 1;
        /// <summary>How many pieces of each denomination were counted.</summary>
        public Dictionary<double, int> Pieces { get; set; } = new Dictionary<double, int>();
        /// <summary>Money counted without pieces (a currency with no denominations, or a loose sum).</summary>
        public double Amount { get; set; }

        /// <summary>The count in its own currency: the pieces plus the loose amount.</summary>
        public double Total => Math.Round((Pieces ?? new Dictionary<double, int>()).Sum(p => p.Key * p.Value) + Amount, 4);
    }

    /// <summary>The counts a shift keeps in its details: at opening, at closing and what was taken out (null: not counted yet).</summary>
    public class ShiftCounts
    {
        public List<CurrencyCount> Open { get; set; }
        public List<CurrencyCount> Final { get; set; }
        public List<CurrencyCount> Withdrawal { get; set; }
    }

    /// <summary>The sums of a cash shift: counts in the base currency, what the till should hold and the difference at closing.</summary>
    public static class ShiftMath
    {
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        /// <summary>The counts of every currency in the base currency.</summary>
        public static double BaseTotal(List<CurrencyCount> counts) =>
            Math.Round((counts ?? new List<CurrencyCount>()).Where(c => c != null).Sum(c => c.Total * (c.Rate > 0 ? c.Rate : 1)), 4);

        /// <summary>The counts as the JSON kept in <c>Shift.Details</c>; a count not made (null) is left out.</summary>
        public static string DetailsJson(List<CurrencyCount> open, List<CurrencyCount> final, List<CurrencyCount> withdrawal) =>
            JsonConvert.SerializeObject(new ShiftCounts { Open = open, Final = final, Withdrawal = withdrawal }, settings);

        /// <summary>The counts kept in <c>Shift.Details</c>; empty ones for details that are empty or not counts.</summary>
        public static ShiftCounts ParseDetails(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return new ShiftCounts();
            try
            {
                return JsonConvert.DeserializeObject<ShiftCounts>(json) ?? new ShiftCounts();
            }
            catch (JsonException)
            {
                return new ShiftCounts();
            }
        }

        /// <summary>The counts the shift was opened with (empty when none were kept).</summary>
        public static List<CurrencyCount> OpenCounts(ShiftCounts counts) => counts?.Open ?? new List<CurrencyCount>();

        /// <summary>What the till should hold: the opening plus the movements of the shift.</summary>
        public static double Expected(double open, double movements) => Math.Round(open + movements, 4);

        /// <summary>Left in the till plus taken out, against what it should hold: positive is money over, negative money short.</summary>
        public static double Difference(double expected, double final, double withdrawal) => Math.Round(final + withdrawal - expected, 4);
    }
}
