/*
 * Base line for trade documents priced by selling price. It always reports saved lots, starts with
 * sign 0, and sets the lot id to -1 when lot management is on and to 1 otherwise. Percent and
 * value discounts go straight to the base discount calculations.
 */
using Warehouse.Business;
using Warehouse.Business.Operations;
using Warehouse.Data.Model;

namespace Warehouse.OperationsMelleNor
{
	public abstract class TradeDocumentDetail : PriceOutOperationDetail
	{
		#region Properties (1)

		public override bool UsesSavedLots
		{
			get { return true; }
		}

		#endregion

		#region Constructor(1)

		protected TradeDocumentDetail()
		{
			sign = 0;
			lotId = BusinessDomain.AppConfiguration.ItemsManagementUseLots ? -1 : 1;
		}

		#endregion

		#region Methods (3)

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
			// Reapplies the current discount percent so that the discounted price follows the new
			// original price.
			DiscountEvaluate(discount);
		}

		#endregion


	}
}
