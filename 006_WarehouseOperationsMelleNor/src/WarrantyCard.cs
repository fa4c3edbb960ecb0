/*
 * Defines the warranty card operation, which is registered at the add-in path on the class and
 * whose detail rows are WarrantyCardDetail. Commit assigns a fresh id to New, Existing and Pending
 * cards, evaluates lots, and saves the header and details through the data provider extender. For
 * any other state it deletes a zero-total card or logs an edit, then removes empty detail rows.
 * GetById and GetPending load details and then clear IsDirty, and the IAdditionalOperation members
 * forward to them.
 */
using System;
using System.Linq;
using ValtaTro.Addins;
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;
using Warehouse.Data;
using Warehouse.Data.Model;

namespace Warehouse.OperationsMelleNor
{
	using System.Reflection;


	[Extension("/Warehouse/Business/Operations")]
	[Obfuscation(Exclude = false, Feature = "-rename")]
	public class WarrantyCard : Operation<WarrantyCardDetail>,
		IAdditionalOperation
	{
		#region Constructor (1)

		public WarrantyCard()
		{
			// Type returns this value.
			operationType = OperationType.WarrantyCard;
		}


		#endregion


		#region IAdditionalOperation Members

		public OperationType Type
		{
			get { return OperationType; }
		}

		public Operation GetByOperationId(long operationId)
		{
			return GetById(operationId);
		}

		public Operation GetPendingOperation(long pId, long lId)
		{
			return GetPending(pId, lId);
		}

		#endregion


		#region Methods

		public override void Commit()
		{
			// True only when State is none of New, Existing or Pending, and it gates the void or
			// edit logging and the empty-row cleanup.
			bool nonew = true;
			using (var dbt = new DbTransaction(BusinessDomain.DataAccessProvider))
			{
				dbt.SnapshotObject(this, false);
				switch (State)
				{
					case OperationState.New:
					case OperationState.Existing:
					case OperationState.Pending:
						id = CreateNewId();
						nonew = false;
						break;
				}
				LotsEvaluate(Details);
				ConfigurationNeo.DataProviderExtender.AddUpdateWarrantyCard(
					this,
					details.ToArray(),
					BusinessDomain.AppConfiguration.AllowNegativeAvailability,
					DataField.Dbid);

				// A zero total on a card saved again deletes its id and logs it as voided, and a
				// nonzero total is logged as an edit.
				if (nonew && Number.IsZero(Total))
				{
					BusinessDomain.DataAccessProvider.DeleteOperationId(OperationType.WarrantyCard, id);
					ApplicationLogEntry.AddNew(
						string.Format(
							Translator.GetString("Void warranty card No.{0} from {1}"),
							GetFormattedOperationNumber(id),
							BusinessDomain.GetFormattedDate(date)));
				}
				else if (nonew)
				{
					ApplicationLogEntry.AddNew(
						string.Format(
							Translator.GetString("Edit warranty card No.{0} from {1}"),
							GetFormattedOperationNumber(id),
							BusinessDomain.GetFormattedDate(date)));
				}

				if (nonew)
				{
					RemoveAllEmptyDetails();
				}

				// Completing last means an exception in any earlier step leaves the transaction
				// uncompleted when it is disposed.
				dbt.Complete();
			}
		}

		public static LazyListModel<WarrantyCard> GetAll(DataQuery dataQuery)
		{
			AddPartnerLocationFilters(ref dataQuery, false, true);
			return ConfigurationNeo.DataProviderExtender.GetAllWarrantyCards<WarrantyCard>(dataQuery);
		}

		public static WarrantyCard GetById(long documentId)
		{
			WarrantyCard warrantyCard =
				BusinessDomain.DataAccessProvider.GetOperationWithPartnerById<WarrantyCard>(
					OperationType.WarrantyCard, documentId);

			if (warrantyCard == null)
			{
				return null;
			}
			warrantyCard.LoadDetails();
			// Cleared after LoadDetails so the card returned to the caller starts out unmodified.
			warrantyCard.IsDirty = false;

			return warrantyCard;
		}

		public static WarrantyCard GetPending(long pId, long lId)
		{
			WarrantyCard warrantyCard = BusinessDomain.DataAccessProvider.GetPendingOperation<WarrantyCard>
				(OperationType.WarrantyCard, pId, lId);

			if (warrantyCard == null)
			{
				return null;
			}
			warrantyCard.LoadDetails();
			warrantyCard.IsDirty = false;

			return warrantyCard;
		}

		public override void LoadDetails()
		{
			// Always passes false, whatever the logged user's purchase-price setting.
			LoadDetails(false);
		}

		#endregion 
	}
}
