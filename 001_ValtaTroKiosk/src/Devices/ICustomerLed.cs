using Warehouse.Business.Operations;

namespace ValtaTro.Kiosk.Devices;

/// <summary>What the customer sees on the pole display.</summary>
public interface ICustomerLed
{
    /// <summary>A line was sold.</summary>
    void SaleDetail(Operation operation, SaleDetail detail);

    /// <summary>What is in the cart now, so far.</summary>
    void Total(double total);

    /// <summary>The sale is paid: what was owed and what was handed over.</summary>
    void Payment(double total, double received);

    /// <summary>Blank display.</summary>
    void Clear();

    /// <summary>The device settings changed: apply the new ones.</summary>
    void Reconfigure();
}
