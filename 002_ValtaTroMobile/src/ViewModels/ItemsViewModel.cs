/*
 * Shows the catalogue items in a searchable list and switches to a form for creating or changing
 * one. The constructor wires the commands and calls Reload, which reads every item and the groups,
 * then Refill copies the items that match the search into Items. New and Edit both go through
 * Open, which copies an item's fields into the string properties and shows the form. Save parses
 * the price and cost, validates, resolves the group by name, then creates or updates, goes back to
 * the list, reloads and calls the saved callback.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using ValtaTro.Kiosk;
using Warehouse.Business.Entities;

namespace ValtaTro.Mobile.ViewModels;

/// <summary>
/// The catalogue's items at the terminal (from the "More" menu): the list with its search, a new item,
/// or one touched to change it in the form. What is saved is on the counter at once.
/// </summary>
public sealed class ItemsViewModel : ViewModelBase
{
    private readonly KioskContext context;
    private readonly Action saved;
    /// <summary>
    /// Every item from the last Reload; Items is only the filtered view of it, so typing a search
    /// never reads the store again.
    /// </summary>
    private List<Item> all = new();
    /// <summary>
    /// Null while the form holds a new item; Save uses this to choose Create or Update.
    /// </summary>
    private Item? editing;
    private bool isForm;
    private string search = string.Empty, error = string.Empty;
    private string name = string.Empty, code = string.Empty, barCode = string.Empty, unit = string.Empty,
                   price = string.Empty, cost = string.Empty, groupName = string.Empty;
    private VATGroup? vatGroup;

    public ItemsViewModel(KioskContext context, Action back, Action saved)
    {
        this.context = context;
        this.saved = saved;
        BackCommand = new Command(back);
        NewCommand = new Command(() => Open(null));
        EditCommand = new ParamCommand(p => { if (p is Item item) Edit(item); });
        // Picking a group only fills the group name text; the group itself is looked up or made by
        // that name at save time.
        PickGroupCommand = new ParamCommand(p => { if (p is ItemsGroup g) GroupName = g.Name; });
        ListCommand = new Command(() => IsForm = false);
        SaveCommand = new Command(Save);
        VatGroups = KioskItems.VatGroups();
        Reload();
    }

    public Command BackCommand { get; }
    public Command NewCommand { get; }
    public ParamCommand EditCommand { get; }
    public ParamCommand PickGroupCommand { get; }
    public Command ListCommand { get; }
    public Command SaveCommand { get; }

    public ObservableCollection<Item> Items { get; } = new();
    public IReadOnlyList<ItemsGroup> Groups { get; private set; } = Array.Empty<ItemsGroup>();
    public IReadOnlyList<VATGroup> VatGroups { get; }

    public bool CanCreate => KioskPermissions.Can(KioskPermissions.NewItem);

    public bool IsForm
    {
        get => isForm;
        // Switching between list and form clears Error so a message from one doesn't linger on the
        // other; IsList is derived, so it is raised by hand.
        private set { if (Set(ref isForm, value)) { Raise(nameof(IsList)); Error = string.Empty; } }
    }

    public bool IsList => !IsForm;

    public string SearchText
    {
        get => search;
        // The list is refiltered only when Set reports that the text changed.
        set { if (Set(ref search, value ?? string.Empty)) Refill(); }
    }

    /// <summary>
    /// A null becomes an empty string, which lets Open pass item?.Name for a new item and get blank
    /// fields.
    /// </summary>
    public string Name { get => name; set => Set(ref name, value ?? string.Empty); }
    public string Code { get => code; set => Set(ref code, value ?? string.Empty); }
    public string BarCode { get => barCode; set => Set(ref barCode, value ?? string.Empty); }
    public string Unit { get => unit; set => Set(ref unit, value ?? string.Empty); }
    public string Price { get => price; set => Set(ref price, value ?? string.Empty); }
    public string Cost { get => cost; set => Set(ref cost, value ?? string.Empty); }
    public string GroupName { get => groupName; set => Set(ref groupName, value ?? string.Empty); }
    public VATGroup? VatGroup { get => vatGroup; set => Set(ref vatGroup, value); }

    public string Error { get => error; private set { if (Set(ref error, value)) Raise(nameof(HasError)); } }
    public bool HasError => Error.Length > 0;

    /// <summary>Reads the items and the groups again (after a save, a new group is among them).</summary>
    private void Reload()
    {
        all = Item.GetAll(null, false, false, true, false).ToList();
        Groups = KioskItems.Groups();
        // Groups has a private setter with no notification of its own, so the view is told here.
        Raise(nameof(Groups));
        Refill();
    }

    private void Refill()
    {
        Items.Clear();
        // Trimmed, so a search of only spaces shows the whole list.
        var text = search.Trim();
        // The matching rule is shared with SaleViewModel.Matches instead of being kept here.
        foreach (var item in all.Where(i => text.Length == 0 || SaleViewModel.Matches(i, text))) Items.Add(item);
    }

    private void Edit(Item item)
    {
        // Only changing an item is checked against the EditItem permission here; on refusal the
        // list stays and Error shows the message.
        if (KioskPermissions.Cannot(KioskPermissions.EditItem))
        {
            Error = Tr.T("Your user cannot do that.");
            return;
        }
        Open(item);
    }

    /// <summary>The form with the item's fields, or empty for a new one.</summary>
    private void Open(Item? item)
    {
        editing = item;
        Name = item?.Name;
        Code = item?.Code;
        BarCode = item?.BarCode;
        Unit = item?.MUnit;
        // "0.####" writes at most four decimals and no trailing zeros, so 12.50 shows as "12.5"
        // and 3 as "3"; for a new item the result is null and the setter makes it empty.
        Price = item?.RetailPrice.ToString("0.####", CultureInfo.CurrentCulture);
        Cost = item?.Cost.ToString("0.####", CultureInfo.CurrentCulture);
        GroupName = Groups.FirstOrDefault(g => g.Id == item?.GroupId)?.Name;
        // Falls back to the first VAT group when none matches the item or the item is new; stays
        // null only if there are no VAT groups.
        VatGroup = VatGroups.FirstOrDefault(v => v.Id == item?.VatGroupId) ?? VatGroups.FirstOrDefault();
        IsForm = true;
    }

    /// <summary>A number of the form as the counter reads it; an empty one is 0.</summary>
    private bool Number(string text, string refusal, out double value)
    {
        // On failure the translated refusal goes to Error and the caller stops.
        if (ShiftViewModel.TryAmount(text, out value)) return true;
        Error = Tr.T(refusal);
        return false;
    }

    private void Save()
    {
        // The cost is parsed only if the price passed, so only the first bad field's message
        // shows.
        if (!Number(Price, "The price is not a number.", out var retail) || !Number(Cost, "The cost is not a number.", out var bought)) return;
        try
        {
            // With no VAT group chosen, 0 is passed as its id.
            var fields = new KioskItems.Fields(Name, Code, BarCode, Unit, retail, bought, VatGroup?.Id ?? 0);
            // Refused before the group is looked up, so that a refused item leaves no new group behind.
            KioskItems.Validate(fields, editing);
            var groupId = KioskItems.EnsureGroup(GroupName).Id;
            // A new item is created at the terminal's location code.
            if (editing is null) KioskItems.Create(fields, groupId, context.Location.Code);
            else KioskItems.Update(editing, fields, groupId);
            // Leaving the form before Reload clears Error; Reload then brings in any group that
            // EnsureGroup has just made.
            IsForm = false;
            Reload();
            saved();
        }
        catch (Exception ex)
        {
            // The innermost exception's message is shown and the form keeps its fields, so the
            // user can correct them and save again.
            Error = ex.GetBaseException().Message;
        }
    }
}
