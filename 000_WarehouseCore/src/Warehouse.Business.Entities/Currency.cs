using System.Globalization;
using Warehouse.Data;
using Warehouse.Data.Model;

namespace Warehouse.Business.Entities
{
    /// <summary>
    /// A currency the shop takes. An amount in it times <see cref="ExchangeRate"/> is the amount in the
    /// base currency, the one with ID 1 (<see cref="Default"/>, whose rate is 1).
    /// </summary>
    public class Currency
    {
        [DbColumn("ID")] public long Id { get; set; }
        [DbColumn("Currency")] public string Name { get; set; } = string.Empty;
        [DbColumn("Description")] public string Description { get; set; } = string.Empty;
        [DbColumn("ExchangeRate")] public double ExchangeRate { get; set; } = 1;
        [DbColumn("ExchangeRateOut")] public double ExchangeRateOut { get; set; } = 1;
        [DbColumn("Symbol")] public string Symbol { get; set; } = string.Empty;
        [DbColumn("SymbolFormat")] public string SymbolFormat { get; set; } = string.Empty;
        [DbColumn("UnitName")] public string UnitName { get; set; } = string.Empty;
        [DbColumn("MinorUnitName")] public string MinorUnitName { get; set; } = string.Empty;
        [DbColumn("MinorUnitDigits")] public int MinorUnitDigits { get; set; } = 2;
        /// <summary>The notes and coins of the currency, from the largest, separated by ";", "," or spaces.</summary>
        [DbColumn("BankNotesAndCoins")] public string BankNotesAndCoins { get; set; } = string.Empty;
        [DbColumn("Options")] public CurrencyOption Options { get; set; }
        /// <summary>0 while the currency is in use.</summary>
        [DbColumn("Deleted")] public int Deleted { get; set; }

        public static CurrencyCache Cache { get; } = new CurrencyCache();

        /// <summary>The base currency.</summary>
        public static Currency Default => Cache.GetById(1);

        /// <summary>The currency change is given in: the base one (a currency of no coins while no database is open).</summary>
        public static Currency DefaultForChange => Default ?? new Currency();

        public void CommitChanges()
        {
            BusinessDomain.DataAccessProvider.SaveEntity("currencies", this);
            Cache.Remove(Id);
        }

        /// <summary>
        /// The change of that amount as it can be paid out: rounded to the smallest coin of the
        /// currency (or of the settings when the currency names none), else to the money precision.
        /// </summary>
        public double CalculateChange(double amount)
        {
            var coins = string.IsNullOrWhiteSpace(BankNotesAndCoins) ? BusinessDomain.AppConfiguration.BankNotesAndCoins : BankNotesAndCoins;
            var smallest = (coins ?? string.Empty).Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(c => double.TryParse(c.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0)
                .Where(v => v > 0)
                .DefaultIfEmpty(0)
                .Min();
            if (smallest <= 0)
                return Round(amount);
            return Round(Math.Round(amount / smallest, MidpointRounding.AwayFromZero) * smallest);
        }

        /// <summary>The digits money is rounded to; a negative precision in the settings means as many as needed (up to 10).</summary>
        static int Digits(int precision) => precision < 0 ? 10 : Math.Min(precision, 15);

        /// <summary>A sale amount rounded to the money precision of the settings.</summary>
        public static double Round(double value) => Round(value, PriceType.PriceOut);

        /// <summary>An amount rounded to the precision of its kind: purchase prices and costs to the purchase precision, the rest to the money precision.</summary>
        public static double Round(double value, PriceType priceType)
        {
            var config = BusinessDomain.AppConfiguration;
            var precision = priceType == PriceType.PriceOut ? config.CurrencyPrecision : config.PurchaseCurrencyPrecision;
            return Math.Round(value, Digits(precision), MidpointRounding.AwayFromZero);
        }

        /// <summary>A sale amount rounded and written with the digits of the money precision and a point for decimals (as devices and receipt scripts read it).</summary>
        public static string ToString(double value)
        {
            var precision = BusinessDomain.AppConfiguration.CurrencyPrecision;
            return Round(value).ToString(precision < 0 ? "0.##########" : "F" + Digits(precision), CultureInfo.InvariantCulture);
        }

        public static Currency GetById(long id) => BusinessDomain.DataAccessProvider.GetById<Currency>("currencies", id);

        /// <summary>The currency of that name (its code, such as "EUR"), a live one before a deleted one.</summary>
        public static Currency GetByName(string name) =>
            BusinessDomain.DataAccessProvider.ExecuteObject<Currency>("SELECT * FROM currencies WHERE Currency = @name ORDER BY Deleted <> 0, ID", new DbParam("name", name ?? string.Empty));

        /// <summary>Every currency by id, the deleted ones too (<see cref="Deleted"/> tells them).</summary>
        public static LazyListModel<Currency> GetAll() =>
            BusinessDomain.DataAccessProvider.ExecuteLazyModel<Currency>("SELECT * FROM currencies ORDER BY ID");

        public class CurrencyCache : EntityCache<Currency>
        {
            public CurrencyCache() : base(Currency.GetById) { }

            public Currency GetByName(string name) =>
                Find(c => c.Name == name, () => BusinessDomain.DataAccessProvider == null ? null : Currency.GetByName(name));
        }
    }
}
