using Warehouse.Data;
using Warehouse.Data.Model;

namespace Warehouse.Business.Entities
{
    /// <summary>A group of partners (customers and suppliers).</summary>
    public class PartnersGroup
    {
        static readonly EntityCache<PartnersGroup> cache = new EntityCache<PartnersGroup>(GetById);

        [DbColumn("ID")] public long Id { get; set; }
        [DbColumn("Name")] public string Name { get; set; } = string.Empty;
        [DbColumn("Name2")] public string Name2 { get; set; } = string.Empty;

        public void CommitChanges()
        {
            BusinessDomain.DataAccessProvider.SaveEntity("partnersgroups", this);
            cache.Remove(Id);
        }

        public static PartnersGroup GetById(long id) => BusinessDomain.DataAccessProvider.GetById<PartnersGroup>("partnersgroups", id);

        public static PartnersGroup GetByName(string name) =>
            BusinessDomain.DataAccessProvider.ExecuteObject<PartnersGroup>("SELECT * FROM partnersgroups WHERE Name = @name ORDER BY ID", new DbParam("name", name ?? string.Empty));

        /// <summary>The groups, the default one (the first made) first.</summary>
        public static LazyListModel<PartnersGroup> GetAll() =>
            BusinessDomain.DataAccessProvider.ExecuteLazyModel<PartnersGroup>("SELECT * FROM partnersgroups ORDER BY ID");

        /// <summary>The path of the group as a partner shows it: "|" and the group's name, empty when there is no such group.</summary>
        internal static string PathOf(long id) => cache.PathOf(id, g => g.Name);
    }
}
