using Warehouse.Data;
using Warehouse.Data.Model;

namespace Warehouse.Business.Entities
{
    /// <summary>A place where goods are kept and sold: a shop, a store, or a table of a restaurant (whose salon is its group).</summary>
    public class Location
    {
        [DbColumn("ID")] public long Id { get; set; }
        /// <summary>Mapped from the alias lists select it under; written back through the Code column.</summary>
        [DbColumn(DataField.LocationCode, ReadOnly = true)] public string Code { get; set; } = string.Empty;
        [DbColumn("Code")] string CodeDb { get => Code; set => Code = value; }
        [DbColumn("Name")] public string Name { get; set; } = string.Empty;
        [DbColumn("Name2")] public string Name2 { get; set; } = string.Empty;
        [DbColumn("PriceGroup")] public PriceGroup PriceGroup { get; set; }
        [DbColumn("GroupID")] public long GroupId { get; set; } = 1;
        [DbColumn("CurrencyID")] public long CurrencyId { get; set; } = 1;
        [DbColumn("Type")] public LocationType Type { get; set; } = LocationType.CashBook | LocationType.Store;
        [DbColumn("Deleted")] public int DeletedDb { get; set; }

        public bool Deleted => DeletedDb != 0;

        /// <summary>"|" and the name of the location's group.</summary>
        public string GroupName => LocationsGroup.PathOf(GroupId);

        public static LocationCache Cache { get; } = new LocationCache();

        public void CommitChanges()
        {
            BusinessDomain.DataAccessProvider.SaveEntity("objects", this);
            Cache.Remove(Id);
        }

        public static Location GetById(long id) => BusinessDomain.DataAccessProvider.GetById<Location>("objects", id);

        /// <summary>The location of that code, a live one before a deleted one.</summary>
        public static Location GetByCode(string code) =>
            BusinessDomain.DataAccessProvider.ExecuteObject<Location>("SELECT * FROM objects WHERE Code = @code ORDER BY Deleted <> 0, ID", new DbParam("code", code ?? string.Empty));

        /// <summary>The locations by id: of one group when it is given, and the deleted ones too unless <paramref name="includeDeleted"/> is false.</summary>
        public static LazyListModel<Location> GetAll(long? groupId = null, bool includeDeleted = true) =>
            BusinessDomain.DataAccessProvider.ExecuteLazyModel<Location>(
                "SELECT * FROM objects WHERE (@groupId IS NULL OR GroupID = @groupId) AND (@all = 1 OR Deleted = 0) ORDER BY ID",
                new DbParam("groupId", groupId), new DbParam("all", includeDeleted));

        public class LocationCache : EntityCache<Location>
        {
            public LocationCache() : base(Location.GetById) { }

            /// <summary>The location whose printed name is that one (the table named on a kitchen receipt).</summary>
            public Location GetByName2(string name2) =>
                Find(l => l.Name2 == name2, () => BusinessDomain.DataAccessProvider?.ExecuteObject<Location>(
                    "SELECT * FROM objects WHERE Name2 = @name ORDER BY Deleted <> 0, ID", new DbParam("name", name2 ?? string.Empty)));
        }
    }
}
