/*
 * Builds a printable receipt from a sale return. The constructor copies the date, number, note,
 * recipient, supplier and location. It then derives net and gross totals based on whether
 * configured prices include VAT, numbers each line from 1, and sums line quantities into a
 * formatted total. The parameterless constructor only sets the subtitle and runs first through the
 * constructor chain.
 */
using System.Linq;
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;

namespace Warehouse.OperationsMelleNor
{
	public class SaleReturnReceipt : Receipt
	{
		public override string Name
		{
			get { return Translator.GetString("Receipt for Items Return"); }
		}

		public override string FormName
		{
			get { return "SaleReturnReceipt"; }
		}

		public override PriceType TotalsPriceType
		{
			get { return PriceType.PriceOut; }
		}

		public SaleReturnReceipt()
		{
			ReceiptSubTitle = Translator.GetString("for items return");
		}

		public SaleReturnReceipt(SaleReturn saleReturn)
			: this()
		{
			ReceiptDate = BusinessDomain.GetFormattedDate(saleReturn.Date);
			ReceiptNumber = saleReturn.FormattedOperationNumber;
			Note = saleReturn.Note;

			FillRecipient(saleReturn.PartnerId);
			FillSupplier();
			Location = saleReturn.Location;

			Vat = saleReturn.VAT;
			// With VAT included, a return total of 120 and VAT of 20 give Total 100 and
			// TotalPlusVat 120. Otherwise the return's own net total and total plus VAT are copied
			// unchanged.
			if (BusinessDomain.AppConfiguration.VATIncluded)
			{
				Total = saleReturn.Total - Vat;
				TotalPlusVat = saleReturn.Total;
			}
			else
			{
				Total = saleReturn.Total;
				TotalPlusVat = saleReturn.TotalPlusVAT;
			}

			//getting detailed quantity count
			var i = 1;
			foreach (SaleReturnDetail detail in saleReturn.Details)
			{
				// The third argument is false here, while the write-off and transfer order
				// receipts pass true.
				ReceiptDetails.Add(new ReceiptDetail(i++, detail, false));
			}

			var details = saleReturn.Details;
			TotalQuantity = Quantity.ToString(details.Sum(DetailQuantity));
		}

		/// <summary>
		/// Serves as the Sum selector below, so a return with no details gives a total quantity of
		/// zero.
		/// </summary>
		public static double DetailQuantity(SaleReturnDetail detail)
		{
			return detail.Quantity;
		}
	}
}
