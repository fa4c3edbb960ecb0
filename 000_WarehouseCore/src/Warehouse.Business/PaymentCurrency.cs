using Warehouse.Business.Entities;
using Warehouse.Data;

namespace Warehouse.Business
{
    /// <summary>Payments are kept in the base currency, with the currency they were given in and its rate (amount x rate = base).</summary>
    public static class PaymentCurrency
    {
        /// <summary>The base currency among these: the default one when it is there, else the first at rate 1, else the first.</summary>
        public static Currency Base(IReadOnlyList<Currency> currencies)
        {
            if (currencies == null || currencies.Count == 0)
                return null;
            // Without a data provider, id 1 counts as the default currency.
            var defaultId = BusinessDomain.DataAccessProvider == null ? 1 : Currency.Default?.Id ?? 1;
            return currencies.FirstOrDefault(c => c.Id == defaultId)
                   ?? currencies.FirstOrDefault(c => Math.Abs(c.ExchangeRate - 1) < Number.Epsilon)
                   ?? currencies[0];
        }

        /// <summary>The rate of the currency (1 for none or for one with no rate).</summary>
        public static double Rate(Currency currency) => currency != null && currency.ExchangeRate > 0 ? currency.ExchangeRate : 1;

        /// <summary>Sets the payment to that amount in the base currency, given in the currency (null: the base one).</summary>
        public static void InBase(Payment payment, Currency currency, double baseAmount)
        {
            // Quantity always holds the base amount; the amount in the given currency is Quantity
            // / CurrencyRate.
            payment.Quantity = baseAmount;
            payment.CurrencyId = currency?.Id ?? (BusinessDomain.DataAccessProvider == null ? 1 : Currency.Default?.Id ?? 1);
            payment.CurrencyRate = Rate(currency);
            payment.CurrencyName = currency?.Name ?? string.Empty;
        }
    }
}
