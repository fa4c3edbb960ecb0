using Warehouse.Data;
using Warehouse.Data.Model;

namespace Warehouse.Business.Entities
{
    /// <summary>A VAT rate items are taxed at.</summary>
    public class VATGroup
    {
        [DbColumn("ID")] public long Id { get; set; }
        [DbColumn("Code")] public string Code { get; set; } = string.Empty;
        [DbColumn("Name")] public string Name { get; set; } = string.Empty;
        /// <summary>The rate in percent.</summary>
        [DbColumn("VATValue")] public double VatValue { get; set; }

        /// <summary>The group a new item takes when none is chosen: the first one there is.</summary>
        public static long DefaultVATGroupId => BusinessDomain.DataAccessProvider.ExecuteScalar<long>("SELECT MIN(ID) FROM vatgroups");

        public void CommitChanges() => BusinessDomain.DataAccessProvider.SaveEntity("vatgroups", this);

        public static VATGroup GetByName(string name) =>
            BusinessDomain.DataAccessProvider.ExecuteObject<VATGroup>("SELECT * FROM vatgroups WHERE Name = @name ORDER BY ID", new DbParam("name", name ?? string.Empty));

        /// <summary>The groups by id.</summary>
        public static LazyListModel<VATGroup> GetAll() =>
            BusinessDomain.DataAccessProvider.ExecuteLazyModel<VATGroup>("SELECT * FROM vatgroups ORDER BY ID");
    }
}
