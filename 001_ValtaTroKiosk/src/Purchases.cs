using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;
using Warehouse.Data;

namespace ValtaTro.Kiosk;

/// <summary>
/// Warehouse → Buy: one batch of supplier deliveries (several items, one quantity each) that
/// lands on the chosen store's stock and, by default, is bought on credit from the supplier
/// (the receipt is posted right away — it already changed the shelves — while the supplier
/// debt stands until it is paid). The operation itself is the framework's
/// <see cref="Purchase"/>, which <see cref="Purchases.Build"/> fills in.
/// </summary>
public static class Purchases
{
    /// <summary>
    /// A Purchase nobody commits (<see cref="TotalPlusVat"/> for the screen).
    /// <paramref name="supplier"/> <c>null</c> buys on account of the anonymous party — only
    /// <see cref="Save"/> insists on a real supplier.
    /// </summary>
    public static Purchase Build(KioskContext context, IEnumerable<Line> lines, Partner? supplier = null, string? note = null)
    {
        var now = BusinessDomain.Now;
        var purchase = new Purchase
        {
            LocationId = context.Location.Id,
            UserId = context.User.Id,
            LoggedUserId = context.User.Id,
            PartnerId = supplier?.Id ?? 0,
            PartnerName = supplier?.Name ?? string.Empty,
            Date = now.Date,
            TimeStamp = now
        };
        foreach (var line in lines)
        {
            if (line.Quantity <= 0.0001)
            {
                continue;
            }
            if (line.Cost < 0)
            {
                throw new InvalidOperationException(Translator.GetString("The cost cannot be negative."));
            }
            var detail = purchase.AddNewDetail();
            detail.Item = line.Item;
            detail.ItemId = line.Item.Id;
            detail.ItemName = line.Item.Name;
            detail.VatGroup = line.Item.GetVATGroup();
            detail.ItemGroupId = line.Item.GroupId;
            detail.PriceOut = line.Item.RetailPrice;               // the selling price stays put
            detail.Quantity = line.Quantity;
            detail.PriceIn = line.Cost;                            // the cost that cost us
            detail.PriceInDB = line.Cost;
            detail.SetUsePriceIn(true);
            detail.VATEvaluate();
            detail.PriceInEvaluate();
        }
        purchase.SetUsePriceIn(true);
        if (!string.IsNullOrWhiteSpace(note))
        {
            purchase.Note = note.Trim();
        }
        return purchase;
    }

    /// <summary>The batch's VAT-inclusive total it would have.</summary>
    public static double TotalPlusVat(KioskContext context, IEnumerable<Line> lines) => Build(context, lines).TotalPlusVAT;

    /// <summary>
    /// Buys the batch from its supplier: saves and posts the receipt, optionally takes the bill
    /// too (<paramref name="paymentType"/> <c>null</c> = buy on account — the debt just stays).
    /// The payment needs an open shift of the buying store, so the cashier's
    /// business day carries it.
    /// </summary>
    public static Purchase Save(
        KioskContext context,
        Partner supplier,
        IEnumerable<Line> lines,
        PaymentType? paymentType,
        string? invoiceNumber,
        DateTime? invoiceDate,
        string? note)
    {
        if (supplier is null || supplier.Id <= 0)
        {
            throw new InvalidOperationException(Translator.GetString("Choose the supplier."));
        }
        var purchase = Build(context, lines, supplier, note);
        if (purchase.Details.Count == 0)
        {
            throw new InvalidOperationException(Translator.GetString("There is nothing to buy: add at least one line."));
        }
        if (paymentType is not null)
        {
            var shift = Shifts.RequireOpen(context.Location.Id);
            purchase.ShiftId = shift.Id;
            purchase.Payments.Add(new Payment(purchase, paymentType.Id, PaymentMode.Paid)
            {
                Quantity = purchase.TotalPlusVAT,                // the actual amount this receipt costs
                CashBookLocationId = context.Location.Id,
                ShiftId = shift.Id
            });
        }
        var invoiceText = (invoiceNumber ?? string.Empty).Trim();
        using var transaction = new DbTransaction(BusinessDomain.DataAccessProvider);
        purchase.Commit();
        if (invoiceText.Length > 0)
        {
            new Invoice(new[] { purchase }) { NumberString = invoiceText, Date = invoiceDate ?? purchase.Date }.CommitChanges();
        }
        transaction.Complete();
        return purchase;
    }

    /// <summary>The supplier invoice a Buy step registered for this purchase, or <c>null</c>.</summary>
    public static Invoice? InvoiceOf(long purchaseId)
    {
        var invoice = Invoice.GetForOperation(OperationType.Purchase, purchaseId);
        return invoice is not null && invoice.Id > 0 ? invoice : null;
    }

    /// <summary>One line of the batch: the item, how many and what each cost.</summary>
    public sealed record Line(Item Item, double Quantity, double Cost);
}
