/*
 * Defines the transfer order operation, whose target location travels inside the note as an
 * "id:name | " prefix. Commit rewrites that prefix from TargetLocationId and TargetLocation. It
 * then gives New, Existing and Pending orders a fresh id, evaluates lots and saves the header and
 * details. For other states it deletes a zero-total order or logs an edit. GetById and GetPending
 * load details and then parse the prefix back into the target fields before clearing IsDirty.
 * Totals and detail loading follow whether the logged user may see purchase prices.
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
	public class TransferOrder : Operation<TransferOrderDetail>,
		IAdditionalOperation
	{
		#region Constructor (1)

		public TransferOrder()
		{
			operationType = OperationType.TransferOrder;
		}

		#endregion

		#region Properties

		/// <summary>
		/// -1 means no target, and ReadTargetLocationFromNote fills this only while it is zero or
		/// below.
		/// </summary>
		private long targetLocationId = -1;
		/// <summary>
		/// Gets / sets LocationId for this transfer Order.
		/// </summary>
		public long TargetLocationId
		{
			get { return targetLocationId; }
			set { targetLocationId = value; }
		}

		private string targetLocation = string.Empty;
		/// <summary>
		/// Gets / sets Name of Location for this transfer Order.
		/// </summary>
		public string TargetLocation
		{
			get { return targetLocation; }
			set { targetLocation = value; }
		}

		#endregion

		#region Overrides

		/// <summary>
		/// Gets used PriceType for Totals in Money.
		/// </summary>
		public override PriceType TotalsPriceType
		{
			get
			{
				// Users who may see purchase prices get totals in PriceIn, and when purchase
				// prices are hidden PriceOut is used instead.
				if (!BusinessDomain.LoggedUser.HideItemsPurchasePrice)
				{
					return PriceType.PriceIn;
				}
				else
				{
					return PriceType.PriceOut;
				}
			}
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

		//Static Constructor (1)

		static TransferOrder()
		{
			// Registers GetById under the TransferOrder operation type. As a static constructor it
			// runs once, on first use of the TransferOrder type, so the handler is not in the
			// table before then.
			getByIdHandlers.Add(OperationType.TransferOrder, GetById);
		}

		public override void Commit()
		{
			bool nonew = true;
			using (var dbt = new DbTransaction(BusinessDomain.DataAccessProvider))
			{
				//preserving presence of targetLocation name
				var separatorIndex = (string.IsNullOrEmpty(note) ? 0 : note.IndexOf(" | "));
				// Everything up to and including the first " | " is dropped so that repeated
				// commits don't stack prefixes. For example, note "5:Main | fragile" with target 7
				// "Depot" becomes "fragile" and then "7:Depot | fragile". An empty note, or one
				// starting with " | ", gives index 0, so nothing is stripped.
				if (separatorIndex > 0)
				{
					Note = Note.Substring(separatorIndex + 3);
				}
				Note = targetLocationId + ":" + TargetLocation + " | " + Note;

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
				ConfigurationNeo.DataProviderExtender.AddUpdateTransferOrder(
					this,
					details.ToArray(),
					BusinessDomain.AppConfiguration.AllowNegativeAvailability,
					DataField.Dbid);
				// Reached only for states other than New, Existing or Pending. A zero total
				// deletes the id and logs a void, and any other total logs an edit.
				if (nonew)
				{
					if (Number.IsZero(Total))
					{
						BusinessDomain.DataAccessProvider.DeleteOperationId(OperationType.TransferOrder, id);
						ApplicationLogEntry.AddNew(
							string.Format(
								Translator.GetString("Void Transfer Order No.{0} from {1}"),
								GetFormattedOperationNumber(id),
								BusinessDomain.GetFormattedDate(date)));
					}
					else
					{
						ApplicationLogEntry.AddNew(
							string.Format(
								Translator.GetString("Edit Transfer Order No.{0} from {1}"),
								GetFormattedOperationNumber(id),
								BusinessDomain.GetFormattedDate(date)));
					}
				}

				if (nonew)
				{
					RemoveAllEmptyDetails();
				}

				dbt.Complete();
			}
		}

		public static LazyListModel<TransferOrder> GetAll(DataQuery dataQuery)
		{
			AddPartnerLocationFilters(ref dataQuery, false, true);
			return ConfigurationNeo.DataProviderExtender.GetAllTransferOrders<TransferOrder>(dataQuery);
		}

		public static TransferOrder GetById(long requestId)
		{
			TransferOrder transferOrder =
				BusinessDomain.DataAccessProvider.GetOperationWithPartnerById<TransferOrder>(
					OperationType.TransferOrder, requestId);

			if (transferOrder != null)
			{
				transferOrder.LoadDetails();
				transferOrder.ReadTargetLocationFromNote(); // Must be called before resetting IsDirty
				transferOrder.IsDirty = false;
			}
			return transferOrder;
		}

		private void ReadTargetLocationFromNote()
		{
			string existingNote = Note;
			// Runs only when no target is set, so the note never overwrites a target already on
			// the object. It takes the text before the first "|", splits it at its first ":", and
			// accepts the id only if it parses as a positive long. For example, "7:Depot |
			// fragile" gives "7:Depot ", id 7 and name "Depot". A note with no ":" or with "0:x"
			// leaves both fields unchanged.
			if (targetLocationId <= 0 && !string.IsNullOrEmpty(existingNote))
			{
				string actualNote = existingNote.Split('|')[0];
				int delimiterIndex = actualNote.IndexOf(':');

				if (delimiterIndex < 0)
				{
					return;
				}

				long parsedId;
				bool parsed = long.TryParse(actualNote.Substring(0, delimiterIndex).Trim(), out parsedId);

				if (parsed && parsedId > 0)
				{
					targetLocationId = parsedId;
					targetLocation = actualNote.Substring(delimiterIndex + 1).Trim();
				}
			}
		}

		public static TransferOrder GetPending(long pId, long lId)
		{
			TransferOrder transferOrder = BusinessDomain.DataAccessProvider.GetPendingOperation<TransferOrder>
				(OperationType.TransferOrder, pId, lId);

			if (transferOrder != null)
			{
				transferOrder.LoadDetails();
				transferOrder.ReadTargetLocationFromNote();
				transferOrder.IsDirty = false;
			}
			return transferOrder;
		}

		public override void LoadDetails()
		{
			// Passes true only when the logged user may see purchase prices, the same test
			// TotalsPriceType uses.
			LoadDetails(!BusinessDomain.LoggedUser.HideItemsPurchasePrice);
		}

		#endregion
	}
}
