using Warehouse.Business.Operations;
using Warehouse.Data;
using Warehouse.Data.Model;

namespace Warehouse.Business.Entities
{
    /// <summary>
    /// An item of the catalogue (a row of goods). A presentation is an item sold in another unit of
    /// a parent item: it points at the parent and says how many of the parent's units it holds.
    /// </summary>
    public class Item
    {
        Item parent;

        [DbColumn("ID")] public long Id { get; set; }
        [DbColumn("Code")] public string Code { get; set; } = string.Empty;
        [DbColumn("BarCode1")] public string BarCode { get; set; } = string.Empty;
        [DbColumn("BarCode2")] public string BarCode2 { get; set; } = string.Empty;
        [DbColumn("BarCode3")] public string BarCode3 { get; set; } = string.Empty;
        [DbColumn("Catalog1")] public string Catalog { get; set; } = string.Empty;
        [DbColumn("Catalog2")] public string Catalog2 { get; set; } = string.Empty;
        [DbColumn("Catalog3")] public string Catalog3 { get; set; } = string.Empty;
        [DbColumn("Name")] public string Name { get; set; } = string.Empty;
        [DbColumn("Name2")] public string Name2 { get; set; } = string.Empty;
        [DbColumn("Description")] public string Description { get; set; } = string.Empty;
        [DbColumn("Measure1")] public string MUnit { get; set; } = string.Empty;
        /// <summary>How many units of the parent item a presentation holds.</summary>
        [DbColumn("Ratio")] public double MUnitRatio { get; set; } = 1;
        [DbColumn("PriceIn")] public double Cost { get; set; }
        [DbColumn("PriceOut1")] public double WholesalePrice { get; set; }
        [DbColumn("PriceOut2")] public double RetailPrice { get; set; }
        [DbColumn("PriceOut3")] public double PriceGroup1 { get; set; }
        [DbColumn("PriceOut4")] public double PriceGroup2 { get; set; }
        [DbColumn("PriceOut5")] public double PriceGroup3 { get; set; }
        [DbColumn("PriceOut6")] public double PriceGroup4 { get; set; }
        [DbColumn("PriceOut7")] public double PriceGroup5 { get; set; }
        [DbColumn("PriceOut8")] public double PriceGroup6 { get; set; }
        [DbColumn("PriceOut9")] public double PriceGroup7 { get; set; }
        [DbColumn("PriceOut10")] public double PriceGroup8 { get; set; }
        [DbColumn("TaxGroup")] public long VatGroupId { get; set; } = 1;
        [DbColumn("GroupID")] public long GroupId { get; set; } = 1;
        [DbColumn("ParentID")] public long ParentId { get; set; }
        /// <summary>-1 for a deleted item (the reports leave out goods.Deleted = -1), 0 for a live one.</summary>
        [DbColumn("Deleted")] int DeletedDb { get; set; }

        public bool Deleted
        {
            get => DeletedDb != 0;
            set => DeletedDb = value ? -1 : 0;
        }

        public bool IsPresentation => ParentId > 0;

        /// <summary>The item a presentation is sold from, null for an item that is not a presentation.</summary>
        public Item Parent
        {
            get
            {
                if (ParentId <= 0)
                    return null;
                if (parent == null || parent.Id != ParentId)
                    parent = Cache.GetById(ParentId);
                return parent;
            }
        }

        /// <summary>"|" and the name of the item's group.</summary>
        public string GroupName => ItemsGroup.PathOf(GroupId);

        public static ItemCache Cache { get; } = new ItemCache();

        public void CommitChanges()
        {
            BusinessDomain.DataAccessProvider.SaveEntity("goods", this);
            Cache.Remove(Id);
        }

        public VATGroup GetVATGroup() => BusinessDomain.DataAccessProvider.GetById<VATGroup>("vatgroups", VatGroupId);

        /// <summary>The item's sale price in that price group.</summary>
        public double GetPriceGroupPrice(PriceGroup priceGroup)
        {
            switch (priceGroup)
            {
                case PriceGroup.WholesalePrice: return WholesalePrice;
                case PriceGroup.PriceGroup1: return PriceGroup1;
                case PriceGroup.PriceGroup2: return PriceGroup2;
                case PriceGroup.PriceGroup3: return PriceGroup3;
                case PriceGroup.PriceGroup4: return PriceGroup4;
                case PriceGroup.PriceGroup5: return PriceGroup5;
                case PriceGroup.PriceGroup6: return PriceGroup6;
                case PriceGroup.PriceGroup7: return PriceGroup7;
                case PriceGroup.PriceGroup8: return PriceGroup8;
                default: return RetailPrice;
            }
        }

        public static Item GetById(long id) => BusinessDomain.DataAccessProvider.GetById<Item>("goods", id);

        /// <summary>The item of that code, a live one before a deleted one; the deleted ones only with <paramref name="includeDeleted"/>.</summary>
        public static Item GetByCode(string code, bool includeDeleted = false) =>
            BusinessDomain.DataAccessProvider.ExecuteObject<Item>(
                "SELECT * FROM goods WHERE Code = @code AND (@all = 1 OR Deleted = 0) ORDER BY Deleted <> 0, ID",
                new DbParam("code", code ?? string.Empty), new DbParam("all", includeDeleted));

        /// <summary>The live item that has that bar code in any of its three bar codes.</summary>
        public static Item GetByBarCode(string barCode) =>
            BusinessDomain.DataAccessProvider.ExecuteObject<Item>(
                "SELECT * FROM goods WHERE Deleted = 0 AND (BarCode1 = @code OR BarCode2 = @code OR BarCode3 = @code) ORDER BY ID",
                new DbParam("code", barCode ?? string.Empty));

