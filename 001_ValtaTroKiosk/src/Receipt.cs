using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;

namespace ValtaTro.Kiosk;

/// <summary>How to draw a receipt; also what decides between a thermal and an HTML one.</summary>
public sealed class ReceiptOptions
{
    /// <summary>Plain text, for thermal printers and the WebView.</summary>
    public bool Ascii { get; set; }

    /// <summary>Paper width in characters — 32 for PT-210/58 mm, 42/48 for the 80 mm printers.</summary>
    public int Columns { get; set; } = 32;

    public string Footer { get; set; } = Translator.GetString("Thank you for your purchase!");

    /// <summary>For a cash sale, what the customer handed over and what was given back.</summary>
    public double? Tendered { get; set; }
    public double? Change { get; set; }

    /// <summary>A reprint is not a charge: the header and footer say so.</summary>
    public bool Reprint { get; set; }
}

/// <summary>
/// One pre-formatted ticket line. Every receipt writer renders the same line, so the numbers on
/// the screen, the paper ticket and the HTML receipt cannot disagree.
/// </summary>
public sealed record ReceiptLine(string Name, double Quantity, double Price, double Discount, double Total);

/// <summary>
/// A receipt in plain data, independent of the printer.
/// </summary>
public sealed class ReceiptModel
{
    public string Company { get; set; } = "";
    public string Address { get; set; } = "";
    public string Phone { get; set; } = "";
    public string TaxNumber { get; set; } = "";

    /// <summary>The shop name, when there is one.</summary>
    public string Location { get; set; } = "";
    public string Title { get; set; } = Translator.GetString("Ticket");
    public long Number { get; set; }
    public DateTime Date { get; set; }
    public string Cashier { get; set; } = "";
    public string Partner { get; set; } = "";
    public string Note { get; set; } = "";

    public List<ReceiptLine> Lines { get; } = [];
    public double Subtotal { get; set; }
    public double Vat { get; set; }
    public double Total { get; set; }

    /// <summary>What the customer handed over, by tender: "Cash USD", 20.</summary>
    public List<(string Description, double Amount)> Payments { get; } = [];
}
