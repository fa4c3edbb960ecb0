using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;

namespace ValtaTro.Kiosk;

/// <summary>A line of a cart as the screens show it; a locked line was already sent to the kitchen.</summary>
public sealed record CartLine(SaleDetail Detail, bool Locked)
{
    /// <summary>Already sent to the kitchen: it cannot change any more.</summary>
    public bool Sent => Locked;
    public double Quantity => Detail.Quantity;
    public string Name => Detail.ItemName;
    public double PriceOut => Detail.PriceOut;
    /// <summary>The line's total, VAT included.</summary>
    public double Total => Detail.TotalPlusVAT;
}

/// <summary>One tender of a payment: its type, the currency it came in (null: the base one) and the amount handed over in it.</summary>
public sealed class CartPayment
{
    public PaymentType Type { get; set; } = null!;
    public Currency? Currency { get; set; }
    public double Amount { get; set; }
}

/// <summary>How tenders settle what is due.</summary>
public static class CartPayments
{
    /// <summary>
    /// The part of what is due each tender pays, in the base currency, in the order given. What is
    /// handed over beyond what is due comes back as <paramref name="change"/>, and only cash gives
    /// change: more than is due in other tenders, or less than is due in all, is an <paramref name="error"/>.
    /// </summary>
    public static List<(CartPayment Payment, double Base)> Settle(IReadOnlyList<CartPayment> payments, double due, out double change, out string? error)
    {
        change = 0;
        error = null;
        var result = new List<(CartPayment Payment, double Base)>();
        var tenders = (payments ?? Array.Empty<CartPayment>()).Where(p => p != null && p.Amount > 0)
            .Select(p => (Payment: p, Base: Math.Round(p.Amount * PaymentCurrency.Rate(p.Currency), 2))).ToList();
        var given = tenders.Sum(t => t.Base);
        if (given < due - 0.005)
        {
            error = string.Format(Translator.GetString("{0} is still to be paid."), Currency.ToString(due - given));
            return result;
        }
        var nonCash = tenders.Where(t => t.Payment.Type?.BaseType != Warehouse.Data.BasePaymentType.Cash).Sum(t => t.Base);
        if (nonCash > due + 0.005)
        {
            error = Translator.GetString("Only cash gives change: the other tenders add up to more than is due.");
            return result;
        }
        change = Math.Round(given - due, 2);
        var cashLeft = Math.Round(due - nonCash, 2);
        foreach (var (payment, amount) in tenders)
        {
            var part = amount;
            if (payment.Type?.BaseType == Warehouse.Data.BasePaymentType.Cash)
            {
                part = Math.Min(amount, cashLeft);
                cashLeft = Math.Round(cashLeft - part, 2);
            }
            if (part > 0)
                result.Add((payment, part));
        }
        return result;
    }
}
