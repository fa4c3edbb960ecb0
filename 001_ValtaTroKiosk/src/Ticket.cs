/*
 * Builds a ReceiptModel from a stored sale or return and renders it as fixed-width text. ForSale
 * and ForReturn load the operation and throw when the id is unknown. Both then share Header for
 * company and operation fields, add one ReceiptLine per detail and one entry per Paid payment, and
 * finish with Totals. Text lays the model out at options.Columns, with Center and Pair doing the
 * alignment, and can fold the result to ASCII.
 */
using System.Globalization;
using System.Text;
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;
using Warehouse.Data;
using Warehouse.OperationsMelleNor;

namespace ValtaTro.Kiosk;

/// <summary>The receipts of the kiosk: a sale or a return as a <see cref="ReceiptModel"/>, and that model as text.</summary>
public static class Ticket
{
    public static ReceiptModel ForSale(long saleId)
    {
        var sale = Sale.GetById(saleId) ?? throw new InvalidOperationException(
            string.Format(Translator.GetString("Sale {0} does not exist."), saleId));
        var model = Header(sale, Translator.GetString("Ticket"));
        // A sale line shows OriginalPriceOut when it is above 0, and PriceOut otherwise. Return
        // lines below always use PriceOut.
        foreach (var line in sale.Details)
            model.Lines.Add(new ReceiptLine(line.ItemName, line.Quantity, line.OriginalPriceOut > 0 ? line.OriginalPriceOut : line.PriceOut, line.Discount, line.TotalPlusVAT));
        // Only payments in Paid mode are listed, each with its stored amount.
        foreach (var payment in Payment.GetForOperation(sale, PaymentMode.Paid))
            model.Payments.Add((Describe(payment), payment.Quantity));
        return Totals(model, sale);
    }

    public static ReceiptModel ForReturn(long returnId)
    {
        var back = SaleReturn.GetById(returnId) ?? throw new InvalidOperationException(
            string.Format(Translator.GetString("Return {0} does not exist."), returnId));
        var model = Header(back, Translator.GetString("Return"));
        foreach (var line in back.Details)
            model.Lines.Add(new ReceiptLine(line.ItemName, line.Quantity, line.PriceOut, line.Discount, line.TotalPlusVAT));
        foreach (var payment in Payment.GetForOperation(back, PaymentMode.Paid))
            model.Payments.Add((Describe(payment), payment.Quantity));
        return Totals(model, back);
    }

    static ReceiptModel Header(Operation operation, string title)
    {
        var company = BusinessDomain.CurrentCompany;
        // Address joins only the non-blank parts: Address "Main 1" with an empty City gives "Main
        // 1". Date uses the timestamp unless it was never set (DateTime.MinValue), in which case
        // it falls back to the operation's date.
        return new ReceiptModel
        {
            Company = company?.Name ?? string.Empty,
            Address = string.Join(", ", new[] { company?.Address, company?.City }.Where(s => !string.IsNullOrWhiteSpace(s))),
            Phone = company?.Telephone ?? string.Empty,
            TaxNumber = company?.TaxNumber ?? string.Empty,
            Location = operation.Location,
            Title = title,
            Number = operation.Id,
            Date = operation.TimeStamp == DateTime.MinValue ? operation.Date : operation.TimeStamp,
            Cashier = User.Cache.GetById(operation.UserId)?.Name ?? string.Empty,
            Partner = operation.PartnerName,
            Note = operation.Note
        };
    }

    static ReceiptModel Totals(ReceiptModel model, Operation operation)
    {
        model.Vat = operation.VAT;
        model.Total = operation.TotalPlusVAT;
        // Subtotal is derived, not read: a total of 12.10 with VAT of 2.10 gives 10.00, rounded to
        // cents.
        model.Subtotal = Math.Round(model.Total - model.Vat, 2);
        return model;
    }

    static string Describe(Payment payment)
    {
        var type = payment.Type?.Name ?? string.Empty;
        var currency = Currency.Cache.GetById(payment.CurrencyId);
        // The currency name is appended only for a known currency other than the default. A
        // payment in the default currency prints the type's name alone.
        return currency == null || currency.Id == Currency.Default?.Id ? type : type + " " + currency.Name;
    }