        /// <summary>
        /// The items that are not deleted, by name: of one group when <paramref name="groupId"/> is given,
        /// the presentations too when <paramref name="showPresentations"/>. With <paramref name="showParent"/>
        /// each presentation gets its parent from the same list as it is read, instead of one query per parent later.
        /// The list is read whole on first use, so it needs nothing for paging or for editing its rows
        /// (<paramref name="pagingEnabled"/>, <paramref name="beginEditEnabled"/>).
        /// </summary>
        public static LazyListModel<Item> GetAll(long? groupId, bool pagingEnabled, bool beginEditEnabled, bool showPresentations, bool showParent)
        {
            var provider = BusinessDomain.DataAccessProvider;
            return new LazyListModel<Item>(() =>
            {
                var items = provider.ExecuteList<Item>(
                    "SELECT * FROM goods WHERE Deleted = 0 AND (@groupId IS NULL OR GroupID = @groupId) AND (@presentations = 1 OR ParentID <= 0) ORDER BY Name, ID",
                    new DbParam("groupId", groupId), new DbParam("presentations", showPresentations));
                if (showParent)
                {
                    var byId = items.ToDictionary(i => i.Id);
                    foreach (var item in items)
                    {
                        if (item.ParentId > 0 && byId.TryGetValue(item.ParentId, out var found))
                            item.parent = found;
                    }
                }
                return items;
            });
        }

        /// <summary>The quantity of the item in the location now (in every location when <paramref name="locationId"/> is 0).</summary>
        public static double GetAvailability(long itemId, long locationId) =>
            BusinessDomain.DataAccessProvider.ExecuteScalar<double>(
                "SELECT SUM(Qtty) FROM store WHERE GoodID = @item AND (@location = 0 OR ObjectID = @location)",
                new DbParam("item", itemId), new DbParam("location", locationId));

        /// <summary>
        /// The quantity of the item in the location at that moment: what it has now less what the
        /// operations after it moved. Operations are placed by their time stamp when the shop works
        /// 24 hours, else by their date.
        /// </summary>
        public static double GetAvailabilityAtDate(long itemId, long locationId, DateTime date)
        {
            var column = BusinessDomain.AppConfiguration.Mode24Hours ? "UserRealTime" : "Date";
            var movedSince = BusinessDomain.DataAccessProvider.ExecuteScalar<double>(
                "SELECT SUM(Qtty * Sign) FROM operations WHERE GoodID = @item AND (@location = 0 OR ObjectID = @location) AND " + column + " > @date",
                new DbParam("item", itemId), new DbParam("location", locationId), new DbParam("date", date));
            return GetAvailability(itemId, locationId) - movedSince;
        }

        /// <summary>
        /// The availability of the item at that moment (Value1) and the purchase price it had then
        /// (Value2, the last one recorded in its price history for that location, 0 = every location).
        /// Null when the history records no price for it by then.
        /// </summary>
        public static ObjectsContainer<double, double> GetAvailabilityAndPriceInAtDate(Item item, long locationId, DateTime date)
        {
            var prices = BusinessDomain.DataAccessProvider.ExecuteList<double>(
                "SELECT PriceIn FROM goodsobjectspricein WHERE GoodID = @item AND ObjectID = @location AND DateTime <= @date ORDER BY DateTime DESC, ID DESC LIMIT 1",
                new DbParam("item", item.Id), new DbParam("location", locationId), new DbParam("date", date));
            if (prices.Count == 0)
                return null;
            return new ObjectsContainer<double, double>(GetAvailabilityAtDate(item.Id, locationId, date), prices[0]);
        }

        /// <summary>
        /// Gives the detail the item's cost at that moment, when one is known: with <paramref name="byLot"/>
        /// the price the lot is kept at in the operation's location; else the price history (of the
        /// operation's location when items are managed per location), and the item's own cost without one.
        /// </summary>
        public static void UpdateCostDetail(Operation operation, OperationDetail detail, Item item, DateTime date, bool byLot, long lotId)
        {
            double cost;
            if (byLot)
            {
                cost = BusinessDomain.DataAccessProvider.ExecuteScalar<double>(
                    "SELECT Price FROM store WHERE GoodID = @item AND ObjectID = @location AND LotID = @lot ORDER BY ID LIMIT 1",
                    new DbParam("item", item.Id), new DbParam("location", operation.LocationId), new DbParam("lot", lotId));
            }
            else
            {
                var locationId = BusinessDomain.AppConfiguration.ItemsManagementType == ItemsManagementType.ItemLocationDetail ? operation.LocationId : 0;
                cost = GetAvailabilityAndPriceInAtDate(item, locationId, date)?.Value2 ?? item.Cost;
            }
            if (cost > 0)
                detail.PriceIn = cost;
        }

        public class ItemCache : EntityCache<Item>
        {
            public ItemCache() : base(Item.GetById) { }

            public Item GetByCode(string code) =>
                Find(i => i.Code == code && !i.Deleted, () => BusinessDomain.DataAccessProvider == null ? null : Item.GetByCode(code));

            /// <summary>The live item of that name.</summary>
            public Item GetByName(string name) =>
                Find(i => i.Name == name && !i.Deleted, () => BusinessDomain.DataAccessProvider?.ExecuteObject<Item>(
                    "SELECT * FROM goods WHERE Name = @name AND Deleted = 0 ORDER BY ID", new DbParam("name", name ?? string.Empty)));
        }
    }
}
