namespace Warehouse.Business.Entities
{
    /// <summary>The options of a currency, kept as a number in currencies.Options.</summary>
    [Flags]
    public enum CurrencyOption
    {
        None = 0
    }
}
