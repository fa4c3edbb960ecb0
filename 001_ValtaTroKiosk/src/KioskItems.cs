namespace ValtaTro.Kiosk;

using Warehouse.Business;
using Warehouse.Business.Entities;

using ValtaTro.Sync;

/// <summary>Creating, changing and validating catalogue items from the station.</summary>
public static class KioskItems
{
    /// <summary>A new item code built from the terminal code and the moment it is made.</summary>
    public static string NewCode(string terminalCode, DateTime now)
    {
        var prefix = (terminalCode ?? string.Empty).Trim();

        return "T" + (prefix.Length > 0 ? prefix : "0") + "-" + now.ToString("yyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Creates a catalogue item, with a code of its own if the operator did not give one.</summary>
    /// <remarks>
    /// An item created here is added to <see cref="PendingItems"/> so that it is sent on with the next sync.
    /// </remarks>
    public static Item Create(Fields fields, long groupId, string terminalCode)
    {
        // The group is the one thing an item cannot do without: it is chosen from the list or typed as its name, never
        // left blank.
        if (groupId <= 1) throw new InvalidOperationException(Translator.GetString("Choose a group or write a new one."));

        var item = new Item();

        var given = (fields.Code ?? string.Empty).Trim();

        if (given.Length == 0) given = NewCode(terminalCode, BusinessDomain.Now);

        Validate(fields with { Code = given }, editing: item);

        item.Code = given;
        item.GroupId = groupId;

        Apply(item, fields);

        // One price is what the shop has; the other eight are in it so that a later choice of a particular price group
        // finds the same figure rather than a zero.
        item.WholesalePrice = item.PriceGroup1 = item.PriceGroup2 = item.PriceGroup3 = item.PriceGroup4 = item.PriceGroup5 = item.PriceGroup6 = item.PriceGroup7 = item.PriceGroup8 = item.RetailPrice;
        item.CommitChanges();

        PendingItems.Add(item.Code);

        return item;
    }

    /// <summary>Changes an existing item, keeping its code when none is given.</summary>
    public static Item Update(Item item, Fields fields, long groupId)
    {
        // The same rule as creation: an item cannot be left without a group.
        if (groupId <= 1) throw new InvalidOperationException(Translator.GetString("Choose a group or write a new one."));

        var replacing = (fields.Code ?? string.Empty).Trim();

        var next = fields with { Code = replacing.Length > 0 ? replacing : item.Code };

        Validate(next, editing: item);

        var previous = item.RetailPrice;

        item.Code = next.Code;
        item.GroupId = groupId;

        Apply(item, next);

        // The other prices that still held the old retail price move with it; those given a different figure keep it.
        if (item.WholesalePrice == previous) item.WholesalePrice = item.RetailPrice;

        if (item.PriceGroup1 == previous) item.PriceGroup1 = item.RetailPrice;
        if (item.PriceGroup2 == previous) item.PriceGroup2 = item.RetailPrice;
        if (item.PriceGroup3 == previous) item.PriceGroup3 = item.RetailPrice;
        if (item.PriceGroup4 == previous) item.PriceGroup4 = item.RetailPrice;
        if (item.PriceGroup5 == previous) item.PriceGroup5 = item.RetailPrice;
        if (item.PriceGroup6 == previous) item.PriceGroup6 = item.RetailPrice;
        if (item.PriceGroup7 == previous) item.PriceGroup7 = item.RetailPrice;
        if (item.PriceGroup8 == previous) item.PriceGroup8 = item.RetailPrice;

        item.CommitChanges();

        PendingItems.Add(item.Code);

        return item;
    }

    /// <summary>Refuses a name of no use and a code two items cannot share.</summary>
    public static void Validate(Fields fields, Item? editing = null)
    {
        if (string.IsNullOrWhiteSpace(fields.Name)) throw new InvalidOperationException(Translator.GetString("A name is required."));

        if (fields.Price < 0) throw new InvalidOperationException(Translator.GetString("The price cannot be negative."));
        if (fields.Cost < 0) throw new InvalidOperationException(Translator.GetString("The cost cannot be negative."));

        // An item does not clash with itself, so editing it can keep its code.
        var editingId = editing?.Id ?? 0;

        var code = (fields.Code ?? string.Empty).Trim();

        if (code.Length > 0)
        {
            var taken = Item.GetByCode(code);

            if (taken is not null && taken.Id != editingId) throw new InvalidOperationException(string.Format(Translator.GetString("Another item already has the code «{0}»."), code));
        }

        var barCode = (fields.BarCode ?? string.Empty).Trim();

        if (barCode.Length > 0)
        {
            var taken = Item.GetByBarCode(barCode);

            if (taken is not null && taken.Id != editingId) throw new InvalidOperationException(string.Format(Translator.GetString("Another item already has the bar code «{0}»."), barCode));
        }
    }

    /// <summary>The group called this — found, or created if it does not exist yet.</summary>
    public static ItemsGroup EnsureGroup(string name)
    {
        var trimmed = (name ?? string.Empty).Trim();

        if (trimmed.Length == 0) throw new InvalidOperationException(Translator.GetString("Choose a group or write a new one."));

        var existing = ItemsGroup.GetByName(trimmed);

        if (existing is null || existing.Id <= 0)
        {
            existing = new ItemsGroup { Name = trimmed, Name2 = trimmed };
            existing.CommitChanges();
        }

        // When the station keeps a list of its groups, a group it did not have yet is added to it.
        var onFile = StationCatalog.Groups();

        if (onFile.Count > 0 && !onFile.Contains(existing.Id)) StationCatalog.SaveGroups(onFile.Append(existing.Id));

        return existing;
    }

    /// <summary>The named groups an item may be filed under, sorted by name.</summary>
    public static IReadOnlyList<ItemsGroup> Groups() => ItemsGroup.GetAllFlat()
        .Where(g => g.Id > 1 && !string.IsNullOrWhiteSpace(g.Name))
        .OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
        .ToList();

    /// <summary>Every VAT rate the shop has, in order of id.</summary>
    public static IReadOnlyList<VATGroup> VatGroups() => VATGroup.GetAll()
        .Where(v => v is not null && v.Id > 0)
        .OrderBy(v => v.Id)
        .ToList();

    static void Apply(Item item, Fields fields)
    {
        item.Name = fields.Name.Trim();
        item.Name2 = item.Name;

        item.BarCode = (fields.BarCode ?? string.Empty).Trim();

        var unit = (fields.Unit ?? string.Empty).Trim();

        item.MUnit = unit.Length > 0 ? unit : Translator.GetString("pcs.");

        item.RetailPrice = fields.Price;
        item.Cost = fields.Cost;

        item.VatGroupId = fields.VatGroupId > 0 ? fields.VatGroupId : VATGroup.DefaultVATGroupId;
    }

    public sealed record Fields(string Name, string Code, string BarCode, string Unit, double Price, double Cost, long VatGroupId);
}
