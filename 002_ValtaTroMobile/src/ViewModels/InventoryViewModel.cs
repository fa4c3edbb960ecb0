/*
 * Builds waste lines or stock-count lines from a catalog loaded on a pool thread. Taps on item
 * rows, or an exact barcode in the search box, call Add, which either creates a line at one unit
 * or adds one unit to the line already there for that item. Each mode has its own collection, and
 * HasLines looks only at the current one. While it has lines, the mode cannot change and leaving
 * asks for confirmation. Commit saves the lines through Inventory, clears them, reloads the
 * catalog and shows the same items again with fresh stock.
 */
using System.Collections.ObjectModel;
using ValtaTro.Kiosk;
using Warehouse.Business.Entities;

namespace ValtaTro.Mobile.ViewModels;

/// <summary>
/// Mermas y toma de inventario. En merma, cada toque de un artículo suma una
/// unidad a descartar; en la toma, una unidad contada contra lo que dice el
/// stock. Guardar registra la merma o la toma; salir con líneas sin guardar
/// pide confirmación.
/// </summary>
public sealed class InventoryViewModel : ViewModelBase
{
    private readonly Action back;
    private readonly Action logout;
    /// <summary>
    /// Starts in waste mode, matching the hint the constructor sets.
    /// </summary>
    private bool isWaste = true;
    private bool isBusy;
    private string searchText = string.Empty;
    private string wasteNote = string.Empty;
    private string hint = string.Empty;
    private GroupTile selectedGroup;
    private ConfirmViewModel confirm;
    /// <summary>
    /// Null until Load finishes. Until then a search or a group selection shows no items.
    /// </summary>
    private Catalog catalog;

    public InventoryViewModel(KioskContext context, Action back, Action logout, Action? promoAction)
    {
        Context = context;
        this.back = back;
        this.logout = logout;
        // Both ways out go through Leave, so pending lines always ask first.
        BackCommand = new Command(() => Leave(back));
        ExitCommand = new Command(() => Leave(logout));
        // Disabled when no promo action was given.
        PromoCommand = new Command(() => promoAction?.Invoke(), () => promoAction is not null);
        WasteModeCommand = new Command(() => SetMode(true));
        CountModeCommand = new Command(() => SetMode(false));
        SearchCommand = new Command(Search);
        AddCommand = new ParamCommand(p => { if (p is InventoryItemRow row) Add(row.Item); });
        // Commit needs lines in the current mode and no load or save in progress.
        CommitCommand = new Command(Commit, () => HasLines && !IsBusy);
        // An add or remove in either collection changes HasLines, ActionText and the mode switch.
        WasteLines.CollectionChanged += (_, _) => LinesChanged();
        Lines.CollectionChanged += (_, _) => LinesChanged();
        WatchTheme();
        Hint = Tr.T("Touch an item once for each unit thrown away.");
        Load();
    }

    public KioskContext Context { get; }
    public Command BackCommand { get; }
    public Command ExitCommand { get; }
    public Command PromoCommand { get; }
    public Command WasteModeCommand { get; }
    public Command CountModeCommand { get; }
    public Command SearchCommand { get; }
    public ParamCommand AddCommand { get; }
    public Command CommitCommand { get; }

    public string BannerText => Context.Location.Name;
    public string StaffLine => Context.User.Name;
    public bool SessionLineVisible => !string.IsNullOrWhiteSpace(StaffLine);

    /// <summary>Con líneas a medio hacer no se cambia de modo: se mezclarían.</summary>
    public bool ModeSwitchVisible => !HasLines;
    /// <summary>
    /// isWaste has no setter, so SetMode raises these two by hand.
    /// </summary>
    public bool IsWaste => isWaste;
    public bool IsCount => !isWaste;

    public string Hint { get => hint; private set => Set(ref hint, value ?? string.Empty); }

    public bool IsBusy
    {
        get => isBusy;
        private set { if (Set(ref isBusy, value)) CommitCommand.RaiseCanExecuteChanged(); }
    }

    public string SearchText { get => searchText; set => Set(ref searchText, value ?? string.Empty); }

    public ObservableCollection<GroupTile> Groups { get; } = new();
    public bool GroupsVisible => Groups.Count > 0;

    public GroupTile SelectedGroup
    {
        get => selectedGroup;
        set
        {
            // Choosing the group already selected does not refresh the list, because Set returns
            // false. A null selection leaves the current items in place.
            if (!Set(ref selectedGroup, value) || value is null) return;
            Show(catalog?.Items.Where(i => i.GroupId == value.Group.Id) ?? Enumerable.Empty<Item>());
        }
    }

    public ObservableCollection<InventoryItemRow> Items { get; } = new();
    public bool ItemsVisible => Items.Count > 0;

    public ObservableCollection<WasteLineRow> WasteLines { get; } = new();
    public ObservableCollection<StockCountRow> Lines { get; } = new();
    public bool HasLines => isWaste ? WasteLines.Count > 0 : Lines.Count > 0;

