using Warehouse.Data;
using Warehouse.Data.Model;

namespace Warehouse.Business.Entities
{
    /// <summary>A group of locations; in a restaurant a group is a salon and its locations are the tables.</summary>
    public class LocationsGroup
    {
        static readonly EntityCache<LocationsGroup> cache = new EntityCache<LocationsGroup>(GetById);

        [DbColumn("ID")] public long Id { get; set; }
        [DbColumn("Name")] public string Name { get; set; } = string.Empty;
        [DbColumn("Name2")] public string Name2 { get; set; } = string.Empty;

        public void CommitChanges()
        {
            BusinessDomain.DataAccessProvider.SaveEntity("objectsgroups", this);
            cache.Remove(Id);
        }

        public static LocationsGroup GetById(long id) => BusinessDomain.DataAccessProvider.GetById<LocationsGroup>("objectsgroups", id);

        public static LocationsGroup GetByName(string name) =>
            BusinessDomain.DataAccessProvider.ExecuteObject<LocationsGroup>("SELECT * FROM objectsgroups WHERE Name = @name ORDER BY ID", new DbParam("name", name ?? string.Empty));

        /// <summary>The groups by name.</summary>
        public static LazyListModel<LocationsGroup> GetAll() =>
            BusinessDomain.DataAccessProvider.ExecuteLazyModel<LocationsGroup>("SELECT * FROM objectsgroups ORDER BY Name");

        /// <summary>The path of the group as a location shows it: "|" and the group's name, empty when there is no such group.</summary>
        internal static string PathOf(long id) => cache.PathOf(id, g => g.Name);
    }
}
