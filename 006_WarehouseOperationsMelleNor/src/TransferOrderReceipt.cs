/*
 * Builds a printable receipt from a transfer order. It copies the date, number, note, recipient,
 * supplier and location. It then sets net and gross totals depending on whether configured prices
 * include VAT. Each line is numbered from 1, and the line quantities are summed into a formatted
 * total quantity.
 */
using System.Linq;
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;

namespace Warehouse.OperationsMelleNor
{
	public class TransferOrderReceipt : Receipt
	{
		public override string Name
		{
			get { return Translator.GetString("Receipt for items TransferOrder"); }
		}

		public override string FormName
		{
			get { return "TransferOrderReceipt"; }
		}

		public override PriceType TotalsPriceType
		{
			get { return PriceType.PriceOut; }
		}

		public TransferOrderReceipt()
		{
			ReceiptSubTitle = Translator.GetString("for Transfer Order");
		}

		public TransferOrderReceipt(TransferOrder transferOrder)
			: this()
		{
			ReceiptDate = BusinessDomain.GetFormattedDate(transferOrder.Date);
			ReceiptNumber = transferOrder.FormattedOperationNumber;
			Note = transferOrder.Note;

			FillRecipient(transferOrder.PartnerId);
			FillSupplier();
			Location = transferOrder.Location;

			Vat = transferOrder.VAT;
			// For example, with VAT included, an order total of 50 and VAT of 10 give Total 40 and
			// TotalPlusVat 50.
			if (BusinessDomain.AppConfiguration.VATIncluded)
			{
				Total = transferOrder.Total - Vat;
				TotalPlusVat = transferOrder.Total;
			}
			else
			{
				Total = transferOrder.Total;
				TotalPlusVat = transferOrder.TotalPlusVAT;
			}

			//getting detailed quantity count
			var i = 1;
			foreach (TransferOrderDetail detail in transferOrder.Details)
			{
				// Lines are numbered in detail order, and true is passed as the third argument.
				ReceiptDetails.Add(new ReceiptDetail(i++, detail, true));
			}

			var details = transferOrder.Details;
			TotalQuantity = Quantity.ToString(details.Sum(DetailQuantity));
		}

		/// <summary>
		/// Used as the Sum selector, so an order with no lines gives a total quantity of zero.
		/// </summary>
		public static double DetailQuantity(TransferOrderDetail detail)
		{
			return detail.Quantity;
		}
	}
}
