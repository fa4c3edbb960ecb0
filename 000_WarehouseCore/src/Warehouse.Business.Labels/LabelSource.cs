namespace Warehouse.Business.Labels
{
    /// <summary>Where a label template comes from (labeltemplates.Source).</summary>
    public enum LabelSource
    {
        /// <summary>A label of item information; these are the templates the sync exchanges.</summary>
        LabelInfo
    }
}
