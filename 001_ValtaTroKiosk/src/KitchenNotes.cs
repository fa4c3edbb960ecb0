using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Restaurant;

namespace ValtaTro.Kiosk;

/// <summary>The modifier choices for an item, and what they and the note join into.</summary>
public static class KitchenNotes
{
    /// <param name="item">the basket line's item, whose group picks the modifiers.</param>
    public static IReadOnlyList<string> Options(Item item)
    {
        var modifiers = RestaurantModifiers.Load();
        var group = ItemsGroup.GetById(Math.Abs(item.GroupId))?.Code ?? string.Empty;

        return RestaurantModifiers.For(modifiers, group);
    }

    /// <summary>Keeps the change note of whatever was there already.</summary>
    public static string Compose(IEnumerable<string> modifiers, string? note, string? previous)
        => RestaurantNote.Compose(modifiers, note, KdsNote.Parse(previous).ChangeNote);
}
