using Warehouse.Data;
using Warehouse.Data.Model;

namespace Warehouse.Business.Labels
{
    /// <summary>A label layout kept by name: its size in millimetres and its definition as text.</summary>
    public class LabelTemplate
    {
        [DbColumn("ID")] long Id { get; set; }
        [DbColumn("Name")] public string Name { get; set; } = string.Empty;
        [DbColumn("Definition")] public string Definition { get; set; } = string.Empty;
        [DbColumn("Source")] public LabelSource Source { get; set; }
        [DbColumn("Width")] public double Width { get; set; }
        [DbColumn("Height")] public double Height { get; set; }
        [DbColumn("IsActive")] public bool IsActive { get; set; } = true;

        public void CommitChanges() => BusinessDomain.DataAccessProvider.SaveEntity("labeltemplates", this);

        public static LabelTemplate GetByName(string name) =>
            BusinessDomain.DataAccessProvider.ExecuteObject<LabelTemplate>("SELECT * FROM labeltemplates WHERE Name = @name ORDER BY ID", new DbParam("name", name ?? string.Empty));

        /// <summary>The templates by name: the active ones, and the inactive ones too when <paramref name="includeInactive"/>.</summary>
        public static LazyListModel<LabelTemplate> GetAll(bool includeInactive) =>
            BusinessDomain.DataAccessProvider.ExecuteLazyModel<LabelTemplate>(
                "SELECT * FROM labeltemplates WHERE @all = 1 OR IsActive <> 0 ORDER BY Name", new DbParam("all", includeInactive));
    }
}
