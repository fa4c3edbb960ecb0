using Warehouse.Data;

namespace Warehouse.Business.Entities
{
    /// <summary>A group of items (a sheet of the catalogue).</summary>
    public class ItemsGroup
    {
        [DbColumn("ID")] public long Id { get; set; }
        [DbColumn("Code")] public string Code { get; set; } = string.Empty;
        [DbColumn("Name")] public string Name { get; set; } = string.Empty;
        [DbColumn("Name2")] public string Name2 { get; set; } = string.Empty;

        public static EntityCache<ItemsGroup> Cache { get; } = new EntityCache<ItemsGroup>(GetById);

        /// <summary>Saves the group; a group without a code takes the next free three-digit one (the code is the group's path, three digits a level).</summary>
        public void CommitChanges()
        {
            if (string.IsNullOrEmpty(Code))
            {
                var taken = BusinessDomain.DataAccessProvider.ExecuteList<string>("SELECT Code FROM goodsgroups WHERE LENGTH(Code) = 3");
                Code = (taken.Select(c => int.TryParse(c, out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1).ToString("000");
            }
            BusinessDomain.DataAccessProvider.SaveEntity("goodsgroups", this);
            Cache.Remove(Id);
        }

        public static ItemsGroup GetById(long id) => BusinessDomain.DataAccessProvider.GetById<ItemsGroup>("goodsgroups", id);

        public static ItemsGroup GetByName(string name) =>
            BusinessDomain.DataAccessProvider.ExecuteObject<ItemsGroup>("SELECT * FROM goodsgroups WHERE Name = @name ORDER BY ID", new DbParam("name", name ?? string.Empty));

        /// <summary>Every group in one list, by name.</summary>
        public static IEnumerable<ItemsGroup> GetAllFlat() =>
            BusinessDomain.DataAccessProvider.ExecuteLazyModel<ItemsGroup>("SELECT * FROM goodsgroups ORDER BY Name, ID");

        /// <summary>The path of the group as an item shows it: "|" and the group's name, empty when there is no such group.</summary>
        internal static string PathOf(long id) => Cache.PathOf(id, g => g.Name);
    }
}
