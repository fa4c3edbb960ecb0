/*
 * Abstract protocol receipt filled from an operation with detail type T. It copies the date,
 * number, note and location, fills the recipient from the partner and the supplier, splits the
 * totals according to the VAT-included setting, numbers the detail lines that have a quantity, and
 * sums all quantities. The static delegates are created once per T and shared by every receipt of
 * that type.
 */
using System;
using System.Linq;
using Warehouse.Business;
using Warehouse.Business.Documenting;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;
using Warehouse.Data;

namespace Warehouse.OperationsMelleNor;

public abstract class TConsignmentReceipt<T> : Receipt where T : OperationDetail
{
	private static Func<T, bool> FuncHasQuantity;

	private static Func<T, double> FuncTotalQuantity;

	[FormMemberMapping("receiptTitle", FormMemberType.Label)]
	public override string ReceiptTitle => Translator.GetString("PROTOCOL");

	protected TConsignmentReceipt()
	{
	}

	protected TConsignmentReceipt(Operation<T> operation)
		: this()
	{
		base.ReceiptDate = BusinessDomain.GetFormattedDate(operation.Date);
		base.ReceiptNumber = operation.FormattedOperationNumber;
		base.Note = operation.Note;
		FillRecipient(operation.PartnerId);
		FillSupplier();
		base.Location = operation.Location;
		base.Vat = operation.VAT;
		// With VAT included, the operation Total already contains VAT; for example, a Total of 120
		// with VAT 20 gives Total 100 and TotalPlusVat 120.
		if (BusinessDomain.AppConfiguration.VATIncluded)
		{
			base.Total = operation.Total - base.Vat;
			base.TotalPlusVat = operation.Total;
		}
		else
		{
			base.Total = operation.Total;
			base.TotalPlusVat = operation.TotalPlusVAT;
		}
		// Numbering starts at 1 and advances only for lines with a nonzero quantity, so printed
		// numbers have no gaps.
		int index = 1;
		System.Collections.Generic.IEnumerable<T> detailsSource = operation.Details;
		if (FuncHasQuantity == null)
		{
			FuncHasQuantity = HasQuantity;
		}
		foreach (T item in detailsSource.Where((T detail) => !Number.IsZero(detail.Quantity)))
		{
			base.ReceiptDetails.Add(new ReceiptDetail(index++, item, false));
		}
		if (FuncTotalQuantity == null)
		{
			FuncTotalQuantity = DetailQuantity;
		}
		// The sum covers every detail; zero-quantity lines add nothing, so it matches the printed
		// lines.
		base.TotalQuantity = Quantity.ToString(detailsSource.Sum(FuncTotalQuantity));
	}

	public static string MethodString1()
	{
		return "some string 1 ...";
	}

	public static string MethodString2()
	{
		return "some string 2 ...";
	}

	private static bool HasQuantity(T detail)
	{
		return !Number.IsZero(detail.Quantity);
	}

	private static double DetailQuantity(T detail)
	{
		return detail.Quantity;
	}
}
