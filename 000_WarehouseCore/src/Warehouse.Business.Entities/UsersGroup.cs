using Warehouse.Data;

namespace Warehouse.Business.Entities
{
    /// <summary>A group of users.</summary>
    public class UsersGroup
    {
        static readonly EntityCache<UsersGroup> cache = new EntityCache<UsersGroup>(GetById);

        [DbColumn("ID")] public long Id { get; set; }
        [DbColumn("Name")] public string Name { get; set; } = string.Empty;
        [DbColumn("Name2")] public string Name2 { get; set; } = string.Empty;

        public void CommitChanges()
        {
            BusinessDomain.DataAccessProvider.SaveEntity("usersgroups", this);
            cache.Remove(Id);
        }

        public static UsersGroup GetById(long id) => BusinessDomain.DataAccessProvider.GetById<UsersGroup>("usersgroups", id);

        public static UsersGroup GetByName(string name) =>
            BusinessDomain.DataAccessProvider.ExecuteObject<UsersGroup>("SELECT * FROM usersgroups WHERE Name = @name ORDER BY ID", new DbParam("name", name ?? string.Empty));

        /// <summary>The path of the group as a user shows it: "|" and the group's name, empty when there is no such group.</summary>
        internal static string PathOf(long id) => cache.PathOf(id, g => g.Name);
    }
}
