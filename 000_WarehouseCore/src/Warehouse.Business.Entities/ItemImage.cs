using Warehouse.Data;

namespace Warehouse.Business.Entities
{
    /// <summary>A picture of an item: one of its positions, in full or as a thumbnail.</summary>
    public class ItemImage
    {
        [DbColumn("ID")] public long Id { get; set; }
        [DbColumn("GoodsID")] public long ItemId { get; set; }
        [DbColumn("Position")] public int Position { get; set; }
        [DbColumn("IsThumbnail")] public bool IsThumbnail { get; set; }
        [DbColumn("Data")] public byte[] Data { get; set; }
        /// <summary>The MIME type of <see cref="Data"/>.</summary>
        [DbColumn("Format")] public string Format { get; set; } = string.Empty;
        [DbColumn("Description")] public string Description { get; set; } = string.Empty;

        public void CommitChanges() => BusinessDomain.DataAccessProvider.SaveEntity("goodsimages", this);

        /// <summary>The item's picture at that position, the thumbnail or the full one; the newest when there are several.</summary>
        public static ItemImage Get(long itemId, int position, bool thumbnail) =>
            BusinessDomain.DataAccessProvider.ExecuteObject<ItemImage>(
                "SELECT * FROM goodsimages WHERE GoodsID = @item AND Position = @position AND (IsThumbnail <> 0) = @thumbnail ORDER BY ID DESC LIMIT 1",
                new DbParam("item", itemId), new DbParam("position", position), new DbParam("thumbnail", thumbnail));
    }
}
