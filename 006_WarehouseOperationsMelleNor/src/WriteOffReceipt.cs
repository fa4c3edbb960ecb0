/*
 * Builds a printable stock receipt from a write-off. It copies the date, number, note, recipient,
 * supplier and location. Net and gross totals are set depending on whether configured prices
 * include VAT. Each line is numbered from 1, and the summed line quantities become a formatted
 * total.
 */
using System.Linq;
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;

namespace Warehouse.OperationsMelleNor
{
	public class WriteOffReceipt : Receipt
	{
		#region Properties (3)

		public override string Name
		{
			get { return Translator.GetString("Stock Receipt for items Write-Off"); }
		}

		public override string FormName
		{
			get { return "WriteOffReceipt"; }
		}

		public override PriceType TotalsPriceType
		{
			get { return PriceType.PriceOut; }
		}

		#endregion

		#region Constructors

		public WriteOffReceipt()
		{
			ReceiptSubTitle = Translator.GetString("for items Write-Off");
		}

		#endregion

		#region Constructor (1)

		public WriteOffReceipt(WriteOff writeOff) : this()
		{
			ReceiptDate = BusinessDomain.GetFormattedDate(writeOff.Date);
			ReceiptNumber = writeOff.FormattedOperationNumber;
			Note = writeOff.Note;

			FillRecipient(writeOff.PartnerId);
			FillSupplier();
			Location = writeOff.Location;

			Vat = writeOff.VAT;
			// For example, with VAT included, a write-off total of 240 and VAT of 40 give Total
			// 200 and TotalPlusVat 240. Otherwise the write-off's totals are copied as is.
			if (BusinessDomain.AppConfiguration.VATIncluded)
			{
				Total = writeOff.Total - Vat;
				TotalPlusVat = writeOff.Total;
			}
			else
			{
				Total = writeOff.Total;
				TotalPlusVat = writeOff.TotalPlusVAT;
			}

			//getting detailed quantity count
			var i = 1;
			foreach (WriteOffDetail detail in writeOff.Details)
			{
				// The third argument is true, as in the transfer order receipt.
				ReceiptDetails.Add(new ReceiptDetail(i++, detail, true));
			}

			var details = writeOff.Details;
			TotalQuantity = Quantity.ToString(details.Sum(DetailQuantity));
		}


		#endregion

		#region Externally Available Methods (1)

		/// <summary>
		/// Sum selector for the total quantity, which is zero for a write-off without lines.
		/// </summary>
		public static double DetailQuantity(WriteOffDetail detail)
		{
			return detail.Quantity;
		}


		#endregion
	}
}
