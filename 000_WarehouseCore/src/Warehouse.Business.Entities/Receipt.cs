/*
 * Holds what a printed receipt shows: header fields bound to form members by name, plus a list of
 * lines. Two protected helpers fill the recipient fields from a partner id and the supplier fields
 * from the current company. Each ReceiptDetail turns one operation line into ready-to-print
 * strings. Its quantity and money values are formatted in invariant style with no trailing zeros.
 */
using Warehouse.Business.Documenting;
using Warehouse.Business.Operations;

namespace Warehouse.Business.Entities
{
    /// <summary>A receipt for an operation: title, number, date, recipient, supplier, its lines and totals.</summary>
    public abstract class Receipt : Document
    {
        /// <summary>
        /// Virtual so a derived receipt can give its own title; by default it shows the document's
        /// Name.
        /// </summary>
        [FormMemberMapping("receiptTitle", FormMemberType.Label)] public virtual string ReceiptTitle => Name;
        [FormMemberMapping("receiptSubTitle")] public string ReceiptSubTitle { get; set; }
        [FormMemberMapping("receiptDate")] public string ReceiptDate { get; set; }
        [FormMemberMapping("receiptNumber")] public string ReceiptNumber { get; set; }
        [FormMemberMapping("note")] public string Note { get; set; }
        [FormMemberMapping("location")] public string Location { get; set; }
        [FormMemberMapping("total")] public double Total { get; set; }
        [FormMemberMapping("totalPlusVat")] public double TotalPlusVat { get; set; }
        [FormMemberMapping("totalQuantity")] public string TotalQuantity { get; set; }
        [FormMemberMapping("vat")] public double Vat { get; set; }
        [FormMemberMapping("recipientName")] public string RecipientName { get; set; }
        [FormMemberMapping("recipientAddress")] public string RecipientAddress { get; set; }
        [FormMemberMapping("recipientTaxNumber")] public string RecipientTaxNumber { get; set; }
        [FormMemberMapping("supplierName")] public string SupplierName { get; set; }
        [FormMemberMapping("supplierAddress")] public string SupplierAddress { get; set; }
        [FormMemberMapping("supplierTaxNumber")] public string SupplierTaxNumber { get; set; }

        /// <summary>
        /// Starts empty; lines print in the order they are added.
        /// </summary>
        public List<ReceiptDetail> ReceiptDetails { get; } = new List<ReceiptDetail>();

        /// <summary>The price the totals are printed at.</summary>
        public virtual PriceType TotalsPriceType => PriceType.PriceOut;

        protected void FillRecipient(long partnerId)
        {
            // If the lookup gives null, all three recipient fields become empty strings rather
            // than null.
            var partner = Partner.GetById(partnerId);
            RecipientName = partner?.Name ?? string.Empty;
            RecipientAddress = partner?.Address ?? string.Empty;
            RecipientTaxNumber = partner?.TaxNumber ?? string.Empty;
        }

        protected void FillSupplier()
        {
            var company = BusinessDomain.CurrentCompany;
            // With no current company, the supplier fields are left empty the same way.
            SupplierName = company?.Name ?? string.Empty;
            SupplierAddress = company?.Address ?? string.Empty;
            SupplierTaxNumber = company?.TaxNumber ?? string.Empty;
        }
    }

    /// <summary>A line of a receipt, from an operation's line at its sale or purchase price.</summary>
    public class ReceiptDetail
    {
        public ReceiptDetail(int number, OperationDetail detail, bool usePriceIn)
        {
            Number = number;
            ItemCode = detail.ItemCode;
            ItemName = detail.ItemName;
            MUnit = detail.MUnit;
            // Written as Entities.Quantity because inside this class the name Quantity would mean
            // the property of the same name.
            Quantity = Entities.Quantity.ToString(detail.Quantity);
            var price = usePriceIn ? detail.PriceIn : detail.PriceOut;
            Price = Currency.ToString(price);
            // The total uses the unrounded price and quantity, not the printed strings. For
            // example, price 2.5 and quantity 4 give 10, which Currency.Round then rounds. So it
            // can differ slightly from printed Price times printed Quantity.
            Total = Currency.ToString(Currency.Round(price * detail.Quantity));
            Lot = detail.Lot;
        }

        public int Number { get; }
        public string ItemCode { get; }
        public string ItemName { get; }
        public string MUnit { get; }
        public string Quantity { get; }
        public string Price { get; }
        public string Total { get; }
        public string Lot { get; }
    }
}
