using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Data;

using ValtaTro.Sync;

namespace ValtaTro.Kiosk;

/// <summary>
/// What the terminal sells: the groups this station offers (every group when it chose none), their live items, and
/// the stock of each at the terminal's location. A pull that only moved stock keeps the shape and changes the stock.
/// </summary>
public sealed class Catalog
{
    readonly Dictionary<long, double> stock;

    Catalog(IReadOnlyList<ItemsGroup> groups, IReadOnlyList<Item> items, Dictionary<long, double> stock)
    {
        Groups = groups;
        Items = items;
        this.stock = stock;
    }

    /// <summary>The groups shown, by name.</summary>
    public IReadOnlyList<ItemsGroup> Groups { get; }

    /// <summary>The items of those groups, by name.</summary>
    public IReadOnlyList<Item> Items { get; }

    /// <summary>The item's stock at the terminal's location; 0 when it has none.</summary>
    public double Stock(long itemId) => stock.TryGetValue(itemId, out var quantity) ? quantity : 0;

    /// <summary>Reads the station's groups, their items and the stock at the location the terminal sells from.</summary>
    public static Catalog Load()
    {
        var chosen = StationCatalog.Groups();
        var groups = KioskItems.Groups().Where(g => chosen.Count == 0 || chosen.Contains(g.Id)).ToList();
        var shown = groups.Select(g => g.Id).ToHashSet();
        var items = Item.GetAll(null, false, false, true, false)
            .Where(i => chosen.Count == 0 || shown.Contains(i.GroupId))
            .ToList();

        var code = (StationSettings.Load().EntityCodeOnImortExport ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault();
        var locations = Location.GetAll(null, false).ToList();
        var locationId = locations.Count == 0 ? 0 : KioskContext.PickLocation(locations, code).Id;

        var stock = new Dictionary<long, double>();
        using (var reader = BusinessDomain.DataAccessProvider.ExecuteReader(
                   "SELECT GoodID, SUM(Qtty) FROM store WHERE ObjectID = @location GROUP BY GoodID",
                   new DbParam("location", locationId)))
        {
            while (reader.Read())
                stock[Convert.ToInt64(reader[0])] = reader.IsDBNull(1) ? 0 : Convert.ToDouble(reader[1]);
        }

        return new Catalog(groups, items, stock);
    }

    /// <summary>True when both list the same groups and the same items with the same names, codes, group and price.</summary>
    public bool SameShapeAs(Catalog other) =>
        other != null &&
        Groups.Select(g => (g.Id, g.Name)).SequenceEqual(other.Groups.Select(g => (g.Id, g.Name))) &&
        Items.Select(Shape).SequenceEqual(other.Items.Select(Shape));

    static (long, string, string, string, long, double) Shape(Item i) => (i.Id, i.Name, i.Code, i.BarCode, i.GroupId, i.RetailPrice);

    /// <summary>The stock of every item, by item id.</summary>
    public IReadOnlyDictionary<long, double> Availability() => new Dictionary<long, double>(stock);

    /// <summary>Takes the stock of a fresher read and returns the ids of the items whose stock changed.</summary>
    public IReadOnlyCollection<long> ApplyAvailability(IReadOnlyDictionary<long, double> fresh)
    {
        var changed = stock.Keys.Union(fresh.Keys)
            .Where(id => Math.Abs(Stock(id) - (fresh.TryGetValue(id, out var q) ? q : 0)) > 1e-9)
            .ToList();
        foreach (var id in changed)
            stock[id] = fresh.TryGetValue(id, out var q) ? q : 0;
        return changed;
    }
}
