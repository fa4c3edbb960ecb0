/*
 * Runs the counter sale and holds all of its screen state. Group tiles and item tiles are built
 * from the Catalog, and the line rows are rebuilt each time the cart raises Changed. The modal
 * sheets open and close through the Sheet property, which also sets BackgroundSync's ChargeOpen
 * flag while a payment sheet is open. The line editor is a fresh LineEditorViewModel on every key,
 * and the typed text lives in this class's editing fields. Payment builds TenderRows that are
 * converted through PaymentCurrency.Rate and settled in ChargeAsync. The constructor subscribes to
 * Cart and BackgroundSync events and replaces the shared CustomerDisplay, and Dispose undoes all
 * three, so it must run when the screen is left.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Media.Imaging;
using ValtaTro.Kiosk;
using ValtaTro.Kiosk.Devices;
using Warehouse.Business.Entities;

namespace ValtaTro.Mobile.ViewModels;

/// <summary>The sheets the counter opens over the sale.</summary>
public enum SaleSheet { None, Payment, Delivery, Partner, NewPartner, KitchenNote }

/// <summary>
/// La venta de mostrador, donde entra el cajero al firmar: el catálogo por
/// grupos, la búsqueda y el lector de códigos, las líneas del carrito (de
/// mostrador o de una mesa), el editor de línea, el cliente, la nota de
/// cocina, el cobro en varias formas y monedas con su vuelto, el ticket, la
/// comanda de la mesa, sincronizar ahora y el menú «Más».
/// </summary>
public sealed class SaleViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Also gates CanSplit: without this handler the split is never offered, because the split
    /// parts have nowhere to go.
    /// </summary>
    private readonly Action<IReadOnlyList<DiningRoom.SplitPart>>? showDelivery;
    private readonly Action<Location, IReadOnlyList<DiningRoom.SplitPart>>? moveTableFrom;
    private readonly Action? showTables;
    /// <summary>
    /// Collects the keyboard-wedge characters with their times through ScanText, and ScanEnter
    /// decides whether they arrived fast enough to count as a code.
    /// </summary>
    private readonly ScanBuffer scan = new();
    private SaleSheet sheet;
    private SplitViewModel? split;
    private bool moreOpen;
    /// <summary>
    /// The selected group's id. Zero means no group filter, and Refill then shows every item.
    /// </summary>
    private long groupId;
    private string search = string.Empty;
    private string message = string.Empty;
    private string paymentError = string.Empty;
    private bool printReceipt;
    private bool busy;
    private PartnerPickerViewModel? partnerPicker;
    private LineEditorViewModel? lineEditor;

    // La línea que se está editando y lo que lleva escrito cada campo.
    private CartLine? editing;
    /// <summary>
    /// Picks which field the pad keys write to: "q" is quantity, "d" is discount and "p" is price.
    /// </summary>
    private string editField = "q";
    /// <summary>
    /// The discount and price texts are kept here because BuildEditor replaces the editor on every
    /// key. The quantity text is instead read back from the current LineEditor.
    /// </summary>
    private string editDiscount = string.Empty;
    private string editPrice = string.Empty;
    /// <summary>
    /// The line whose kitchen-note sheet is open. ApplyKitchenNote and CloseSheet both clear it.
    /// </summary>
    private CartLine? kitchenLine;
    /// <summary>
    /// The price group the item tiles were priced with. OnCartChanged compares the cart's price
    /// group against it to know when the tile prices are stale.
    /// </summary>
    private PriceGroup? shownPrices;
    private string kitchenNote = string.Empty;

    /// <summary>
    /// A null optional action leaves its «Más» entry out. The last steps subscribe, replace the
    /// display, load the catalogue and fill the lines for a cart that may already hold some, as a
    /// table's does.
    /// </summary>
    public SaleViewModel(KioskContext context, Catalog catalog, ICart cart,
                         Action back, Action after,
                         Action? showTables,
                         Action<Location, IReadOnlyList<DiningRoom.SplitPart>>? moveTableFrom,
                         Action? showReturns, Action showShift, Action? showOrders,
                         Action<IReadOnlyList<DiningRoom.SplitPart>>? showDelivery,
                         Action? showPurchases, Action? showInventory, Action? showReports, Action? showLicense,
                         string? notice, PromoLinks? promos,
                         bool chargeThroughCentral)
    {
        Context = context;
        Catalog = catalog;
        Cart = cart;
        Notice = notice ?? string.Empty;
        ChargeThroughCentral = chargeThroughCentral;
        this.showDelivery = showDelivery;
        this.moveTableFrom = moveTableFrom;
        this.showTables = showTables;
        BackCommand = new Command(back);
        CentralCommand = new Command(after);
        MoreCommand = new Command(() => MoreOpen = !MoreOpen);
        CloseSheetCommand = new Command(CloseSheet);
        // The search field is cleared directly rather than through SearchText, so Refill runs
        // once. The raise keeps the bound box in step.
        PickGroupCommand = new ParamCommand(p => { if (p is SaleGroupTile g) { groupId = g.Id; search = string.Empty; Raise(nameof(SearchText)); Refill(); } });
        AddItemCommand = new ParamCommand(p => { if (p is SaleItemTile t) Add(t.Item); });
        EditLineCommand = new ParamCommand(p => { if (p is SaleLineRow r) OpenEditor(r.Line); });
        ChargeCommand = new Command(() => OpenPayment(false));
        // The task is dropped on purpose: ChargeAsync reports every outcome through PaymentError
        // or Message.
        ConfirmChargeCommand = new Command(() => _ = ChargeAsync());
        FillTenderCommand = new ParamCommand(p => { if (p is TenderRow t) Fill(t); });
        PartnerCommand = new Command(() => OpenPartner(false));
        SendCommand = new Command(Send);
        SplitCommand = new Command(OpenSplit);
        MoveCommand = new Command(() => { if (Cart is TableTicket t) moveTableFrom?.Invoke(t.Table, null!); });
        SyncNowCommand = new Command(() => _ = SyncNowAsync());
        DismissVersionCommand = new Command(() => { BackgroundSync.Instance.DismissVersionNotice(); OnSyncChanged(); });
        ToggleKitchenOptionCommand = new ParamCommand(p => { if (p is KitchenOption o) o.On = !o.On; });
        ApplyKitchenNoteCommand = new Command(ApplyKitchenNote);

        // El menú «Más»: solo las pantallas que ya funcionan.
        if (showTables is not null) MoreEntries.Add(new MoreEntry(Tr.T("Tables"), new Command(showTables)));
        // The move entry needs both showOrders and a table cart. MoveCommand itself does nothing
        // for a counter cart.
        if (showOrders is not null && cart.IsTable) MoreEntries.Add(new MoreEntry(Tr.T("Move to another table"), MoveCommand));
        if (showReturns is not null) MoreEntries.Add(new MoreEntry(Tr.T("Returns"), new Command(showReturns)));
        MoreEntries.Add(new MoreEntry(Tr.T("Cash shift"), new Command(showShift)));
        if (showPurchases is not null) MoreEntries.Add(new MoreEntry(Tr.T("Purchases"), new Command(showPurchases)));
        if (showInventory is not null) MoreEntries.Add(new MoreEntry(Tr.T("Inventory"), new Command(showInventory)));
        if (showReports is not null) MoreEntries.Add(new MoreEntry(Tr.T("Reports"), new Command(showReports)));
        if (showLicense is not null) MoreEntries.Add(new MoreEntry(Tr.T("Licence"), new Command(showLicense)));
        if (promos is not null) MoreEntries.Add(new MoreEntry(Tr.T("More from SyneVik"), new Command(promos.About)));
        // "Sync now" is added unconditionally, as the last entry.
        MoreEntries.Add(new MoreEntry(Tr.T("Sync now"), SyncNowCommand));

        // Both handlers are removed in Dispose. Without that, the BackgroundSync singleton would
        // keep this screen alive.
        Cart.Changed += OnCartChanged;
        BackgroundSync.Instance.Changed += OnSyncChanged;
        // La ventana al cliente sigue al carrito que está en pantalla.
        CustomerDisplay.Instance?.Stop();
        // The previous display is stopped first, so only one display follows a cart at a time.
        CustomerDisplay.Instance = new CustomerDisplay(null, MobileSettings.Load, cart, Tr.T("Welcome"), CustomerLed.Instance);
        CustomerDisplay.Instance.Start(string.Empty);
        WatchTheme();
        UseCatalog(catalog);
        // Fills Lines and the totals for whatever the cart already holds.
        OnCartChanged();
    }

    public KioskContext Context { get; }
    public Catalog Catalog { get; private set; }
    public ICart Cart { get; }
    public string Notice { get; }
    public bool HasNotice => Notice.Length > 0;
    public bool ChargeThroughCentral { get; }
    public string UserName => Context.User.Name;
    /// <summary>
    /// A table cart shows the table's title, and a counter cart shows the location's name.
    /// </summary>
    public string Title => Cart.IsTable ? Cart.Title : Context.Location.Name;
    public bool IsTable => Cart.IsTable;

    /// <summary>The items whose stock the last pull changed.</summary>
    public IReadOnlyCollection<long> Restocked { get; private set; } = Array.Empty<long>();

    public Command BackCommand { get; }
    public Command CentralCommand { get; }
    public Command MoreCommand { get; }
    public Command CloseSheetCommand { get; }
    public ParamCommand PickGroupCommand { get; }
    public ParamCommand AddItemCommand { get; }
    public ParamCommand EditLineCommand { get; }
    public Command ChargeCommand { get; }
    public Command ConfirmChargeCommand { get; }
    public ParamCommand FillTenderCommand { get; }
    public Command PartnerCommand { get; }
    public Command SendCommand { get; }
    public Command SplitCommand { get; }
    public Command MoveCommand { get; }
    public Command SyncNowCommand { get; }
    public Command DismissVersionCommand { get; }
    public ParamCommand ToggleKitchenOptionCommand { get; }
    public Command ApplyKitchenNoteCommand { get; }

    public ObservableCollection<SaleGroupTile> Groups { get; } = new();
    public ObservableCollection<SaleItemTile> Items { get; } = new();
    public ObservableCollection<SaleLineRow> Lines { get; } = new();
    public ObservableCollection<TenderRow> Tenders { get; } = new();
    public ObservableCollection<KitchenOption> KitchenOptions { get; } = new();
    public ObservableCollection<MoreEntry> MoreEntries { get; } = new();

    /// <summary>
    /// MoreCommand toggles this, and SyncNowAsync closes it.
    /// </summary>
    public bool MoreOpen { get => moreOpen; private set => Set(ref moreOpen, value); }

    public SaleSheet Sheet
    {
        get => sheet;
        private set
        {
            // Set returns false when the value is unchanged, which skips the flag and the raises.
            if (!Set(ref sheet, value)) return;
            // Mientras se cobra no se baja nada al cajón.
            BackgroundSync.Instance.ChargeOpen = value is SaleSheet.Payment or SaleSheet.Delivery;
            Raise(nameof(IsPaying));
            Raise(nameof(IsKitchenNote));
        }
    }

    public bool IsPaying => Sheet is SaleSheet.Payment or SaleSheet.Delivery;
    public bool IsKitchenNote => Sheet == SaleSheet.KitchenNote;

    /// <summary>
    /// IsSplitting is raised with it so the split panel appears or goes away.
    /// </summary>
    public SplitViewModel? Split { get => split; private set { if (Set(ref split, value)) Raise(nameof(IsSplitting)); } }
    public bool IsSplitting => Split is not null;

    public PartnerPickerViewModel? PartnerPicker
    {
        get => partnerPicker;
        private set { if (Set(ref partnerPicker, value)) Raise(nameof(IsPickingPartner)); }
    }
    public bool IsPickingPartner => PartnerPicker is not null;

    public LineEditorViewModel? LineEditor
    {
        get => lineEditor;
        private set { if (Set(ref lineEditor, value)) Raise(nameof(IsEditingLine)); }
    }
    public bool IsEditingLine => LineEditor is not null;

    public string SearchText
    {
        get => search;
        // A null coming from the binding becomes empty. Refill runs only when the text actually
        // changed.
        set { if (Set(ref search, value ?? string.Empty)) Refill(); }
    }

    public string Message { get => message; private set { if (Set(ref message, value)) Raise(nameof(HasMessage)); } }
    public bool HasMessage => Message.Length > 0;

    public string PaymentError { get => paymentError; private set { if (Set(ref paymentError, value)) Raise(nameof(HasPaymentError)); } }
    public bool HasPaymentError => PaymentError.Length > 0;

    /// <summary>Print the receipt on charging; the printer's own setting decides the default.</summary>
    public bool PrintReceipt { get => printReceipt; set => Set(ref printReceipt, value); }
    /// <summary>
    /// Needs both a printer and the PrintReceipt permission. OpenPayment raises it each time it
    /// opens.
    /// </summary>
    public bool CanPrint => Printing.HasPrinter && KioskPermissions.Can(KioskPermissions.PrintReceipt);

    public bool Busy { get => busy; private set => Set(ref busy, value); }

    public string TotalText => Money(Cart.TotalPlusVAT);
    public string VatText => Tr.T("VAT {0}", Money(Cart.VAT));
    public bool IsEmpty => Cart.IsEmpty;
    public bool CanSend => Cart.CanSend;
    /// <summary>
    /// Offered only for a table cart with no split open, at least one line already sent, and a
    /// showDelivery handler.
    /// </summary>
    public bool CanSplit => Cart.IsTable && split is null && Cart.Lines.Any(l => l.Sent) && showDelivery is not null;
    public string PartnerName => Cart.Partner?.Name ?? string.Empty;

    public string DueText => Money(Cart.TotalPlusVAT);
    public string GivenText => Money(Given());
    /// <summary>
    /// Change never goes below zero. For example, with 12.50 due, 20 given yields 7.50 and 10 given
    /// yields 0.
    /// </summary>
    public string ChangeText => Money(Math.Max(0, Math.Round(Given() - Cart.TotalPlusVAT, 2)));

    public string KitchenNoteText { get => kitchenNote; set => Set(ref kitchenNote, value ?? string.Empty); }
    public string KitchenTitle => kitchenLine?.Name ?? string.Empty;

    public string SyncStatus => BackgroundSync.Instance.Status;
    public string VersionNotice => BackgroundSync.Instance.VersionNotice;
    public bool HasVersionNotice => BackgroundSync.Instance.HasVersionNotice;

    /// <summary>
    /// Two decimals in the current culture, so 1234.5 shows as "1.234,50" under es-ES.
    /// </summary>
    private static string Money(double value) => value.ToString("N2", CultureInfo.CurrentCulture);

    /// <summary>The pull brought another shape of catalogue: the screen takes it.</summary>
    public void UseCatalog(Catalog fresh)
    {
        Catalog = fresh;
        Raise(nameof(Catalog));
        Groups.Clear();
        foreach (var g in fresh.Groups) Groups.Add(new SaleGroupTile(g.Id, g.Name));
        // The selected group is kept if the new catalogue still has it. Otherwise the first group
        // is used, or 0 (no filter) when there are no groups.
        if (Groups.All(g => g.Id != groupId)) groupId = Groups.FirstOrDefault()?.Id ?? 0;
        Refill();
    }

    /// <summary>The pull only moved stock: these items show their new quantity.</summary>
    public void ShowAvailability(IReadOnlyCollection<long> changed)
    {
        // Restocked is stored even when empty, but the tiles are rebuilt only when some stock
        // changed, so their stock texts update.
        Restocked = changed;
        Raise(nameof(Restocked));
        if (changed.Count > 0) Refill();
    }

    /// <summary>The group's items, or every item matching the search.</summary>
    private void Refill()
    {
        // The price group is recorded before pricing the tiles so that OnCartChanged can spot a
        // later change.
        shownPrices = Cart.PriceGroup;
        Items.Clear();
        var text = search.Trim();
        // A search ignores the selected group. The text is trimmed, so spaces alone count as no
        // search.
        var shown = text.Length > 0
            ? Catalog.Items.Where(i => Matches(i, text))
            : Catalog.Items.Where(i => groupId == 0 || Math.Abs(i.GroupId) == groupId);
        foreach (var item in shown)
            Items.Add(new SaleItemTile(item, item.Name, Money(PriceOf(item)),
                Tr.T("Stock {0}", Catalog.Stock(item.Id).ToString("0.###"))));
        // While a search is active, no group tile is highlighted.
        foreach (var g in Groups) g.Selected = text.Length == 0 && g.Id == groupId;
    }

    /// <summary>The search's rule: a part of the name, or the whole code or bar code.</summary>
    internal static bool Matches(Item item, string text)
        => item.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase)
           || item.Code.Equals(text, StringComparison.OrdinalIgnoreCase)
           || item.BarCode == text;

    private double PriceOf(Item item)
    {
        // Priced with the cart's current price group, which can change with the customer.
        return item.GetPriceGroupPrice(Cart.PriceGroup);
    }

    private void Add(Item item)
    {
        Cart.Add(item);
        // Clears any earlier message, such as an unknown code.
        Message = string.Empty;
    }

    /// <summary>A character from the keyboard wedge; true while it could still be a scan.</summary>
    public void ScanText(string text, DateTime now) => scan.Push(text, now);

    /// <summary>Enter: what came in fast enough is a code, looked up and added; true when it was a scan, found or not.</summary>
    public bool ScanEnter(DateTime now)
    {
        // False means the Enter did not come from a scan, so the caller treats it as a normal key.
        if (!scan.TryComplete(now, out var code)) return false;
        // Scan's result is not needed here: a code that is not found already leaves a message.
        Scan(code);
        return true;
    }

    /// <summary>Adds the item with that barcode or code.</summary>
    public bool Scan(string code)
    {
        // All three bar codes are searched before the code, which is compared ignoring case. With
        // duplicates, the first item in catalogue order wins.
        var item = Catalog.Items.FirstOrDefault(i => i.BarCode == code || i.BarCode2 == code || i.BarCode3 == code)
                   ?? Catalog.Items.FirstOrDefault(i => string.Equals(i.Code, code, StringComparison.OrdinalIgnoreCase));
        if (item is null)
        {
            Message = Tr.T("No item has the code {0}.", code);
            return false;
        }
        Add(item);
        return true;
    }

    private void OnCartChanged()
    {
        // The rows are rebuilt from scratch on every change, rather than patched.
        Lines.Clear();
        foreach (var line in Cart.Lines)
        {
            // A line of 2 at 3.5 with a 10 discount reads "2 × 3.50 · -10%". Any note is appended
            // after a further " · ".
            var detail = new List<string> { line.Quantity.ToString("0.###") + " × " + Money(line.PriceOut) };
            if (line.Detail.Discount > 0) detail.Add(Tr.T("-{0}%", line.Detail.Discount.ToString("0.##")));
            if (!string.IsNullOrWhiteSpace(line.Detail.Note)) detail.Add(line.Detail.Note);
            Lines.Add(new SaleLineRow(line, line.Name, string.Join(" · ", detail), Money(line.Total), line.Sent));
        }
        // These derived properties all read the cart, so each one is raised after every change.
        foreach (var name in new[] { nameof(TotalText), nameof(VatText), nameof(IsEmpty), nameof(CanSend), nameof(CanSplit), nameof(PartnerName) })
            Raise(name);
        // Otro cliente puede vender a otra lista de precios.
        if (!Equals(Cart.PriceGroup, shownPrices)) Refill();
    }

    // ---------------------------------------------------------------- line editor

    private void OpenEditor(CartLine line)
    {
        // Sent lines are shown but cannot be edited here.
        if (line.Sent)
        {
            Message = Tr.T("That line was already sent to the kitchen.");
            return;
        }
        editing = line;
        // The editor always opens on quantity. The discount and price are seeded in the current
        // culture, so 12.5 reads "12,5" under es-ES.
        editField = "q";
        editDiscount = line.Detail.Discount.ToString("0.##", CultureInfo.CurrentCulture);
        editPrice = line.PriceOut.ToString("0.00", CultureInfo.CurrentCulture);
        BuildEditor(line.Quantity.ToString("0.###", CultureInfo.CurrentCulture), line.Detail.Note, string.Empty);
    }

    private void BuildEditor(string quantity, string note, string error)
    {
        // Every caller sets editing before calling this, so the line is never null here.
        var line = editing!;
        // One permission controls both the discount and a hand-typed price.
        var canDiscount = KioskPermissions.Can(KioskPermissions.Discount);
        LineEditor = new LineEditorViewModel
        {
            Title = line.Name,
            CancelCommand = new Command(() => { LineEditor = null; editing = null; }),
            Error = error,
            CanRemove = KioskPermissions.Can(KioskPermissions.DeleteRow),
            RemoveCommand = new Command(() => { Cart.Remove(line); LineEditor = null; editing = null; }),
            ApplyCommand = new Command(ApplyEditor),
            QuantityActive = editField == "q",
            SelectQuantityCommand = new Command(() => Select("q")),
            AllowQuantity = true,
            QuantityLabel = Tr.T("Quantity"),
            Quantity = quantity,
            DiscountActive = editField == "d",
            SelectDiscountCommand = new Command(() => Select("d")),
            AllowDiscount = canDiscount,
            DiscountText = editDiscount,
            // El precio a mano va con el mismo permiso que el descuento.
            PriceActive = editField == "p",
            SelectPriceCommand = new Command(() => Select("p")),
            AllowPrice = canDiscount,
            PriceLabel = Tr.T("Price"),
            PriceText = editPrice,
            PlainNote = !Cart.IsTable,
            Note = Warehouse.Business.Restaurant.KdsNote.Parse(note).Text,
            HasKitchenNote = Cart.IsTable && KioskPermissions.Can(KioskPermissions.Modifiers),
            KitchenNoteCommand = new Command(() => { LineEditor = null; OpenKitchenNote(line); }),
            KitchenSummaryText = note,
            KeyCommand = new ParamCommand(k => Key(k as string ?? string.Empty)),
        };
    }

    private void Select(string field)
    {
        if (LineEditor is null) return;
        editField = field;
        // The editor is rebuilt with the current quantity and note, so switching fields keeps what
        // was typed.
        BuildEditor(LineEditor.Quantity, LineEditor.Note, string.Empty);
    }

    /// <summary>A key of the editor's pad: digits, the decimal comma, C to clear, ⌫ to rub out.</summary>
    private void Key(string key)
    {
        if (LineEditor is null) return;
        // Reads the text of the field the pad is writing to.
        var text = editField switch { "d" => editDiscount, "p" => editPrice, _ => LineEditor.Quantity };
        text = key switch
        {
            "C" => string.Empty,
            "⌫" => text.Length > 0 ? text[..^1] : text,
            _ => text + key
        };
        // The quantity is kept as is unless it is the active field.
        var quantity = LineEditor.Quantity;
        if (editField == "d") editDiscount = text;
        else if (editField == "p") editPrice = text;
        else quantity = text;
        BuildEditor(quantity, LineEditor.Note, string.Empty);
    }

    /// <summary>A number typed at the terminal: a comma or a point is the decimal mark.</summary>
    internal static bool TryNumber(string text, out double value)
        => double.TryParse(text.Replace('.', ','), NumberStyles.Number, CultureInfo.GetCultureInfo("es-ES"), out value);

    private void ApplyEditor()
    {
        // Needs both an open editor and a line being edited.
        if (LineEditor is null || editing is null) return;
        var line = editing;
        // A non-number or a negative quantity rebuilds the editor with the error, keeping what was
        // typed.
        if (!TryNumber(LineEditor.Quantity, out var quantity) || quantity < 0)
        {
            BuildEditor(LineEditor.Quantity, LineEditor.Note, Tr.T("The quantity is not a number."));
            return;
        }
        // These start from the line's values, so a field the user may not edit keeps them.
        double discount = line.Detail.Discount, price = line.PriceOut;
        // An empty discount counts as 0. The range is 0 to 100, both ends included.
        if (LineEditor.AllowDiscount && (!TryNumber(editDiscount.Length == 0 ? "0" : editDiscount, out discount) || discount < 0 || discount > 100))
        {
            BuildEditor(LineEditor.Quantity, LineEditor.Note, Tr.T("The discount goes from 0 to 100."));
            return;
        }
        // An empty price is not defaulted, so it is rejected.
        if (LineEditor.AllowPrice && (!TryNumber(editPrice, out price) || price < 0))
        {
            BuildEditor(LineEditor.Quantity, LineEditor.Note, Tr.T("The price is not a number."));
            return;
        }
        // A quantity of 0 removes the line, which needs the DeleteRow permission.
        if (quantity == 0 && KioskPermissions.Cannot(KioskPermissions.DeleteRow))
        {
            BuildEditor(LineEditor.Quantity, LineEditor.Note, Tr.T("Your user cannot do that."));
            return;
        }
        var note = LineEditor.Note ?? string.Empty;
        // The editor is closed before touching the cart, since each cart call raises Changed and
        // rebuilds the rows.
        LineEditor = null;
        editing = null;
        if (quantity == 0) { Cart.Remove(line); return; }
        // Order matters: the price goes onto the line's detail first, then the quantity, then the
        // discount. With a 0.0001 tolerance, 3.50 changed to 3.00 counts as a new price.
        if (Math.Abs(price - line.PriceOut) > 0.0001) line.Detail.OriginalPriceOutEvaluate(price);
        Cart.SetQuantity(line, quantity);
        // SetDiscount also runs when only the price changed.
        if (Math.Abs(discount - line.Detail.Discount) > 0.0001 || Math.Abs(price - line.PriceOut) > 0.0001) Cart.SetDiscount(line, discount);
        // Only the text part is compared, so an unchanged text leaves the stored note and its
        // kitchen modifiers alone.
        if (note != Warehouse.Business.Restaurant.KdsNote.Parse(line.Detail.Note).Text) Cart.SetNote(line, note);
    }

    // ---------------------------------------------------------------- kitchen note

    private void OpenKitchenNote(CartLine line)
    {
        kitchenLine = line;
        KitchenOptions.Clear();
        // The stored note is parsed so the sheet opens with the current modifiers ticked.
        var parsed = Warehouse.Business.Restaurant.KdsNote.Parse(line.Detail.Note);
        // If no item is found there are no options, but the text can still be edited.
        var item = Item.GetById(line.Detail.ItemId);
        foreach (var option in item is null ? Array.Empty<string>() : KitchenNotes.Options(item))
            KitchenOptions.Add(new KitchenOption(option) { On = parsed.Modifiers?.Contains(option) == true });
        KitchenNoteText = parsed.Text;
        Raise(nameof(KitchenTitle));
        Sheet = SaleSheet.KitchenNote;
    }

    private void ApplyKitchenNote()
    {
        // With no line, the sheet simply closes.
        if (kitchenLine is null) { Sheet = SaleSheet.None; return; }
        // Passes the ticked names in the options' order, together with the typed text.
        Cart.SetKitchenNote(kitchenLine, KitchenOptions.Where(o => o.On).Select(o => o.Name).ToList(), KitchenNoteText);
        kitchenLine = null;
        Sheet = SaleSheet.None;
    }

    /// <summary>The kitchen note of the last line; an empty cart has none.</summary>
    public void DevOpenKitchenNote()
    {
        // Takes the last unsent line. If there is none, nothing opens.
        var last = Cart.Lines.LastOrDefault(l => !l.Sent);
        if (last is not null) OpenKitchenNote(last);
    }

    // ---------------------------------------------------------------- partner

    public void OpenPartner(bool isNew)
    {
        // Checked before any sheet opens, so a refused user sees only the message.
        if (KioskPermissions.Cannot(KioskPermissions.ChangePartner))
        {
            Message = Tr.T("Your user cannot do that.");
            return;
        }
        // Picking sets the partner and closes both the picker and the sheet. Cancelling closes
        // them without a change.
        PartnerPicker = new PartnerPickerViewModel(Context, partner =>
        {
            Cart.SetPartner(partner);
            PartnerPicker = null;
            Sheet = SaleSheet.None;
        }, () => { PartnerPicker = null; Sheet = SaleSheet.None; }, isNew);
        Sheet = isNew ? SaleSheet.NewPartner : SaleSheet.Partner;
    }

    // ---------------------------------------------------------------- payment

    public void OpenPayment(bool delivery)
    {
        // An empty cart gets a message and no sheet.
        if (Cart.IsEmpty)
        {
            Message = Tr.T("There is nothing to charge.");
            return;
        }
        // Tenders are rebuilt on every opening, so amounts typed earlier are lost.
        Tenders.Clear();
        foreach (var type in Context.PaymentTypes)
        {
            // Cash gets one row per currency only when there are more than one. Otherwise each
            // type has a single row with no currency.
            if (type.BaseType == Warehouse.Data.BasePaymentType.Cash && Context.Currencies?.Count > 1)
                foreach (var currency in Context.Currencies)
                    Tenders.Add(NewTender(type, currency));
            else
                Tenders.Add(NewTender(type, null));
        }
        PaymentError = string.Empty;
        // The print toggle is reset to the printer's setting on every opening.
        PrintReceipt = Printing.AutoPrint;
        Raise(nameof(CanPrint));
        Raise(nameof(DueText));
        // Refreshes the given and change texts for the new, empty rows.
        OnTenderChanged();
        Sheet = delivery ? SaleSheet.Delivery : SaleSheet.Payment;
    }

    private TenderRow NewTender(PaymentType type, Currency? currency)
    {
        // The label is the plain type name for no currency or the base currency. Otherwise it is
        // the type name followed by the currency's name.
        var label = currency is null || ReferenceEquals(currency, Context.BaseCurrency) || currency.Id == Context.BaseCurrency?.Id
            ? type.Name : type.Name + " " + currency.Name;
        // The base currency is stored as null, so it rates the same as no currency at all.
        var row = new TenderRow(type, currency is not null && currency.Id == Context.BaseCurrency?.Id ? null : currency, label);
        // Each row reports its edits here, which keeps the given and change texts live.
        row.Changed += OnTenderChanged;
        return row;
    }

    /// <summary>The tender takes what is still due, in its own currency.</summary>
    private void Fill(TenderRow row)
    {
        // What is due minus the other rows. With 30 due and 20 on a card row, filling cash gives
        // 10.00 at rate 1, or 5.00 at rate 2.
        var rest = Math.Round(Cart.TotalPlusVAT - Given(exclude: row), 2);
        // When nothing is due, the row is left untouched.
        if (rest <= 0) return;
        row.AmountText = Math.Round(rest / Warehouse.Business.PaymentCurrency.Rate(row.Currency), 2).ToString("0.00", CultureInfo.CurrentCulture);
    }

    private double Given(TenderRow? exclude = null)
        => Math.Round(Tenders.Where(t => t != exclude).Sum(t => t.Amount * Warehouse.Business.PaymentCurrency.Rate(t.Currency)), 2);

    private void OnTenderChanged()
    {
        Raise(nameof(GivenText));
        Raise(nameof(ChangeText));
    }

    private void CloseSheet()
    {
        // Closes the sheets only; the split panel and the line editor keep their own close
        // commands.
        Sheet = SaleSheet.None;
        PartnerPicker = null;
        kitchenLine = null;
    }

    /// <summary>Charges the cart with the tenders typed, prints the receipt and clears the screen.</summary>
    public async Task<bool> ChargeAsync()
    {
        // Guards against a second tap while the first charge awaits the printer.
        if (Busy) return false;
        if (Cart.IsEmpty)
        {
            PaymentError = Tr.T("There is nothing to charge.");
            return false;
        }
        // Only positive amounts are kept, and a blank or unparsable row counts as 0.
        var payments = Tenders.Where(t => t.Amount > 0)
            .Select(t => new CartPayment { Type = t.Type, Currency = t.Currency, Amount = t.Amount }).ToList();
        var due = Cart.TotalPlusVAT;
        // Settle works out the change or an error. On an error nothing is charged.
        CartPayments.Settle(payments, due, out var change, out var error);
        if (error is not null)
        {
            PaymentError = error;
            return false;
        }
        Busy = true;
        try
        {
            // Sits inside the try, so a closed shift ends up in PaymentError.
            Shifts.RequireOpen(Context.Location.Id);
            var id = Cart.Charge(payments);
            // The customer LED gets both figures in the base currency.
            CustomerLed.Instance.Payment(due, Given());
            // The sheet closes before printing, so the screen comes back while the receipt prints.
            Sheet = SaleSheet.None;
            Message = change > 0 ? Tr.T("Charged. Change: {0}", Money(change)) : Tr.T("Charged.");
            if (PrintReceipt && Printing.HasPrinter && id > 0)
            {
                // A printing failure only replaces the message. The sale stays charged and the
                // method still returns true.
                try { await Printing.PrintSaleAsync(id, change); }
                catch (Exception ex) { Message = Tr.T("The receipt could not be printed: ") + ex.GetBaseException().Message; }
            }
            // Lo cobrado sube al central en cuanto se puede.
            if (ChargeThroughCentral) BackgroundSync.Instance.Kick();
            return true;
        }
        catch (Exception ex)
        {
            // Any failure up to and including the charge is shown on the payment sheet.
            PaymentError = ex.GetBaseException().Message;
            return false;
        }
        finally
        {
            // Busy is reset on every path, including failures.
            Busy = false;
        }
    }

    // ---------------------------------------------------------------- tables

    /// <summary>Sends the table's new lines to the kitchen (the slip prints there).</summary>
    private void Send()
    {
        try
        {
            // A cart with nothing to send does nothing. Send returns the slip text, and an empty
            // slip gets the default message.
            if (!Cart.CanSend) return;
            var slip = Cart.Send();
            Message = string.IsNullOrEmpty(slip) ? Tr.T("Sent to the kitchen.") : slip;
        }
        catch (Exception ex)
        {
            // Failures are shown as the screen's message instead of propagating.
            Message = ex.GetBaseException().Message;
        }
    }

    /// <summary>Which sent lines go to another table.</summary>
    public void OpenSplit()
    {
        // A counter cart is ignored without any message.
        if (!Cart.IsTable) return;
        if (KioskPermissions.Cannot(KioskPermissions.Split))
        {
            Message = Tr.T("Your user cannot do that.");
            return;
        }
        // The split closes itself by setting Split back to null. The chosen parts go to
        // showDelivery.
        Split = new SplitViewModel(Cart, parts => showDelivery?.Invoke(parts), () => Split = null);
    }

    /// <summary>Puts the first items of the catalogue in the cart.</summary>
    public void DevFillCart()
    {
        // Adds the first three items in catalogue order, or fewer if the catalogue is shorter.
        foreach (var item in Catalog.Items.Take(3)) Cart.Add(item);
    }

    public async Task SyncNowAsync()
    {
        MoreOpen = false;
        var outcome = await BackgroundSync.Instance.SyncNowAsync();
        // Only a sync that landed a catalogue triggers the notification.
        if (outcome is { CatalogueLanded: true }) BackgroundSync.Instance.NotifyCataloguePulled(false);
        // Raised after the await, once the sync has finished.
        Raise(nameof(SyncStatus));
    }

    private void OnSyncChanged()
    {
        Raise(nameof(SyncStatus));
        Raise(nameof(VersionNotice));
        Raise(nameof(HasVersionNotice));
    }

    public void Dispose()
    {
        // Drops both subscriptions taken by the constructor.
        Cart.Changed -= OnCartChanged;
        BackgroundSync.Instance.Changed -= OnSyncChanged;
        // Fuera de la venta la ventana al cliente vuelve al saludo, sin carrito.
        CustomerDisplay.Instance?.Stop();
        CustomerDisplay.Instance = new CustomerDisplay(null, MobileSettings.Load, null, null, null);
        // The Sheet setter does not run on Dispose, so the flag is released here if the screen
        // closes mid-payment.
        if (Sheet is SaleSheet.Payment or SaleSheet.Delivery) BackgroundSync.Instance.ChargeOpen = false;
    }
}

/// <summary>
/// Refill sets Selected, so only the current group lights up, and none while a search is active.
/// </summary>
public sealed class SaleGroupTile : ViewModelBase
{
    private bool selected;
    public SaleGroupTile(long id, string name) { Id = id; Name = name; }
    public long Id { get; }
    public string Name { get; }
    public bool Selected { get => selected; set => Set(ref selected, value); }
}

/// <summary>An item of the catalogue as a tile; its picture comes in when it has been decoded.</summary>
public sealed class SaleItemTile : ViewModelBase
{
    private Bitmap? image;

    public SaleItemTile(Item item, string name, string price, string stock)
    {
        Item = item;
        Name = name;
        Price = price;
        Stock = stock;
        // An item without a picture gets none. A cached picture is used at once, otherwise it is
        // requested and the callback sets Image, which also raises HasImage.
        if (!ItemImages.Has(item.Id)) return;
        image = ItemImages.Cached(item.Id);
        if (image is null) ItemImages.Request(item.Id, b => Image = b);
    }

    public Item Item { get; }
    public string Name { get; }
    public string Price { get; }
    public string Stock { get; }
    public Bitmap? Image { get => image; private set { if (Set(ref image, value)) Raise(nameof(HasImage)); } }
    public bool HasImage => Image is not null;
}

/// <summary>
/// One cart row: the line itself, its display texts, and whether it was already sent.
/// </summary>
public sealed record SaleLineRow(CartLine Line, string Name, string Detail, string Total, bool Sent);

public sealed record MoreEntry(string Label, Command Command);

/// <summary>One way of paying, in one currency: what the customer hands over in it.</summary>
public sealed class TenderRow : ViewModelBase
{
    /// <summary>
    /// The typed text is kept. Changed fires only when it actually changes.
    /// </summary>
    private string amount = string.Empty;
    public TenderRow(PaymentType type, Currency? currency, string label) { Type = type; Currency = currency; Label = label; }
    public event Action? Changed;
    public PaymentType Type { get; }
    public Currency? Currency { get; }
    public string Label { get; }
    public string AmountText
    {
        get => amount;
        set { if (Set(ref amount, value ?? string.Empty)) Changed?.Invoke(); }
    }
    /// <summary>
    /// Parsed with TryNumber on every read, so "12.5" gives 12.5 and a blank or bad text gives 0.
    /// </summary>
    public double Amount => SaleViewModel.TryNumber(amount, out var v) ? v : 0;
}

/// <summary>A kitchen modifier of the line's item, ticked or not.</summary>
public sealed class KitchenOption : ViewModelBase
{
    /// <summary>
    /// Flipped by ToggleKitchenOptionCommand and read by ApplyKitchenNote.
    /// </summary>
    private bool on;
    public KitchenOption(string name) => Name = name;
    public string Name { get; }
    public bool On { get => on; set => Set(ref on, value); }
}
