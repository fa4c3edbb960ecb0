namespace Warehouse.Business.Entities
{
    /// <summary>
    /// The price an item is sold at to a partner or in a location (stored as a number in
    /// partners.PriceGroup and objects.PriceGroup). Each one names the <see cref="Item"/> price it picks.
    /// </summary>
    public enum PriceGroup
    {
        RetailPrice = 0,
        WholesalePrice = 1,
        PriceGroup1 = 2,
        PriceGroup2 = 3,
        PriceGroup3 = 4,
        PriceGroup4 = 5,
        PriceGroup5 = 6,
        PriceGroup6 = 7,
        PriceGroup7 = 8,
        PriceGroup8 = 9
    }
}
