/*
 * Records a purchase from a supplier: the user picks the supplier, searches items and touches them
 * into lines, adjusts each line's quantity and cost in a line editor, fills the invoice fields and
 * saves it paid now or on credit. PartnerPicker and LineEditor are overlay view models, shown
 * while non-null and set back to null to close. Search loads the catalogue once and keeps it in
 * items; Add and the editor change Lines, and Totals tells the view to re-read the total. Save
 * copies the inputs, runs Purchases.Save on a background task, clears the form on success and, for
 * a purchase on credit, may show a promotion card. PurchaseLineRow is one line, with its quantity,
 * cost and edit command.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using ValtaTro.Kiosk;
using Warehouse.Business;
using Warehouse.Business.Entities;

namespace ValtaTro.Mobile.ViewModels;

/// <summary>
/// Compras a proveedores: el proveedor, los artículos buscados y tocados, sus
/// cantidades y costos, el número, la fecha y la nota de la factura, y el pago
/// ahora (en el turno abierto) o a cuenta.
/// </summary>
public sealed class PurchaseViewModel : ViewModelBase
{
    /// <summary>
    /// Null until the partner picker returns a supplier.
    /// </summary>
    private Partner supplier;
    private string searchText = string.Empty;
    private string statusText = string.Empty;
    private string errorText = string.Empty;
    private string invoiceNumber = string.Empty;
    private string invoiceDate = string.Empty;
    private string note = string.Empty;
    private bool isBusy;
    private PaymentType selectedPaymentType;
    private PartnerPickerViewModel partnerPicker;
    private LineEditorViewModel lineEditor;
    /// <summary>
    /// The row open in the line editor; null while the editor is closed.
    /// </summary>
    private PurchaseLineRow editing;
    /// <summary>
    /// Which field the keypad writes to: "q" for the quantity, "p" for the cost.
    /// </summary>
    private string editField = "q";
    /// <summary>
    /// The cost text being keyed in is kept here, while the quantity text lives in
    /// LineEditor.Quantity; both survive the editor being rebuilt.
    /// </summary>
    private string editCost = string.Empty;
    /// <summary>
    /// Null until the first search loads the catalogue; later searches reuse it.
    /// </summary>
    private IReadOnlyList<Item> items;

    public PurchaseViewModel(KioskContext context, Action back, Action logout, Action? promoAction, PromoLinks promos)
    {
        Context = context;
        Promos = promos;
        GoToSaleCommand = new Command(back);
        LogoutCommand = new Command(logout);
        // Enabled only when a promotion action was given.
        PromoCommand = new Command(() => promoAction?.Invoke(), () => promoAction is not null);
        // Opens the picker on its list; cancelling just closes it, and Chosen closes it after a
        // pick.
        PickPartnerCommand = new Command(() => PartnerPicker = new PartnerPickerViewModel(Context, Chosen, () => PartnerPicker = null, false));
        SearchCommand = new Command(Search);
        AddItemCommand = new ParamCommand(p => { if (p is Item item) Add(item); });
        // A parameter that isn't a PaymentType leaves the current selection as it is.
        SelectPaymentTypeCommand = new ParamCommand(p => SelectedPaymentType = p as PaymentType ?? SelectedPaymentType);
        PayCommand = new Command(() => Save(SelectedPaymentType));
        // A null payment type is what Save reads as on credit.
        OnCreditCommand = new Command(() => Save(null));
        PaymentTypes = context.PaymentTypes;
        // Null when the context has no payment types.
        selectedPaymentType = PaymentTypes.FirstOrDefault();
        // Adding or removing rows refreshes the totals; a row's quantity or cost changing doesn't
        // raise this, so Add and ApplyEditor call Totals themselves.
        Lines.CollectionChanged += (_, _) => Totals();
        WatchTheme();
        StatusText = Tr.T("Search the items that came in and touch them.");
    }

    public KioskContext Context { get; }
    public PromoLinks Promos { get; }
    public Command GoToSaleCommand { get; }
    public Command LogoutCommand { get; }
    public Command PromoCommand { get; }
    public Command PickPartnerCommand { get; }
    public Command SearchCommand { get; }
    public ParamCommand AddItemCommand { get; }
    public ParamCommand SelectPaymentTypeCommand { get; }
    public Command PayCommand { get; }
    public Command OnCreditCommand { get; }

    public string LocationName => Context.Location.Name;

    /// <summary>Si los costos se escriben con o sin IVA, según la configuración.</summary>
    public string VatNotice => BusinessDomain.AppConfiguration?.VATIncluded == true
        ? Tr.T("Costs with VAT included")
        : Tr.T("Costs without VAT");
    /// <summary>
    /// The notice is shown only when an app configuration exists.
    /// </summary>
    public bool HasVatNotice => BusinessDomain.AppConfiguration is not null;

    public string StatusText { get => statusText; private set => Set(ref statusText, value ?? string.Empty); }
    public bool IsBusy { get => isBusy; private set => Set(ref isBusy, value); }

    /// <summary>La tarjeta que sale al comprar a cuenta, si a este terminal le toca.</summary>
    public PromoCardViewModel Promo { get; private set; }
    public bool HasPromo => Promo is not null;

    public string PartnerName => supplier?.Name ?? Tr.T("Choose the supplier");
    public Partner Supplier => supplier;

    public string SearchText { get => searchText; set => Set(ref searchText, value ?? string.Empty); }
    public ObservableCollection<Item> Results { get; } = new();
    public bool HasResults => Results.Count > 0;

    public ObservableCollection<PurchaseLineRow> Lines { get; } = new();
    public bool HasLines => Lines.Count > 0;

    public string InvoiceNumber { get => invoiceNumber; set => Set(ref invoiceNumber, value ?? string.Empty); }
    public string InvoiceDate { get => invoiceDate; set => Set(ref invoiceDate, value ?? string.Empty); }
    public string InvoiceDateHint => DateTime.Today.ToString("d", CultureInfo.CurrentCulture);
    public string Note { get => note; set => Set(ref note, value ?? string.Empty); }

    public string TotalText
    {
        get
        {
            // If the VAT-aware total throws, it falls back to the plain sum of quantity times
            // cost, e.g. 2 × 3.50 + 1 × 4 shows as 11.00.
            try { return Purchases.TotalPlusVat(Context, Lines.Select(l => l.Line)).ToString("N2"); }
            catch (Exception) { return Lines.Sum(l => l.Quantity * l.Cost).ToString("N2"); }
        }
    }

    public IReadOnlyList<PaymentType> PaymentTypes { get; }
    public PaymentType SelectedPaymentType { get => selectedPaymentType; set => Set(ref selectedPaymentType, value); }

    public string ErrorText
    {
        get => errorText;
        private set { if (Set(ref errorText, value ?? string.Empty)) Raise(nameof(HasError)); }
    }
    public bool HasError => ErrorText.Length > 0;

    public PartnerPickerViewModel PartnerPicker
    {
        get => partnerPicker;
        // Raises IsPickingPartner too, since that is derived from the same field.
        private set { if (Set(ref partnerPicker, value)) Raise(nameof(IsPickingPartner)); }
    }
    public bool IsPickingPartner => partnerPicker is not null;

    public LineEditorViewModel LineEditor
    {
        get => lineEditor;
        private set { if (Set(ref lineEditor, value)) Raise(nameof(IsEditingLine)); }
    }
    public bool IsEditingLine => lineEditor is not null;

    private void Chosen(Partner partner)
    {
        // The field is set directly, so PartnerName and Supplier are raised by hand.
        supplier = partner;
        PartnerPicker = null;
        Raise(nameof(PartnerName));
        Raise(nameof(Supplier));
    }

    /// <summary>Busca por nombre, código o código de barras entre los artículos del local.</summary>
    private async void Search()
    {
        var text = SearchText.Trim();
        Results.Clear();
        // An empty search just clears the results.
        if (text.Length == 0) { Raise(nameof(HasResults)); return; }
        IsBusy = true;
        try
        {
            // The catalogue is loaded off the calling thread on the first search only.
            items ??= await Task.Run(() => Catalog.Load().Items);
            // An exact barcode or code match wins; only if none is found does the search fall back
            // to substrings.
            var found = items.Where(i => string.Equals(i.BarCode, text, StringComparison.OrdinalIgnoreCase)
                                         || string.Equals(i.Code, text, StringComparison.OrdinalIgnoreCase)).ToList();
            // The substring fallback looks at name and code and keeps at most 40 items.
            if (found.Count == 0)
                found = items.Where(i => (i.Name ?? string.Empty).Contains(text, StringComparison.CurrentCultureIgnoreCase)
                                         || (i.Code ?? string.Empty).Contains(text, StringComparison.CurrentCultureIgnoreCase))
                             .Take(40).ToList();
            // Lo escaneado entra derecho a las líneas.
            if (found.Count == 1 && !string.IsNullOrEmpty(found[0].BarCode)
                && string.Equals(found[0].BarCode, text, StringComparison.OrdinalIgnoreCase))
            {
                // Only a single exact barcode match is added at once, and the search box clears
                // for the next scan; an exact code match is only listed.
                Add(found[0]);
                SearchText = string.Empty;
            }
            else
                foreach (var item in found) Results.Add(item);
            // A successful search also clears an earlier status message.
            StatusText = found.Count == 0 ? Tr.T("No item matches.") : string.Empty;
        }
        catch (Exception ex)
        {
            ErrorText = ex.GetBaseException().Message;
        }
        finally
        {
            IsBusy = false;
            // Results doesn't notify HasResults, so it is raised here whatever the outcome.
            Raise(nameof(HasResults));
        }
    }

    /// <summary>Suma una unidad del artículo, a su último costo.</summary>
    private void Add(Item item)
    {
        // An item already in the lines gets one more unit instead of a second row.
        var row = Lines.FirstOrDefault(l => l.Item.Id == item.Id);
        if (row is null) Lines.Add(new PurchaseLineRow(item, 1, item.Cost, OpenEditor));
        else { row.Quantity += 1; Totals(); }
        ErrorText = string.Empty;
    }

    private void Totals()
    {
        Raise(nameof(TotalText));
        Raise(nameof(HasLines));
    }

    // ------------------------------------------------------------- line editor

    private void OpenEditor(PurchaseLineRow row)
    {
        editing = row;
        // The editor always opens on the quantity field.
        editField = "q";
        // "0.00##" keeps two to four decimals: 3.5 shows as "3.50", 1.23456 as "1.2346".
        editCost = row.Cost.ToString("0.00##", CultureInfo.CurrentCulture);
        BuildEditor(row.Quantity.ToString("0.###", CultureInfo.CurrentCulture), string.Empty);
    }

    /// <summary>
    /// Every key press or field switch replaces the whole editor object with a new one; the
    /// quantity text passed in and editCost carry what has been typed across rebuilds.
    /// </summary>
    private void BuildEditor(string quantity, string error)
    {
        // The row is captured so that Remove still removes it after editing has been cleared.
        var row = editing;
        LineEditor = new LineEditorViewModel
        {
            Title = row.Name,
            CancelCommand = new Command(() => { LineEditor = null; editing = null; }),
            Error = error,
            CanRemove = true,
            RemoveCommand = new Command(() => { Lines.Remove(row); LineEditor = null; editing = null; }),
            ApplyCommand = new Command(ApplyEditor),
            QuantityActive = editField == "q",
            SelectQuantityCommand = new Command(() => SelectField("q")),
            AllowQuantity = true,
            QuantityLabel = Tr.T("Quantity"),
            Quantity = quantity,
            PriceActive = editField == "p",
            SelectPriceCommand = new Command(() => SelectField("p")),
            AllowPrice = true,
            PriceLabel = Tr.T("Cost"),
            PriceText = editCost,
            SelectDiscountCommand = new Command(() => { }),
            KitchenNoteCommand = new Command(() => { }),
            KeyCommand = new ParamCommand(k => Key(k as string ?? string.Empty)),
        };
    }

    private void SelectField(string field)
    {
        // Ignored when no editor is open.
        if (LineEditor is null) return;
        editField = field;
        // The quantity typed so far is kept while switching fields.
        BuildEditor(LineEditor.Quantity, string.Empty);
    }

    /// <summary>Una tecla del teclado: dígitos, la coma, C borra, ⌫ quita la última.</summary>
    private void Key(string key)
    {
        if (LineEditor is null) return;
        var text = editField == "p" ? editCost : LineEditor.Quantity ?? string.Empty;
        // "C" clears, "⌫" drops the last character, and any other key is appended unchecked, so
        // "1", "2", ",", "5" gives "12,5"; bad text is caught only on apply.
        text = key switch
        {
            "C" => string.Empty,
            "⌫" => text.Length > 0 ? text[..^1] : text,
            _ => text + key
        };
        var quantity = LineEditor.Quantity;
        if (editField == "p") editCost = text;
        else quantity = text;
        BuildEditor(quantity, string.Empty);
    }

    private void ApplyEditor()
    {
        if (LineEditor is null || editing is null) return;
        // A bad or negative quantity keeps the editor open with a message.
        if (!ShiftViewModel.TryAmount(LineEditor.Quantity, out var quantity) || quantity < 0)
        {
            BuildEditor(LineEditor.Quantity, Tr.T("The quantity is not a number."));
            return;
        }
        if (!ShiftViewModel.TryAmount(editCost, out var cost) || cost < 0)
        {
            BuildEditor(LineEditor.Quantity, Tr.T("The cost is not a number."));
            return;
        }
        var row = editing;
        LineEditor = null;
        editing = null;
        // A quantity of 0 removes the line, e.g. keying "C" then "0" and applying.
        if (quantity == 0) { Lines.Remove(row); return; }
        row.Quantity = quantity;
        row.Cost = cost;
        // Needed because changing an existing row doesn't raise CollectionChanged.
        Totals();
    }

    // ------------------------------------------------------------------- save

    /// <summary>Guarda la compra: pagada ahora con ese tipo de pago, o a cuenta (null).</summary>
    private async void Save(PaymentType paidWith)
    {
        ErrorText = string.Empty;
        DateTime? date = null;
        // The invoice date is optional; blank leaves it null.
        if (InvoiceDate.Trim().Length > 0)
        {
            if (!DateTime.TryParse(InvoiceDate, CultureInfo.CurrentCulture, DateTimeStyles.None, out var parsed))
            {
                ErrorText = Tr.T("The invoice date is not a date.");
                return;
            }
            // Only the day is kept.
            date = parsed.Date;
        }
        // The inputs are copied before the background task so that changes made while it runs
        // don't reach the saved purchase.
        var lines = Lines.Select(l => l.Line).ToList();
        var who = supplier;
        var number = InvoiceNumber;
        var text = Note;
        IsBusy = true;
        try
        {
            var purchase = await Task.Run(() => Purchases.Save(Context, who, lines, paidWith, number, date, text));
            StatusText = paidWith is null
                ? Tr.T("Purchase {0} saved on credit: {1} owed to {2}.", purchase.Id, purchase.TotalPlusVAT.ToString("N2"), who.Name)
                : Tr.T("Purchase {0} saved and paid: {1}.", purchase.Id, purchase.TotalPlusVAT.ToString("N2"));
            // Only the lines, results and invoice fields are cleared; the supplier and payment
            // type stay for the next purchase.
            Lines.Clear();
            Results.Clear();
            InvoiceNumber = string.Empty;
            InvoiceDate = string.Empty;
            Note = string.Empty;
            Raise(nameof(HasResults));
            // The promotion card is looked for only after a purchase on credit.
            if (paidWith is null) ShowCreditPromo();
        }
        catch (Exception ex)
        {
            ErrorText = ex.GetBaseException().Message;
        }
        finally { IsBusy = false; }
    }

    private void ShowCreditPromo()
    {
        // Nothing is shown without promotion links or when this terminal's visibility is None.
        if (Promos is null || Promos.Audience.Visibility == Promotions.Visibility.None) return;
        try
        {
            var pick = Promotions.ForLimit(Promotions.LimitSupplierCredit, PlatformHost.Current?.DeviceFingerprint ?? string.Empty, DateTime.Now);
            Promo = pick is null ? null : new PromoCardViewModel(pick, Promos, _ => { Promo = null; Raise(nameof(Promo)); Raise(nameof(HasPromo)); });
        }
        catch (Exception)
        {
            // A failure in the promotions leaves no card and doesn't turn the saved purchase into
            // an error.
            Promo = null;
        }
        Raise(nameof(Promo));
        Raise(nameof(HasPromo));
    }
}

/// <summary>Una línea de la compra: el artículo, cuántos y a qué costo cada uno.</summary>
public sealed class PurchaseLineRow : ViewModelBase
{
    private double quantity;
    private double cost;

    public PurchaseLineRow(Item item, double quantity, double cost, Action<PurchaseLineRow> edit)
    {
        Item = item;
        this.quantity = quantity;
        this.cost = cost;
        // The row hands itself to the callback, which opens the line editor on it.
        EditCommand = new Command(() => edit(this));
    }

    public Item Item { get; }
    public string Name => Item.Name;
    public Command EditCommand { get; }

    public double Quantity
    {
        get => quantity;
        // Only the row's own texts are raised; the purchase total is refreshed by its owner.
        set { if (Set(ref quantity, value)) Changed(); }
    }

    public double Cost
    {
        get => cost;
        set { if (Set(ref cost, value)) Changed(); }
    }

    /// <summary>
    /// For 2 units at 3.5 this reads "2 × 3.50".
    /// </summary>
    public string Detail => Quantity.ToString("0.###") + " × " + Cost.ToString("N2");
    public string TotalText => (Quantity * Cost).ToString("N2");
    /// <summary>
    /// A new Line is built on each read, taking the current quantity and cost.
    /// </summary>
    public Purchases.Line Line => new(Item, Quantity, Cost);

    private void Changed()
    {
        Raise(nameof(Detail));
        Raise(nameof(TotalText));
    }
}