    /// <summary>The receipt as lines of text of the paper's width (plain ASCII letters with <see cref="ReceiptOptions.Ascii"/>).</summary>
    public static string Text(ReceiptModel receipt, ReceiptOptions options)
    {
        // The layout never narrows below 16 columns, whatever options.Columns says.
        var width = Math.Max(16, options.Columns);
        var text = new StringBuilder();
        void Center(string value) { if (!string.IsNullOrWhiteSpace(value)) text.AppendLine(Str.AlignCenter(value, width).TrimEnd()); }
        // Passes width minus the amount's length minus one to Trim, then pads the left text to
        // width minus that length, so the amount ends at the last column. For example, width 32
        // and "12.50" pad the left part to 27 characters.
        void Pair(string left, string right) => text.AppendLine(left.Trim(Math.Max(0, width - right.Length - 1)).PadRight(width - right.Length) + right);
        // Amounts follow the current culture's separators with two decimals, while the date below
        // uses a fixed pattern.
        string Money(double value) => value.ToString("N2", CultureInfo.CurrentCulture);

        Center(receipt.Company);
        Center(receipt.Address);
        Center(receipt.Phone);
        Center(receipt.TaxNumber);
        Center(receipt.Location);
        // A reprint gets this mark at the top, and a fixed notice replaces the footer at the
        // bottom.
        if (options.Reprint)
            Center(Translator.GetString("COPY - REPRINT"));
        text.AppendLine(new string('-', width));
        Pair(receipt.Title + " " + receipt.Number, receipt.Date.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
        if (!string.IsNullOrWhiteSpace(receipt.Cashier))
            text.AppendLine(Translator.GetString("Cashier: ") + receipt.Cashier);
        if (!string.IsNullOrWhiteSpace(receipt.Partner))
            text.AppendLine(Translator.GetString("Customer: ") + receipt.Partner);
        text.AppendLine(new string('-', width));
        foreach (var line in receipt.Lines)
        {
            text.AppendLine(line.Name.Trim(width));
            // The discount shows only when it is not about zero. For example, quantity 2, price
            // 3.50 and discount 10 give "2 x 3.50 -10%", with separators per culture.
            var quantity = line.Quantity.ToString("0.###", CultureInfo.CurrentCulture) + " x " + Money(line.Price) +
                           (Math.Abs(line.Discount) > 0.0001 ? " -" + line.Discount.ToString("0.##", CultureInfo.CurrentCulture) + "%" : string.Empty);
            Pair("  " + quantity, Money(line.Total));
        }
        text.AppendLine(new string('-', width));
        Pair(Translator.GetString("Subtotal"), Money(receipt.Subtotal));
        Pair(Translator.GetString("VAT"), Money(receipt.Vat));
        Pair(Translator.GetString("TOTAL"), Money(receipt.Total));
        foreach (var (description, amount) in receipt.Payments)
            Pair(description, Money(amount));
        // Tendered and change come from the options, not the model, so they print only when the
        // caller supplies them.
        if (options.Tendered is double tendered)
            Pair(Translator.GetString("Tendered"), Money(tendered));
        if (options.Change is double change)
            Pair(Translator.GetString("Change"), Money(change));
        if (!string.IsNullOrWhiteSpace(receipt.Note))
            text.AppendLine(receipt.Note.Trim(width));
        text.AppendLine();
        // Center skips blank values, so an empty footer leaves only the blank line above it.
        Center(options.Reprint ? Translator.GetString("This copy is not a new charge.") : options.Footer);
        var result = text.ToString();
        // Folding runs after layout, on the finished text.
        return options.Ascii ? ToAscii(result) : result;
    }

    /// <summary>The text without accents and with no letter a plain printer lacks.</summary>
    static string ToAscii(string text)
    {
        var plain = new StringBuilder(text.Length);
        // FormD splits a letter such as 'é' into 'e' plus a combining mark, and the marks are
        // skipped. '€' becomes 'E', and any other non-ASCII character, such as 'ß', becomes '?'.
        // For example, "Café" becomes "Cafe".
        foreach (var c in text.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                continue;
            plain.Append(c < 128 ? c : c == '€' ? 'E' : '?');
        }
        return plain.ToString();
    }
}
