namespace Warehouse.Business.Entities
{
    /// <summary>What a location does, as bits of objects.Type (a new location is both).</summary>
    [Flags]
    public enum LocationType
    {
        /// <summary>Its money counts in the accounts balance (the reports test Type &amp; 1).</summary>
        CashBook = 1,
        /// <summary>Its stock is rebuilt into the store table (the rebuild tests Type &amp; 2).</summary>
        Store = 2
    }
}
