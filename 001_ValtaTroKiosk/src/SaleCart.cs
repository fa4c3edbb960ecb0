using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;

namespace ValtaTro.Kiosk;

/// <summary>The kiosk's sale ticket as a cart.</summary>
public sealed class SaleCart : ICart
{
    private readonly KioskContext context;
    private Sale sale;

    public Sale Sale => sale;

    public SaleCart(KioskContext context)
    {
        this.context = context;
        Partner = context.Partner;
        this.sale = NewSale();
    }

    public event Action? Changed;

    public string Title => "Venta";
    public bool IsTable => false;
    public bool CanSend => false;
    public bool HasNew => !IsEmpty;

    /// <summary>Every line of the ticket as a cart line; none is locked.</summary>
    public IReadOnlyList<CartLine> Lines => sale.Details.Select(d => new CartLine(d, Locked: false)).ToList();

    public IList<SaleDetail> Details => sale.Details;

    /// <summary>The partner of the ticket, by default the kiosk's one.</summary>
    public Partner Partner { get; private set; }

    /// <summary>The price group the lines are priced at, from the partner's group and the kiosk's one.</summary>
    public PriceGroup PriceGroup => Warehouse.Business.Operations.Operation.GetPriceGroup(Partner.PriceGroup, context.PriceGroup);

    /// <summary>Changes who takes the ticket and reprices every line.</summary>
    public void SetPartner(Partner partner)
    {
        var before = PriceGroup;
        Partner = partner;
        sale.PartnerId = partner.Id;
        sale.UpdatePrices(before, PriceGroup);
        Changed?.Invoke();
    }

    public bool IsEmpty => sale.Details.Count == 0;
    public double Total => sale.Total;
    public double VAT => sale.VAT;
    public double TotalPlusVAT => sale.TotalPlusVAT;

    public CartLine Add(Item item)
    {
        var existing = sale.Details.FirstOrDefault(d => d.ItemId == item.Id);
        if (existing is not null)
        {
            SetQuantity(existing, existing.Quantity + 1);
            return new CartLine(existing, Locked: false);
        }

        var detail = sale.AddNewDetail();
        detail.ItemEvaluate(item, PriceGroup, fromWindow: false);
        detail.Quantity = 1;
        detail.PriceIn = item.Cost;
        detail.VATEvaluate();
        detail.PriceEvaluate();
        Changed?.Invoke();
        return new CartLine(detail, Locked: false);
    }

    public void SetQuantity(CartLine line, double quantity) => SetQuantity(line.Detail, quantity);
    public void SetQuantity(SaleDetail line, double quantity)
    {
        if (quantity <= 0)
        {
            Remove(line);
            return;
        }
        line.Quantity = quantity;
        line.VATEvaluate();
        line.PriceEvaluate();
        Changed?.Invoke();
    }

    public void SetDiscount(CartLine line, double percent) => SetDiscount(line.Detail, percent);
    public void SetDiscount(SaleDetail line, double percent)
    {
        line.ManualDiscount = true;
        line.DiscountEvaluate(percent);
        Changed?.Invoke();
    }

    public void SetNote(CartLine line, string note)
    {
        // The previous note's modifiers and change note are kept; only the words are replaced.
        line.Detail.Note = Componer(note, line.Detail.Note);
        Changed?.Invoke();
    }

    /// <inheritdoc />
    public void SetKitchenNote(CartLine line, IReadOnlyList<string> modifiers, string note)
    {
        line.Detail.Note = KitchenNotes.Compose(modifiers, note, line.Detail.Note);
        Changed?.Invoke();
    }

    /// <summary>Composes the note's words over the modifiers and change note the previous note carried.</summary>
    internal static string Componer(string note, string? anterior = null)
    {
        var antes = Warehouse.Business.Restaurant.KdsNote.Parse(anterior);
        return Warehouse.Business.Restaurant.RestaurantNote.Compose(antes.Modifiers, note, antes.ChangeNote);
    }

    public void Remove(CartLine line) => Remove(line.Detail);
    public void Remove(SaleDetail line)
    {
        sale.Details.Remove(line);
        Changed?.Invoke();
    }

    /// <summary>A kiosk cart has no kitchen to speak of.</summary>
    public string Send() => string.Empty;

    public void Clear()
    {
        sale = NewSale();
        Changed?.Invoke();
    }

    /// <summary>Charges the ticket split over the given payments and returns the sale's id.</summary>
    public long Charge(IReadOnlyList<CartPayment> payments)
    {
        if (IsEmpty)
            throw new InvalidOperationException(Warehouse.Business.Translator.GetString("There is nothing to charge."));
        var repartido = CartPayments.Settle(payments, TotalPlusVAT, out _, out var error);
        if (error is not null)
            throw new InvalidOperationException(error);
        return Charge(null!, null, repartido);
    }

    public long Charge(PaymentType paymentType, Warehouse.Business.Entities.Currency? currency = null)
        => Charge(paymentType, currency, null);

    private long Charge(PaymentType paymentType, Warehouse.Business.Entities.Currency? currency, List<(CartPayment Payment, double Base)>? repartido)
    {
        if (IsEmpty)
            throw new InvalidOperationException(Warehouse.Business.Translator.GetString("There is nothing to charge."));

        // The sale is charged against the open shift of the kiosk's location.
        var turno = Shifts.RequireOpen(context.Location.Id);
        sale.ShiftId = turno.Id;
        // Stamped at the moment of charging.
        sale.TimeStamp = DateTime.Now;
        sale.Date = BusinessDomain.Today;
        var inicio = sale.Payments.Count;
        if (repartido is not null)
        {
            foreach (var (payment, @base) in repartido)
            {
                var añadido = new Payment(sale, payment.Type.Id, PaymentMode.Cash)
                {
                    CashBookLocationId = context.Location.Id,
                };
                PaymentCurrency.InBase(añadido, payment.Currency, @base);
                // The payment is tied to the same shift as the sale.
                añadido.ShiftId = turno.Id;
                sale.Payments.Add(añadido);
            }
        }
        else
        {
            var añadido = new Payment(sale, paymentType.Id, PaymentMode.Cash)
            {
                CashBookLocationId = context.Location.Id,
            };
            PaymentCurrency.InBase(añadido, currency, sale.TotalPlusVAT);
            añadido.ShiftId = turno.Id;
            sale.Payments.Add(añadido);
        }
        try
        {
            sale.Commit();
            if (DateTime.Now > KioskLicense.LastSeen().AddHours(1))
                KioskLicense.Touch(DateTime.Now);
        }
        catch
        {
            // Drop the payments added here, so the ticket can be charged again.
            while (sale.Payments.Count > inicio)
                sale.Payments.RemoveAt(sale.Payments.Count - 1);

            throw;
        }
        var id = sale.Id;
        sale = NewSale();
        Changed?.Invoke();
        return id;
    }

    private Sale NewSale()
    {
        Partner = context.Partner;
        return new Sale
        {
            LocationId = context.Location.Id,
            UserId = context.User.Id,
            LoggedUserId = context.User.Id,
            PartnerId = context.Partner.Id,
            Date = BusinessDomain.Today,
            TimeStamp = DateTime.Now,
        };
    }
}
