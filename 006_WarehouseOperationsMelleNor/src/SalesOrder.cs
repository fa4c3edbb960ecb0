/*
 * Defines the sales-order operation, its detail rows and a printable receipt built from an order.
 * Like other operations, the static constructor registers GetById so lookups by
 * OperationType.SalesOrder reach this class, and the loaders fill details and clear the dirty
 * flag. Commit works in one transaction with no payments: unsaved states get a new id, lots are
 * evaluated on the details, and the extender writes the order. Edited orders are then either
 * voided when their total is zero or logged as edits, and lose their empty details.
 * SalesOrderReceipt copies an order's date, number, parties, totals, numbered rows and summed
 * quantity into a receipt.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using ValtaTro.Addins;
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;
using Warehouse.Data;
using Warehouse.Data.Model;

namespace Warehouse.OperationsMelleNor
{
	[Obfuscation(Exclude = false, Feature = "-rename")]
	[Extension("/Warehouse/Business/Operations")]
	public class SalesOrder : Operation<SalesOrderDetail>, IAdditionalOperation
	{
		static SalesOrder() {
			getByIdHandlers.Add(OperationType.SalesOrder, GetById);
		}

		public override PriceType TotalsPriceType
		{
			get
			{
				// Users allowed to see purchase prices get totals at Avg price; the others get
				// Cost.
				return !BusinessDomain.LoggedUser.HideItemsPurchasePrice ? PriceType.Avg : PriceType.Cost;
			}
		}

		public OperationType Type
		{
			get { return OperationType; }
		}

		public SalesOrder() {
			operationType = OperationType.SalesOrder;
		}

		#region interface IAdditionalOperation
		public Operation GetByOperationId(Int64 operationId) {
			return GetById(operationId);
		}

		public Operation GetPendingOperation(long pId, long lId) {
			return GetPending(pId, lId);
		}
		#endregion

		public override void Commit()
		{
			bool isSaved = true;
			// The using block disposes the transaction; if an exception escapes before Complete,
			// it is disposed uncompleted.
			using (var tr = new DbTransaction(BusinessDomain.DataAccessProvider)) {
				tr.SnapshotObject(this);
				// New, Closed and Pending orders get a fresh id and count as unsaved; any other
				// state is an edit of a stored order.
				switch (State) {
					case OperationState.New:
					case OperationState.Closed:
					case OperationState.Pending:
						id = CreateNewId();
						isSaved = false;
						break;
				}
				
				// Lots are evaluated on the details before they are handed to the extender.
				LotsEvaluate(Details);
				ConfigurationNeo.DataProviderExtender.AddUpdateSalesOrder(this, Details.ToArray());
				
				if (isSaved) {
					// An edited order whose total is zero is voided: its operation id is deleted
					// and a void entry logged; a nonzero total logs an edit instead. New orders
					// log nothing here.
					if (Number.IsZero(Total)) {
						BusinessDomain.DataAccessProvider.DeleteOperationId(OperationType.SalesOrder, id);
						ApplicationLogEntry.AddNew(String.Format(Translator.GetString("Void SalesOrder No.{0} from {1}"), GetFormattedOperationNumber(id), BusinessDomain.GetFormattedDate(Date)));
					} else
						ApplicationLogEntry.AddNew(String.Format(Translator.GetString("Edit SalesOrder No.{0} from {1}"), GetFormattedOperationNumber(id), BusinessDomain.GetFormattedDate(Date)));
				}

				// Only edited orders prune empty detail rows.
				if (isSaved)
					RemoveAllEmptyDetails();
				
				tr.Complete();
			}
		}

		public static LazyListModel<SalesOrder> GetAll(DataQuery dataQuery) {
			AddPartnerLocationFilters(ref dataQuery, false, true);
			return ConfigurationNeo.DataProviderExtender.GetAllSalesOrders<SalesOrder>(dataQuery);
		}

		public static SalesOrder GetById(Int64 SaleOrderId)
		{
			SalesOrder operation = BusinessDomain.DataAccessProvider.GetOperationWithPartnerById<SalesOrder>(OperationType.SalesOrder, SaleOrderId);
			// Returns null when no order matches; details are loaded only for a found order.
			if (operation == null)
				return null;

			operation.LoadDetails();
			operation.IsDirty = false;
			return operation;
		}
		public static SalesOrder GetPending(Int64 pId, Int64 lId) {
			SalesOrder operation = BusinessDomain.DataAccessProvider.GetPendingOperation<SalesOrder>(OperationType.SalesOrder, pId, lId);
			if (operation == null)
				return null;

			operation.LoadDetails();
			operation.IsDirty = false;
			return operation;
		}

		public override void LoadDetails()
		{
			LoadDetails(false);
		}
	}

	public class SalesOrderDetail : PriceOutOperationDetail
	{
		public SalesOrderDetail()
		{
			// Sign is 0 here, against 1 in SaleReturnDetail.
			sign = 0;
			lotId = BusinessDomain.AppConfiguration.ItemsManagementUseLots ? -1 : 1;
		}

		public override bool GetUsePriceIn()
		{
			// An explicitly set usePriceIn wins; when it is null, the answer follows whether the
			// logged user may see purchase prices.
			bool? value = usePriceIn;
			return value != null ? (bool)value : !BusinessDomain.LoggedUser.HideItemsPurchasePrice;
		}

		public override Boolean UsesSavedLots
		{
			get { return true; }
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
			// Reapplies the current discount percentage to the new original price.
			DiscountEvaluate(discount);
		}
	}

	public class SalesOrderReceipt : Receipt
	{
		public override string Name
		{
			get { return Translator.GetString("Receipt for items Sales Order"); }
		}

		public override string FormName
		{
			get { return "SalesOrderReceipt"; }
		}

		public override PriceType TotalsPriceType
		{
			// Receipts always total at Cost, whatever the user's price visibility.
			get{ return PriceType.Cost;}
		}
		public SalesOrderReceipt() {
			ReceiptSubTitle = Translator.GetString("for items Sales Order");
		}
		public SalesOrderReceipt(SalesOrder salesOrder) : this() {
			ReceiptDate = BusinessDomain.GetFormattedDate(salesOrder.Date);
			ReceiptNumber = salesOrder.FormattedOperationNumber;
			Note = salesOrder.Note;
			FillRecipient(salesOrder.PartnerId);
			FillSupplier();
			Location = salesOrder.Location;
			
			Vat = salesOrder.VAT;
			// With VAT included the order Total already contains VAT, so Total 120 and VAT 20 give
			// a receipt Total of 100 and TotalPlusVat of 120; otherwise the order's Total and
			// TotalPlusVAT are copied.
			if (BusinessDomain.AppConfiguration.VATIncluded)
			{
				Total = salesOrder.Total - Vat;
				TotalPlusVat = salesOrder.Total;
			}
			else
			{
				Total = salesOrder.Total;
				TotalPlusVat = salesOrder.TotalPlusVAT;
			}
			
			// Receipt rows are numbered from 1 in detail order.
			int index = 1;
			foreach (SalesOrderDetail detail in salesOrder.Details)
			  ReceiptDetails.Add(new ReceiptDetail(index++, detail, false));
			
			// The delegate is cached on first use; detail quantities 2 and 3.5 sum to 5.5 before
			// formatting by Quantity.ToString.
			if (funcTotalQuantity == null)
				funcTotalQuantity = DetailQuantity;
			TotalQuantity = Quantity.ToString(salesOrder.Details.Sum(funcTotalQuantity));
		}
		
		static Func<SalesOrderDetail, Double> funcTotalQuantity;
		public static Double DetailQuantity(SalesOrderDetail detail)
		{
			return detail.Quantity;
		}
	}
}
