/*
 * Holds the cart for one restaurant table, made of two parts. One part is the order already saved
 * for the table, read back from the database and locked against edits. The other is a round of new
 * lines that live only in memory until they are sent. Send saves the round, prints a kitchen
 * ticket for just those lines and starts a fresh round. Charge sends first, then turns the whole
 * saved order into a sale with its payments. Lines and the totals combine both parts, and each
 * edit that takes effect raises Changed.
 */
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;
using Warehouse.Data;
using ValtaTro.Kiosk.Devices;

namespace ValtaTro.Kiosk;

public sealed class TableTicket : ICart
{
    private readonly KioskContext context;
    private readonly Location table;
    private PriceGroup priceGroup;
    /// <summary>
    /// The order saved for this table, partner and current user, or null when there is none; its
    /// lines count as sent and the editing methods ignore them.
    /// </summary>
    private RestaurantOrder? existing;
    /// <summary>
    /// The unsent lines; every path that replaces it assigns a new round, which is why members read
    /// it as round!.
    /// </summary>
    private RestaurantOrder? round;
    private Partner partner;
    public event Action? Changed;

    public TableTicket(KioskContext context, Location table)
    {
        this.context = context;
        this.table = table;
        partner = context.Partner;
        priceGroup = Operation.GetPriceGroup(partner.PriceGroup, context.Location.PriceGroup);
        // Partner and price group are set first because NewRound copies partner.Id into the round.
        round = NewRound();
        Reload();
    }

    public Location Table => table;
    public string Title => table.Name;
    public bool IsTable => true;
    public Partner Partner => partner;
    public PriceGroup PriceGroup => priceGroup;
    /// <summary>
    /// Built fresh on each read: the saved lines first, flagged as sent, then the round's lines
    /// flagged as unsent.
    /// </summary>
    public IReadOnlyList<CartLine> Lines
    {
        get
        {
            var lines = new List<CartLine>();
            if (existing is not null)
                lines.AddRange(existing.Details.Select(d => new CartLine(d, true)));
            lines.AddRange(round!.Details.Select(d => new CartLine(d, false)));
            return lines;
        }
    }
    public bool HasNew => round!.Details.Count > 0;
    /// <summary>
    /// Empty only when the round has no lines and there is either no saved order or a saved order
    /// with no lines.
    /// </summary>
    public bool IsEmpty => !HasNew && (existing is null || existing.Details.Count == 0);
    public bool CanSend => HasNew;
    public double Total => (existing?.Total ?? 0) + round!.Total;
    public double VAT => (existing?.VAT ?? 0) + round!.VAT;
    public double TotalPlusVAT => (existing?.TotalPlusVAT ?? 0) + round!.TotalPlusVAT;

    public void SetPartner(Partner newPartner)
    {
        // Once the table has saved lines, the partner change is ignored. Otherwise Reload would
        // look up a different partner's order and those lines would drop out of view.
        if (existing is not null && existing.Details.Count > 0) return;
        partner = newPartner;
        round!.PartnerId = newPartner.Id;
        var previous = priceGroup;
        priceGroup = Operation.GetPriceGroup(partner.PriceGroup, context.Location.PriceGroup);
        // Reprices the unsent lines from the old group to the new one, which is why the old group
        // is kept in previous.
        round.UpdatePrices(previous, priceGroup);
        Reload();
        Changed?.Invoke();
    }

    public CartLine Add(Item item)
    {
        // Adding an item already in the round bumps that line's quantity, for example from 2 to 3,
        // instead of adding a second line; saved lines for the same item are not merged.
        var existingLine = round!.Details.FirstOrDefault(d => d.ItemId == item.Id);
        if (existingLine is not null)
        {
            SetQuantity(existingLine, existingLine.Quantity + 1);
            return new CartLine(existingLine, false);
        }

        var line = round.AddNewDetail();

        line.ItemEvaluate(item, priceGroup, false);
        line.Quantity = 1;
        // The purchase price is the item's cost; VAT is evaluated before the price, in the same
        // order SetQuantity uses.
        line.PriceIn = item.Cost;
        line.VATEvaluate();
        line.PriceEvaluate();
        Changed?.Invoke();
        return new CartLine(line, false);
    }

    /// <summary>Sets the quantity of an unsent line; zero or less removes it.</summary>
    public void SetQuantity(CartLine line, double quantity)
    {
        if (line.Sent) return;
        SetQuantity((RestaurantOrderDetail)line.Detail, quantity);
    }

    private void SetQuantity(RestaurantOrderDetail line, double quantity)
    {
        if (quantity <= 0)
        {
            round!.Details.Remove(line);
        }
        else
        {
            line.Quantity = quantity;
            line.VATEvaluate();
            line.PriceEvaluate();
        }

        Changed?.Invoke();
    }

    public void SetDiscount(CartLine line, double percent)
    {
        if (line.Sent) return;
        var row = (RestaurantOrderDetail)line.Detail;
        // The line is flagged as manually discounted before the percentage is applied.
        row.ManualDiscount = true;
        row.DiscountEvaluate(percent);
        Changed?.Invoke();
    }

    public void SetNote(CartLine line, string note)
    {
        if (line.Sent) return;
        line.Detail.Note = SaleCart.Componer(note, line.Detail.Note);
        Changed?.Invoke();
    }

