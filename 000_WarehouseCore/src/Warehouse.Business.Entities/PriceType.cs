namespace Warehouse.Business.Entities
{
    /// <summary>Which price an amount is made of: what decides how documents total it and how it is rounded.</summary>
    public enum PriceType
    {
        PriceOut,
        PriceIn,
        Avg,
        Cost,
        /// <summary>The price an item is sold at, the same as <see cref="PriceOut"/>.</summary>
        ItemPrice = PriceOut
    }
}
