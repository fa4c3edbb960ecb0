/*
 * Shared base for credit and debit note lines: zero sign, starting lot id from lot configuration,
 * and discounts recomputed by the base calculators.
 */
using Warehouse.Business;
using Warehouse.Business.Operations;

namespace Warehouse.OperationsMelleNor;

public abstract class NoteDetail : PriceOutOperationDetail
{
	public override bool UsesSavedLots => true;

	protected NoteDetail()
	{
		sign = 0;
		lotId = ((!BusinessDomain.AppConfiguration.ItemsManagementUseLots) ? 1 : (-1));
	}

	public override void DiscountEvaluate(double discountPercent)
	{
		CalculateDiscount(discountPercent);
	}

	public override void DiscountValueEvaluate(double value)
	{
		CalculateValueDiscount(value);
	}

	public override void OriginalPriceOutEvaluate(double value)
	{
		OriginalPriceOut = value;
		// Reapplying the stored discount percent keeps the discounted price in step with the new
		// original price.
		DiscountEvaluate(discount);
	}
}
