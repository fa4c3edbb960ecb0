/*
 * Proforma invoice line that keeps the shared trade document line behaviour unchanged.
 */
namespace Warehouse.OperationsMelleNor
{
	public class ProformaInvoiceDetail : TradeDocumentDetail
	{
		#region Constructor

		public ProformaInvoiceDetail()
		{
		}

		#endregion
	}
}
