/*
 * Finds recent sales, lets the user set how much of each line comes back, records the refund and
 * prints its ticket, or reprints a sale. Choosing a period bucket loads that many days of sales in
 * the background into loaded. Search filters them into Sales by the query and opens a sale at once
 * when the query is exactly its number. Select builds one ReturnLineRow per sale detail with what
 * was already returned. Refund checks those rows, saves the return, prints it if a printer is set
 * and selects the same sale again to show the new totals.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using ValtaTro.Kiosk;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;

namespace ValtaTro.Mobile.ViewModels;

/// <summary>
/// Devoluciones de ventas recientes: buscar el ticket (por número, cliente o
/// artículo, o escaneándolo), elegir cuánto vuelve de cada línea sin pasar de
/// lo que queda por devolver, reembolsarlo e imprimir el ticket de la
/// devolución; o reimprimir la venta.
/// </summary>
public sealed class ReturnsViewModel : ViewModelBase
{
    private string query = string.Empty;
    private string status = string.Empty;
    private bool busy;
    private ReturnBucket bucket;
    private SaleRow selected;
    private PaymentType paymentType;
    private IReadOnlyList<Sale> loaded = Array.Empty<Sale>();

    public ReturnsViewModel(KioskContext context, Action back, Action logout)
    {
        Context = context;
        BackCommand = new Command(back);
        LogoutCommand = new Command(logout);
        SearchCommand = new Command(Search);
        BucketCommand = new ParamCommand(p => { if (p is ReturnBucket b) Choose(b); });
        PickCommand = new ParamCommand(p => _ = Select(p as SaleRow));
        // A parameter that is not a PaymentType keeps the current type instead of clearing it.
        PaymentTypeCommand = new ParamCommand(p => SelectedPaymentType = p as PaymentType ?? SelectedPaymentType);
        RefundCommand = new Command(Refund, () => HasSale && !Busy);
        ReprintCommand = new Command(Reprint, () => HasSale && !Busy);
        CloseSaleCommand = new Command(() => _ = Select(null));
        PaymentTypes = context.PaymentTypes;
        // Null when the till has no payment types, which Refund later refuses.
        paymentType = PaymentTypes.FirstOrDefault();
        // Each bucket is a count of days back. "This month" is today's day number taken once at
        // construction, so on the 17th it covers 17 days. "All" reaches back 3650 days.
        Buckets = new[]
        {
            new ReturnBucket(Tr.T("Today"), 1),
            new ReturnBucket(Tr.T("This week"), 7),
            new ReturnBucket(Tr.T("This month"), DateTime.Today.Day),
            new ReturnBucket(Tr.T("30 days"), 30),
            new ReturnBucket(Tr.T("All"), 3650),
        };
        WatchTheme();
        // Choosing the first bucket here starts the first load.
        Choose(Buckets[0]);
    }

    public KioskContext Context { get; }
    public Command BackCommand { get; }
    public Command LogoutCommand { get; }
    public Command SearchCommand { get; }
    public ParamCommand BucketCommand { get; }
    public ParamCommand PickCommand { get; }
    public ParamCommand PaymentTypeCommand { get; }
    public Command RefundCommand { get; }
    public Command ReprintCommand { get; }
    public Command CloseSaleCommand { get; }

    public IReadOnlyList<ReturnBucket> Buckets { get; }
    public ReturnBucket Bucket => bucket;

    /// <summary>El número del ticket (lo que escribe el lector), el cliente o un artículo.</summary>
    public string Query { get => query; set => Set(ref query, value ?? string.Empty); }

    public ObservableCollection<SaleRow> Sales { get; } = new();
    public bool HasSales => Sales.Count > 0;

    public string Status { get => status; private set { if (Set(ref status, value ?? string.Empty)) Raise(nameof(HasStatus)); } }
    public bool HasStatus => Status.Length > 0;

    public bool Busy
    {
        get => busy;
        private set
        {
            if (!Set(ref busy, value)) return;
            RefundCommand.RaiseCanExecuteChanged();
            ReprintCommand.RaiseCanExecuteChanged();
        }
    }

    public SaleRow Selected => selected;
    public bool HasSale => selected is not null;
    public bool ShowsList => selected is null;
    public ObservableCollection<ReturnLineRow> Lines { get; } = new();

    public IReadOnlyList<PaymentType> PaymentTypes { get; }
    public PaymentType SelectedPaymentType
    {
        get => paymentType;
        set { if (Set(ref paymentType, value)) Raise(nameof(PaymentTypeText)); }
    }
    public string PaymentTypeText => Tr.T("Refund in: ") + (paymentType?.Name ?? string.Empty);

    public string RefundText => Tr.T("Refund {0}", Lines.Sum(l => l.Value).ToString("N2"));

    private void Choose(ReturnBucket chosen)
    {
        bucket = chosen;
        foreach (var b in Buckets) b.IsOn = ReferenceEquals(b, chosen);
        Raise(nameof(Bucket));
        Load();
    }

    /// <summary>Lee las ventas del periodo y las filtra por lo buscado.</summary>
    private async void Load()
    {
        Busy = true;
        try
        {
            var days = bucket.Days;
            // On failure loaded keeps its previous sales and Search is not run, so the list stays
            // as it was.
            loaded = await Task.Run(() => Returns.RecentSales(Context, days));
            Search();
        }
        catch (Exception ex)
        {
            Status = Tr.T("The sales could not be read: ") + ex.GetBaseException().Message;
        }
        finally { Busy = false; }
    }

    private void Search()
    {
        var text = Query.Trim();
        Sales.Clear();
        foreach (var sale in loaded.Where(s => Matches(s, text))) Sales.Add(new SaleRow(sale));
        Raise(nameof(HasSales));
        // A query that parses as a whole number and equals a listed sale's id opens that sale
        // directly, as when a ticket number is scanned.
        if (text.Length > 0 && long.TryParse(text, out var number) && Sales.FirstOrDefault(s => s.Sale.Id == number) is { } exact)
        {
            // Un ticket escaneado abre su venta derecho.
            _ = Select(exact);
            return;
        }
        // Cleared when something matches; the exact-match branch above leaves the status to
        // Select.
        Status = Sales.Count == 0 ? Tr.T("No sale of this period matches.") : string.Empty;
    }

    private static bool Matches(Sale sale, string text)
    {
        // An empty query matches every loaded sale.
        if (text.Length == 0) return true;
        // Matches a sale whose number contains the text, such as "12" in 4123, or whose customer
        // or any item name contains it, ignoring case.
        return sale.Id.ToString(CultureInfo.InvariantCulture).Contains(text)
            || (sale.PartnerName ?? string.Empty).Contains(text, StringComparison.CurrentCultureIgnoreCase)
            || sale.Details.Any(d => (d.ItemName ?? string.Empty).Contains(text, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>Abre una venta con lo que ya volvió de cada artículo.</summary>
    private async Task Select(SaleRow row)
    {
        // Selected is set before the await, so the row counts as open even if reading its returns
        // fails.
        selected = row;
        Lines.Clear();
        if (row is not null)
        {
            try
            {
                var returned = await Task.Run(() => Returns.AlreadyReturned(row.Sale));
                // A copy is made so the per-item totals can be used up without changing what
                // AlreadyReturned gave.
                var left = new Dictionary<long, double>(returned);
                foreach (var detail in row.Sale.Details)
                {
                    // Lo devuelto de un artículo se descuenta de sus líneas en orden.
                    left.TryGetValue(detail.ItemId, out var back);
                    // An item sold on two lines of 3 and 2, with 4 already returned, gives 3 to
                    // the first line and the remaining 1 to the second.
                    var taken = Math.Min(back, detail.Quantity);
                    left[detail.ItemId] = back - taken;
                    Lines.Add(new ReturnLineRow(detail, taken, () => Raise(nameof(RefundText))));
                }
                Status = string.Empty;
            }
            catch (Exception ex)
            {
                Status = ex.GetBaseException().Message;
            }
        }
        // Raised after the lines are built so the list-or-sale switch and the refund total update
        // together.
        foreach (var name in new[] { nameof(Selected), nameof(HasSale), nameof(ShowsList), nameof(RefundText) }) Raise(name);
        RefundCommand.RaiseCanExecuteChanged();
        ReprintCommand.RaiseCanExecuteChanged();
    }

    private async void Refund()
    {
        if (selected is null) return;
        var want = new List<(SaleDetail, double)>();
        foreach (var line in Lines)
        {
            // A quantity that does not parse, is negative or is above what is returnable stops the
            // whole refund with that line's limit.
            if (!line.TryQuantity(out var quantity))
            {
                Status = Tr.T("{0}: at most {1} can come back.", line.Name, line.Returnable.ToString("0.###"));
                return;
            }
            // Lines left at zero are not sent.
            if (quantity > 0) want.Add((line.Detail, quantity));
        }
        if (want.Count == 0) { Status = Tr.T("There is nothing to return."); return; }
        if (SelectedPaymentType is null) { Status = Tr.T("This till has no payment type to refund with."); return; }

        Busy = true;
        // The sale and payment type are captured before the await, so a change on screen meanwhile
        // does not alter this refund.
        var sale = selected;
        try
        {
            var type = SelectedPaymentType;
            var id = await Task.Run(() => Returns.Refund(Context, sale.Sale, want, type));
            var said = Tr.T("Return {0} saved.", id);
            Printing.Refresh();
            // A printing failure is appended to the message, but the saved return stands.
            if (Printing.HasPrinter)
            {
                try
                {
                    await Printing.PrintReturnAsync(id);
                    said += " " + Tr.T("Its ticket was printed.");
                }
                catch (Exception ex)
                {
                    said += " " + Tr.T("The ticket was not printed: ") + ex.GetBaseException().Message;
                }
            }
            // Reselecting reloads the already-returned amounts. The status is set afterwards
            // because Select clears it on success.
            await Select(sale);
            Status = said;
        }
        catch (Exception ex)
        {
            Status = ex.GetBaseException().Message;
        }
        finally { Busy = false; }
    }

    private async void Reprint()
    {
        if (selected is null) return;
        Busy = true;
        try
        {
            // Selected is read again after the await for the message. If the sale is closed
            // meanwhile, that throws and is reported as the status.
            await Printing.PrintSaleCopyAsync(selected.Sale.Id);
            Status = Tr.T("Sale {0} printed again.", selected.Sale.Id);
        }
        catch (Exception ex)
        {
            Status = ex.GetBaseException().Message;
        }
        finally { Busy = false; }
    }
}

/// <summary>Un periodo de búsqueda: hoy, la semana, el mes...</summary>
public sealed class ReturnBucket : ViewModelBase
{
    private bool isOn;

    public ReturnBucket(string label, int days)
    {
        Label = label;
        Days = days;
    }

    public string Label { get; }
    public int Days { get; }
    public bool IsOn { get => isOn; set => Set(ref isOn, value); }
}

/// <summary>Una venta de la lista: número, hora, cliente y total.</summary>
public sealed class SaleRow
{
    public SaleRow(Sale sale) => Sale = sale;

    public Sale Sale { get; }
    public string Title => Tr.T("Sale {0}", Sale.Id);
    /// <summary>
    /// Sales with no timestamp fall back to their date, so their time shows as whatever Date holds.
    /// </summary>
    public string When => (Sale.TimeStamp == default ? Sale.Date : Sale.TimeStamp).ToString("dd/MM  HH:mm", CultureInfo.InvariantCulture);
    public string Partner => Sale.PartnerName ?? string.Empty;
    public string Total => Sale.TotalPlusVAT.ToString("N2");
    /// <summary>
    /// Shows at most the first three item names.
    /// </summary>
    public string Items => string.Join(", ", Sale.Details.Select(d => d.ItemName).Take(3));
}

/// <summary>Una línea de la venta: lo vendido, lo ya devuelto y cuánto vuelve ahora.</summary>
public sealed class ReturnLineRow : ViewModelBase
{
    private readonly Action changed;
    private string quantity = string.Empty;

    public ReturnLineRow(SaleDetail detail, double returned, Action changed)
    {
        Detail = detail;
        Returned = returned;
        this.changed = changed;
        AllCommand = new Command(() => Quantity = Returnable.ToString("0.###", CultureInfo.CurrentCulture));
    }

    public SaleDetail Detail { get; }
    public double Returned { get; }
    /// <summary>
    /// Sold minus returned, rounded to 4 decimals and never below zero: sold 2 with 0.5 returned
    /// gives 1.5.
    /// </summary>
    public double Returnable => Math.Max(0, Math.Round(Detail.Quantity - Returned, 4));
    public bool CanReturn => Returnable > 0;
    public string Name => Detail.ItemName;
    public string SoldText => Tr.T("{0} sold × {1}", Detail.Quantity.ToString("0.###"), Detail.PriceOut.ToString("N2"));
    public string ReturnedText => Returned > 0 ? Tr.T("{0} already returned", Returned.ToString("0.###")) : string.Empty;
    public bool HasReturned => Returned > 0;
    public Command AllCommand { get; }

    /// <summary>
    /// Only a real change calls back, which makes the view model raise RefundText.
    /// </summary>
    public string Quantity { get => quantity; set { if (Set(ref quantity, value ?? string.Empty)) changed(); } }

    /// <summary>
    /// An entry that is not valid counts as 0 in the refund total.
    /// </summary>
    public double Value => TryQuantity(out var q) ? q * Detail.PriceOut : 0;

    public bool TryQuantity(out double value)
    {
        if (!ShiftViewModel.TryAmount(Quantity, out value)) return false;
        // A tolerance of 0.0001 accepts a typed amount that differs from Returnable only by
        // rounding.
        return value >= 0 && value <= Returnable + 0.0001;
    }
}