    /// <summary>El motivo de la merma o la nota de la toma.</summary>
    public string WasteNote { get => wasteNote; set => Set(ref wasteNote, value ?? string.Empty); }

    /// <summary>
    /// Waste lines of 2 and 1.5 units read "Write off 3.5 units". The "0.###" format drops trailing
    /// zeros, so 3.0 shows as "3".
    /// </summary>
    public string ActionText => isWaste
        ? Tr.T("Write off {0} units", WasteLines.Sum(l => l.Quantity).ToString("0.###"))
        : Tr.T("Save the count of {0} items", Lines.Count);

    public ConfirmViewModel Confirm
    {
        get => confirm;
        private set { if (Set(ref confirm, value)) Raise(nameof(LeaveConfirmShown)); }
    }
    public bool LeaveConfirmShown => confirm is not null;

    private async void Load()
    {
        // Busy during the load also keeps Commit disabled.
        IsBusy = true;
        try
        {
            catalog = await Task.Run(Catalog.Load);
            Groups.Clear();
            foreach (var group in catalog.Groups) Groups.Add(new GroupTile(group));
            Raise(nameof(GroupsVisible));
        }
        catch (Exception ex)
        {
            Hint = Tr.T("The items could not be read: ") + ex.GetBaseException().Message;
        }
        finally { IsBusy = false; }
    }

    private void SetMode(bool waste)
    {
        // Ignored while lines are pending, or when the mode is already the one asked for.
        if (HasLines || isWaste == waste) return;
        isWaste = waste;
        Hint = waste
            ? Tr.T("Touch an item once for each unit thrown away.")
            : Tr.T("Touch an item once for each unit counted; what the stock says is shown beside it.");
        foreach (var name in new[] { nameof(IsWaste), nameof(IsCount), nameof(HasLines), nameof(ActionText), nameof(ModeSwitchVisible) })
            Raise(name);
        CommitCommand.RaiseCanExecuteChanged();
    }

    private void Search()
    {
        var text = SearchText.Trim();
        if (catalog is null || text.Length == 0) { Show(Enumerable.Empty<Item>()); return; }
        // The first item whose barcode or code equals the text, ignoring case, is taken.
        var exact = catalog.Items.FirstOrDefault(i => string.Equals(i.BarCode, text, StringComparison.OrdinalIgnoreCase)
                                                      || string.Equals(i.Code, text, StringComparison.OrdinalIgnoreCase));
        // Only a barcode match adds a unit straight away. If the text equals an item's code
        // instead, that item is just shown alone, waiting for a tap.
        if (exact is not null && string.Equals(exact.BarCode, text, StringComparison.OrdinalIgnoreCase))
        {
            // Lo escaneado suma derecho.
            Add(exact);
            SearchText = string.Empty;
            return;
        }
        // With no exact match, any item whose name or code contains the text is listed.
        Show(exact is not null ? new[] { exact }
            : catalog.Items.Where(i => (i.Name ?? string.Empty).Contains(text, StringComparison.CurrentCultureIgnoreCase)
                                       || (i.Code ?? string.Empty).Contains(text, StringComparison.CurrentCultureIgnoreCase)));
    }

    private void Show(IEnumerable<Item> items)
    {
        Items.Clear();
        // At most 60 rows are shown. The stock reads 0 when there is no catalog.
        foreach (var item in items.Take(60))
            Items.Add(new InventoryItemRow(this, item, catalog?.Stock(item.Id) ?? 0));
        Raise(nameof(ItemsVisible));
    }

    private void Add(Item item)
    {
        if (isWaste)
        {
            var row = WasteLines.FirstOrDefault(l => l.Item.Id == item.Id);
            // A new line starts at one unit. A bump changes only the row's quantity, not the
            // collection, so LinesChanged is called by hand.
            if (row is null) WasteLines.Add(new WasteLineRow(item, r => WasteLines.Remove(r)));
            else { row.Quantity += 1; LinesChanged(); }
        }
        else
        {
            var row = Lines.FirstOrDefault(l => l.Item.Id == item.Id);
            // The expected stock is read once, when the line is created. Later taps only raise
            // Counted.
            if (row is null) Lines.Add(new StockCountRow(item, Inventory.Expected(Context, item), r => Lines.Remove(r)));
            else { row.Counted += 1; LinesChanged(); }
        }
    }

    private void LinesChanged()
    {
        foreach (var name in new[] { nameof(HasLines), nameof(ActionText), nameof(ModeSwitchVisible) }) Raise(name);
        CommitCommand.RaiseCanExecuteChanged();
    }

