/*
 * Transfer order line priced by purchase price. It uses saved lots and gets the same starting sign
 * and lot id as trade document lines.
 */
using Warehouse.Business;
using Warehouse.Business.Operations;

namespace Warehouse.OperationsMelleNor
{
	public class TransferOrderDetail : PriceInOperationDetail
	{
		#region Properties (1)

		public override bool UsesSavedLots
		{
			get { return true; }
		}

		#endregion


		#region Constructor

		public TransferOrderDetail()
		{
			sign = 0;
			lotId = BusinessDomain.AppConfiguration.ItemsManagementUseLots ? -1 : 1;
		}

		#endregion

		public override bool GetUsePriceIn()
		{
			// An explicitly set usePriceIn wins. When it is unset, the purchase price is used
			// unless the logged user has purchase prices hidden.
			return usePriceIn != null ? usePriceIn.GetValueOrDefault() : !BusinessDomain.LoggedUser.HideItemsPurchasePrice;
		}
	}
}
