/*
 * Sale line for consigned goods with zero sign and a fixed lot id that ignores saved lots; a zero
 * quantity still counts as valid.
 */
using Warehouse.Business.Operations;

namespace Warehouse.OperationsMelleNor;

public sealed class ConsignmentSaleDetail : SaleDetail, IConsignable
{
	public double RemainingConsignedQuantity { get; set; }

	public ConsignmentSaleDetail()
	{
		sign = 0;
		lotId = 1L;
	}

	public ConsignmentSaleDetail(OperationDetail detail, bool fullCopy)
		: this()
	{
		this.Populate(detail, fullCopy);
	}

	protected override bool ValidateQuantityValue()
	{
		return quantity >= 0.0;
	}

	public override bool UsesSavedLots => false;
}