    private async void Commit()
    {
        IsBusy = true;
        try
        {
            var note = WasteNote;
            if (isWaste)
            {
                // The rows are copied into plain lines before the save runs on a pool thread.
                var lines = WasteLines.Select(l => new Inventory.WasteLine(l.Item, l.Quantity)).ToList();
                await Task.Run(() => Inventory.SaveWaste(Context, lines, note));
                Hint = Tr.T("Waste of {0} units written off.", lines.Sum(l => l.Quantity).ToString("0.###"));
                // Clearing fires LinesChanged, which empties HasLines and shows the mode switch
                // again.
                WasteLines.Clear();
            }
            else
            {
                var counts = Lines.Select(l => new Inventory.Count(l.Item, l.Expected, l.Counted)).ToList();
                await Task.Run(() => Inventory.SaveStockTaking(Context, counts, note));
                Hint = Tr.T("The count of {0} items is saved.", counts.Count);
                Lines.Clear();
            }
            WasteNote = string.Empty;
            // The catalog is reloaded so the stock beside each item reflects the save.
            catalog = await Task.Run(Catalog.Load);
            // ToList takes the items before Show clears Items; without it, Show would enumerate a
            // collection it is emptying.
            Show(Items.Select(r => r.Item).ToList());
        }
        catch (Exception ex)
        {
            // On failure the lines and the note are kept, so the save can be tried again.
            Hint = ex.GetBaseException().Message;
        }
        finally { IsBusy = false; }
    }

    /// <summary>Salir con líneas sin guardar pregunta antes; sin ellas sale derecho.</summary>
    private void Leave(Action go)
    {
        // Confirm being non-null shows the question. Yes clears it and navigates; No only clears
        // it.
        if (!HasLines) { go(); return; }
        Confirm = new ConfirmViewModel(
            Tr.T("Leave without saving?"),
            isWaste ? Tr.T("The waste written here is lost.") : Tr.T("The count written here is lost."),
            Tr.T("Leave"), () => { Confirm = null; go(); },
            () => Confirm = null);
    }
}

/// <summary>Una pregunta con sí y no, sobre la pantalla.</summary>
public sealed class ConfirmViewModel
{
    /// <summary>
    /// The commands run the callbacks without closing anything themselves. The caller clears its
    /// Confirm inside both callbacks.
    /// </summary>
    public ConfirmViewModel(string title, string message, string yesText, Action yes, Action no)
    {
        Title = title;
        Message = message;
        YesText = yesText;
        YesCommand = new Command(yes);
        NoCommand = new Command(no);
    }

    public string Title { get; }
    public string Message { get; }
    public string YesText { get; }
    public Command YesCommand { get; }
    public Command NoCommand { get; }
}

/// <summary>Un grupo de artículos para elegir.</summary>
public sealed class GroupTile
{
    public GroupTile(ItemsGroup group) => Group = group;

    public ItemsGroup Group { get; }
    public string Title => Group.Name;
}

/// <summary>Un artículo encontrado: tocarlo suma una unidad en el modo elegido.</summary>
public sealed class InventoryItemRow
{
    public InventoryItemRow(InventoryViewModel parent, Item item, double stock)
    {
        Parent = parent;
        Item = item;
        // The stock is fixed when the row is made. After a commit, the rows are rebuilt to show
        // new values.
        Stock = stock;
    }

    public InventoryViewModel Parent { get; }
    public Item Item { get; }
    public double Stock { get; }
    public string Label => Item.Name;
    public string Subtitle => Tr.T("{0} · in stock {1}", Item.Code, Stock.ToString("0.###"));
}

/// <summary>Una línea de la merma; tocarla la quita.</summary>
public sealed class WasteLineRow : ViewModelBase
{
    /// <summary>
    /// A new waste line already counts the tap that created it.
    /// </summary>
    private double quantity = 1;

    public WasteLineRow(Item item, Action<WasteLineRow> remove)
    {
        Item = item;
        RemoveCommand = new Command(() => remove(this));
    }

    public Item Item { get; }
    public Command RemoveCommand { get; }
    /// <summary>
    /// Subtitle depends on Quantity, so it is raised whenever Quantity changes.
    /// </summary>
    public double Quantity { get => quantity; set { if (Set(ref quantity, value)) Raise(nameof(Subtitle)); } }
    public string Label => Item.Name;
    public string Subtitle => Tr.T("{0} to throw away", Quantity.ToString("0.###"));
}

/// <summary>Una línea de la toma: lo contado contra lo que dice el stock; tocarla la quita.</summary>
public sealed class StockCountRow : ViewModelBase
{
    /// <summary>
    /// A new count line already counts the tap that created it.
    /// </summary>
    private double counted = 1;

    public StockCountRow(Item item, double expected, Action<StockCountRow> remove)
    {
        Item = item;
        Expected = expected;
        RemoveCommand = new Command(() => remove(this));
    }

    public Item Item { get; }
    /// <summary>
    /// The stock figure when the line was created, saved beside the counted amount.
    /// </summary>
    public double Expected { get; }
    public Command RemoveCommand { get; }
    public double Counted { get => counted; set { if (Set(ref counted, value)) Raise(nameof(Subtitle)); } }
    public string Label => Item.Name;
    public string Subtitle => Tr.T("counted {0} · the stock says {1}", Counted.ToString("0.###"), Expected.ToString("0.###"));
}
