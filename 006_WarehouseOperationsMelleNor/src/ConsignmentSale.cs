/*
 * Consignment sale operation that loads itself by id, or as the pending operation for a partner
 * and location, with details loaded and the dirty flag cleared. It registers its id loader in the
 * shared Operation handlers table and converts itself into a plain Sale that keeps only lines with
 * a nonzero quantity.
 */
using System;
using ValtaTro.Addins;
using Warehouse.Business;
using Warehouse.Business.Operations;
using Warehouse.Data;

namespace Warehouse.OperationsMelleNor;

public sealed class ConsignmentSale : Sale<ConsignmentSaleDetail>, IAdditionalOperation
{
	public OperationType Type => OperationType.ConsignmentSale;

	public ConsignmentSale()
	{
		base.OperationType = OperationType.ConsignmentSale;
	}

	/// <summary>
	/// Runs once before the type is first used, so the handler table can resolve consignment sale
	/// ids through GetById.
	/// </summary>
	static ConsignmentSale()
	{
		Operation.getByIdHandlers.Add(OperationType.ConsignmentSale, GetById);
	}

	public static ConsignmentSale GetById(long saleId)
	{
		ConsignmentSale consignmentSale = BusinessDomain.DataAccessProvider.GetOperationWithPartnerById<ConsignmentSale>(OperationType.ConsignmentSale, saleId);
		// Null when no stored operation matches; details are loaded only on a hit, and IsDirty is
		// reset so that loading does not count as an edit.
		if (consignmentSale == null)
		{
			return null;
		}
		consignmentSale.LoadDetails();
		consignmentSale.IsDirty = false;
		return consignmentSale;
	}

	public static ConsignmentSale GetPending(long partnerId, long locationId)
	{
		ConsignmentSale consignmentSale = BusinessDomain.DataAccessProvider.GetPendingOperationWithPartner<ConsignmentSale>(OperationType.ConsignmentSale, partnerId, locationId);
		if (consignmentSale == null)
		{
			return null;
		}
		consignmentSale.LoadDetails();
		consignmentSale.IsDirty = false;
		return consignmentSale;
	}

	public override Sale GetSale()
	{
		Sale sale = Clone<Sale, SaleDetail>();
		// Walks backwards so RemoveAt never shifts rows still to visit; for example, quantities
		// [2, 0, 5] leave two lines, each with Sign set to 0.
		for (int index = sale.Details.Count - 1; index >= 0; index--)
		{
			if (Data.Number.IsZero(sale.Details[index].Quantity))
			{
				sale.Details.RemoveAt(index);
			}
			else
			{
				sale.Details[index].Sign = 0;
			}
		}
		return sale;
	}

	public Operation GetByOperationId(long operationId)
	{
		return GetById(operationId);
	}

	public Operation GetPendingOperation(long partnerId, long locationId)
	{
		return GetPending(partnerId, locationId);
	}

	public override void AppendDetail(OperationDetail detail, bool fullCopy)
	{
		details.Add(new ConsignmentSaleDetail(detail, fullCopy));
	}
}
