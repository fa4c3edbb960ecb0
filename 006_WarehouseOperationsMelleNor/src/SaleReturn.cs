/*
 * Defines the sale-return operation and its detail rows, and saves a return together with its
 * payments inside one database transaction. The static constructor registers GetById in the shared
 * getByIdHandlers table, so base-class lookups by OperationType.SaleReturn reach this class.
 * GetById and GetPending load the header, then its details, and clear the dirty flag. Commit
 * builds due and paid payments, gives returns in the New, Closed or Pending state a fresh id
 * stamped onto every payment, and writes through the data provider extender. It then commits the
 * payments, and unsaved qualifying paid payments become expense cash book entries, converted by
 * exchange rate when the location's currency is not the default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;
using Warehouse.Data;
using Warehouse.Data.Model;

namespace Warehouse.OperationsMelleNor
{
	[Obfuscation(Exclude = false, Feature = "-rename")]
	[ValtaTro.Addins.Extension("/Warehouse/Business/Operations")]
	public class SaleReturn : Operation<SaleReturnDetail>, IAdditionalOperation
	{
		/// <summary>
		/// Static filter for UpdateCashBook, set to IsCashPaymentUnsaved on first use and shared by
		/// every instance.
		/// </summary>
		protected static Func<Payment, bool> PaymentDelegate;

		static SaleReturn() {
			getByIdHandlers.Add(OperationType.SaleReturn, GetById);
		}
		public OperationType Type {
			get { return OperationType; }
		}

		public SaleReturn() {
			operationType = OperationType.SaleReturn;
		}

		#region interface IAdditionalOperation
		public Operation GetByOperationId(Int64 operationId) {
			return GetById(operationId);
		}

		public Operation GetPendingOperation(Int64 pId, Int64 lId) {
			return GetPending(pId, lId);
		}
		#endregion
		
		/// <summary>
		/// Payments are created before the transactional overload runs because that overload stamps
		/// the new operation id onto them.
		/// </summary>
		public override void Commit()
		{
			Payment[] duePayments, paidPayments;
			base.CreatePayments(out duePayments, out paidPayments);
			Commit(duePayments, paidPayments);
		}

		protected void Commit(Payment[] duePayments, Payment[] paidPayments)
		{
			bool isSaved = true;
			DbTransaction tr = new DbTransaction(BusinessDomain.DataAccessProvider);
			try {
				// The snapshot is taken before the id and payments are changed, so it holds their
				// prior state.
				tr.SnapshotObject(this);
				// New, Closed and Pending are treated as not yet stored: they get a fresh id and
				// isSaved becomes false. Any other state keeps its id and is handled as an edit of
				// a stored return.
				switch(State) {
					case OperationState.New:
					case OperationState.Closed:
					case OperationState.Pending:
						id = CreateNewId();
						foreach(Payment payment in duePayments) {
							// Each payment is snapshotted before its OperationId is overwritten.
							tr.SnapshotObject(payment);
							payment.OperationId = id;
						}
						foreach(Payment payment in paidPayments) {
							tr.SnapshotObject(payment);
							payment.OperationId = id;
						}
						isSaved = false;
						break;
				}
			
				ConfigurationNeo.DataProviderExtender.AddUpdateSaleReturn(this, Details.ToArray(), BusinessDomain.AppConfiguration.AllowNegativeAvailability, DataField.ID_Item);

				// Runs after the write so later item reads do not use values cached before it.
				InvalidateItemsCache();
				
				CommitPayments(duePayments, paidPayments, isSaved, true);

				// Only edits of an already stored return prune empty detail rows.
				if (isSaved)
					RemoveAllEmptyDetails();
				
				// Reached only when no earlier step threw; on an exception the finally block
				// disposes the transaction without completing it.
				tr.Complete();
			}
			finally {
				tr.Dispose();
			}
		}

		public override void CommitPayments()
		{
			CommitPayments(false);
		}

		protected override void UpdateCashBook(IEnumerable<Payment> paidPayments)
		{
			if (PaymentDelegate == null)
				PaymentDelegate = IsCashPaymentUnsaved;
			// With the profile flag off, a cash payment with Id -5 becomes an entry, a card
			// payment with Id -5 does not, and a payment with Id 3 never does.
			CashBookEntry[] cashBookEntries = paidPayments.Where(PaymentDelegate).Select(CashBookEntry).ToArray();
			base.UpdateCashBook(cashBookEntries, null);
		}
		protected override string LogVoidOperation()
		{
			return Translator.GetString("Void return No.{0} from {1}");
		}
		protected override string LogEditOperation()
		{
			return Translator.GetString("Edit return No.{0} from {1}");
		}

		public static LazyListModel<SaleReturn> GetAll()
		{
			return GetAll(new DataQuery());
		}

		public static LazyListModel<SaleReturn> GetAll(DataQuery dataQuery)
		{
			AddPartnerLocationFilters(ref dataQuery, true, true);
			return ConfigurationNeo.DataProviderExtender.GetAllSaleReturns<SaleReturn>(dataQuery);
		}

		public static SaleReturn GetById(Int64 saleReturnId)
		{
			SaleReturn operation = BusinessDomain.DataAccessProvider.GetOperationWithPartnerById<SaleReturn>(OperationType.SaleReturn, saleReturnId);
			if (operation != null) {
				operation.LoadDetails();
				// Clearing IsDirty marks the freshly loaded state as unchanged; null is returned
				// as is when nothing is found.
				operation.IsDirty = false;
			}
			return operation;
		}

		public static SaleReturn GetPending(Int64 partnerId, Int64 locationId)
		{
			SaleReturn operation = BusinessDomain.DataAccessProvider.GetPendingOperation<SaleReturn>(OperationType.SaleReturn, partnerId, locationId);
			if (operation != null) {
				operation.LoadDetails();
				operation.IsDirty = false;
			}
			return operation;
		}

		public override void LoadDetails()
		{
			LoadDetails(false);
		}
		
		/// <summary>
		/// A negative Id marks a payment not yet saved; it qualifies when the profile sends every
		/// payment type to the cash book or the payment's base type is cash.
		/// </summary>
		public static Boolean IsCashPaymentUnsaved(Payment paidPayment)
		{
			return paidPayment.Id < 0 &&
				((ShiftSettingsGlobalDB.CurrentProfile().EnablePaymentTypeToCashbook) ||
				 (paidPayment.Type.BaseType == BasePaymentType.Cash));
		}

		/// <summary>
		/// Builds an expense entry; the turnover type comes from the profile's ReturnCBType when it
		/// is positive, otherwise Remittance.
		/// </summary>
		protected CashBookEntry CashBookEntry(Payment payment)
		{
			CashBookEntry entry = new CashBookEntry {
				Date = payment.Date,
				TimeStamp = payment.TimeStamp,
				Amount = payment.Quantity,
				UserId = payment.UserId,
				PartnerId = payment.PartnerId,
				PaymentDirection = TurnoverDirection.Expense,
				TurnoverType =
					ShiftSettingsGlobalDB.CurrentProfile().ReturnCBType > 0 ? (TurnoverType)ShiftSettingsGlobalDB.CurrentProfile().ReturnCBType :
					TurnoverType.Remittance, 
				DescriptionTemplate = Translator.GetString("Return No. {0}, {1}")
			};
			// The payment's own cash book location wins when positive; otherwise the profile picks
			// one from payment type and location.
			entry.LocationId = (payment.CashBookLocationId > 0) ? 
				payment.CashBookLocationId : 
				ShiftSettingsGlobalDB.CurrentProfile().CashbookRegisterFor(payment.TypeId, payment.LocationId);
			Warehouse.Business.Entities.Location location = Warehouse.Business.Entities.Location.Cache.GetById(locationId);
			// For a location in a non-default currency the rate is recorded and the amount divided
			// by it, e.g. Quantity 100 at rate 4 gives Amount 25.
			if (location.CurrencyId != Currency.Default.Id) {
				Double rate = Currency.Cache.GetById(location.CurrencyId).ExchangeRate;
				entry.CurrencyRate = rate;
				entry.Amount = payment.Quantity / rate;
			}
			return entry;
		}
	}
	
	public class SaleReturnDetail : PriceOutOperationDetail
	{
		public SaleReturnDetail()
		{
			sign = 1;
			// Lot id is -1 when lot management is on, 1 otherwise.
			lotId = BusinessDomain.AppConfiguration.ItemsManagementUseLots ? -1 : 1;
		}

		public override void DiscountEvaluate(double discountPercent)
		{
			CalculateDiscount(discountPercent);
		}

		public override void DiscountValueEvaluate(double value)
		{
			CalculateValueDiscount(value);
		}

		/// <summary>
		/// After storing the new original price, the current discount percentage is applied again
		/// so the discounted price follows the new base.
		/// </summary>
		public override void OriginalPriceOutEvaluate(double value)
		{
			OriginalPriceOut = value;
			DiscountEvaluate(discount);
		}

		public override Boolean UsesSavedLots
		{
			get { return true; }
		}
	}
}
