using Warehouse.Business.Entities;

namespace ValtaTro.Kiosk;

/// <summary>What a Kiosk sale needs a cart to do.</summary>
public interface ICart
{
    /// <summary>Fires after anything on the cart changes.</summary>
    event Action Changed;

    /// <summary>The cart's caption - "Cart", or "Table 5".</summary>
    string Title { get; }
    /// <summary>True on the table tab, False on the regular cart.</summary>
    bool IsTable { get; }
    /// <summary>The cart's own lines.</summary>
    IReadOnlyList<CartLine> Lines { get; }
    bool IsEmpty { get; }
    /// <summary>True when the cart has any line not yet sent to the kitchen.</summary>
    bool HasNew { get; }
    double Total { get; }
    double VAT { get; }
    double TotalPlusVAT { get; }

    void SetPartner(Partner partner);
    Warehouse.Business.Entities.Partner Partner { get; }
    /// <summary>The partner's price group - what product prices are shown from.</summary>
    Warehouse.Business.Entities.PriceGroup PriceGroup { get; }

    /// <summary>Adds an item to the cart and returns its line.</summary>
    CartLine Add(Item item);
    void SetQuantity(CartLine line, double quantity);
    void SetDiscount(CartLine line, double percent);
    void SetNote(CartLine line, string note);
    /// <summary>Saves a kitchen note's modifiers and free note for a line.</summary>
    void SetKitchenNote(CartLine line, IReadOnlyList<string> modifiers, string note);
    void Remove(CartLine line);
    void Clear();

    /// <summary>True when there is anything not yet sent to the kitchen.</summary>
    bool CanSend { get; }
    /// <summary>Sends the new lines to the kitchen and returns the slip, or null when
    /// there is nothing new.</summary>
    string Send();

    /// <summary>Records the cart as paid with one tender. Returns the posted operation's
    /// id, or 0 when nothing was posted.</summary>
    long Charge(PaymentType paymentType, Currency currency = null);

    /// <summary>Records the cart as paid with a split - several payments adding up to
    /// its total.</summary>
    long Charge(IReadOnlyList<CartPayment> payments);
}