    public void SetKitchenNote(CartLine line, IReadOnlyList<string> modifiers, string note)
    {
        if (line.Sent) return;
        line.Detail.Note = KitchenNotes.Compose(modifiers, note, line.Detail.Note);
        Changed?.Invoke();
    }

    public void Remove(CartLine line)
    {
        if (line.Sent) return;
        round!.Details.Remove((RestaurantOrderDetail)line.Detail);
        Changed?.Invoke();
    }

    public void Clear()
    {
        round = NewRound();
        Changed?.Invoke();
    }

    /// <summary>
    /// Saves the new lines of the round and prints one kitchen ticket with just those lines — the
    /// lines already on the table do not print again. Returns the kitchen ticket, or an empty
    /// string if there was nothing new to send.
    /// </summary>
    public string Send()
    {
        if (!HasNew) return string.Empty;

        // The kitchen sale is built before the round is saved. If building it throws, kitchen
        // stays null and the round is still saved and printed.
        Sale? kitchen = null;
        try
        {
            kitchen = round!.CreateSale(true);
        }
        catch
        {
        }

        // Keeps the committed round for printing, because round is replaced a few steps below.
        var sent = round!;
        using (var transaction = new DbTransaction(BusinessDomain.DataAccessProvider))
        {
            round.CommitChanges(true, false, null, false);
            transaction.Complete();
        }

        // After the commit, the id is refreshed and an empty round starts, and Reload picks up the
        // just-saved lines as sent lines in existing.
        round.RefreshRestaurantOrderId(true);
        round = NewRound();
        Reload();
        Changed?.Invoke();
        return KioskDevices.PrintKitchenRound(sent, kitchen);
    }

    public long Charge(PaymentType paymentType, Currency? currency = null)
        => Charge(paymentType, currency, null);

    public long Charge(IReadOnlyList<CartPayment> payments)
        => Charge(null, null, payments);

    private long Charge(PaymentType? paymentType, Currency? currency, IReadOnlyList<CartPayment>? payments)
    {
        var shift = Shifts.RequireOpen(context.Location.Id);

        // Unsent lines are saved and sent to the kitchen before charging, so the sale covers the
        // whole table. That save stays in place even if a later step throws.
        Send();

        RestaurantOrder? order;
        using (var orders = RestaurantOrder.Get(table.Id, partner.Id, context.User.Id, null, null))
            order = orders.FirstOrDefault();

        if (order is null || order.Details.Count == 0)
            throw new InvalidOperationException(Translator.GetString("The table has nothing to charge."));

        var now = BusinessDomain.Now;
        var sale = order.CreateSale(false);
        sale.LocationId = context.Location.Id;
        sale.ShiftId = shift.Id;
        sale.UserId = context.User.Id;
        sale.LoggedUserId = context.User.Id;
        sale.Date = now.Date;
        sale.TimeStamp = now;
        sale.Note = table.Name;

        if (payments is not null)
        {
            // Split tenders are settled against the total with VAT, and a settlement error throws
            // before the sale is committed.
            var settled = CartPayments.Settle(payments, sale.TotalPlusVAT, out _, out var error);
            if (error is not null)
                throw new InvalidOperationException(error);
            foreach (var (tender, amount) in settled)
            {
                var payment = new Payment(sale, tender.Type.Id, PaymentMode.Cash) { CashBookLocationId = context.Location.Id };
                PaymentCurrency.InBase(payment, tender.Currency, amount);
                payment.ShiftId = shift.Id;
                sale.Payments.Add(payment);
            }
        }
        else
        {
            // With a single tender, one payment is made for the full total with VAT, passed
            // through PaymentCurrency.InBase with the given currency, which may be null.
            var payment = new Payment(sale, paymentType!.Id, PaymentMode.Cash) { CashBookLocationId = context.Location.Id };
            PaymentCurrency.InBase(payment, currency, sale.TotalPlusVAT);
            payment.ShiftId = shift.Id;
            sale.Payments.Add(payment);
        }

        using (var transaction = new DbTransaction(BusinessDomain.DataAccessProvider))
        {
            // Clearing the order's lines and committing the sale happen inside one transaction;
            // the order itself is committed only if lines remain after clearing.
            order.ClearDetails(true);
            if (order.Details.Count > 0)
                order.CommitChanges(false, false, null, false);
            sale.Commit(table.Id);
            transaction.Complete();
        }

        // The table is settled, so no saved order is kept and a fresh round starts without calling
        // Reload.
        existing = null;
        round = NewRound();
        Changed?.Invoke();
        return sale.Id;
    }

    private void Reload()
    {
        // Takes the first order matching table, partner and current user, and disposes the query
        // result after reading it.
        using var orders = RestaurantOrder.Get(table.Id, partner.Id, context.User.Id, null, null);
        existing = orders.FirstOrDefault();
    }

    private RestaurantOrder NewRound()
    {
        var now = BusinessDomain.Now;
        // LocationId holds the table, which is itself a Location. The date and timestamp are taken
        // when the round is created, so Clear gives the round new ones.
        return new RestaurantOrder
        {
            LocationId = table.Id,
            PartnerId = partner.Id,
            UserId = context.User.Id,
            LoggedUserId = context.User.Id,
            Date = now.Date,
            TimeStamp = now
        };
    }
}
