/*
 * Write-off line priced by purchase price, with sign -1. Its lot id starts at -1 when lot
 * management is on and at 1 otherwise, and it always reports saved lots. Discounts go to the base
 * calculations.
 */
using Warehouse.Business;
using Warehouse.Business.Operations;
using Warehouse.Data.Model;

namespace Warehouse.OperationsMelleNor
{
	public class WriteOffDetail : PriceInOperationDetail
	{
		#region Constructors (1)

		public WriteOffDetail()
		{
			sign = -1;
			lotId = BusinessDomain.AppConfiguration.ItemsManagementUseLots ? -1 : 1;
		}

		#endregion

		#region Methods (3)

		public override void DiscountEvaluate(double discountPercent)
		{
			base.CalculateDiscount(discountPercent);
		}

		public override void DiscountValueEvaluate(double value)
		{
			base.CalculateValueDiscount(value);
		}

		public override void OriginalPriceInEvaluate(double value, Operation operation = null)
		{
			// The previous original price is kept so that OnAfterPriceInEvaluate gets it, together
			// with the operation, after PriceInEvaluate has recomputed the price.
			var oldValue = OriginalPriceIn;
			OriginalPriceIn = value;
			PriceInEvaluate();
			OnAfterPriceInEvaluate(operation, oldValue);
		}

		#endregion
		public override bool UsesSavedLots
		{
			get { return true; }
		}
	}
}
