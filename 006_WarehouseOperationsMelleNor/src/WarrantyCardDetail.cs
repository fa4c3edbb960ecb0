/*
 * Warranty card line that keeps the shared trade document line behaviour unchanged.
 */
namespace Warehouse.OperationsMelleNor
{
	public class WarrantyCardDetail : TradeDocumentDetail
	{
		#region Constructor (1)

		public WarrantyCardDetail()
		{
		}

		#endregion
	}
}
