/*
 * Write-off stock operation with WriteOffDetail lines. Loading goes through GetById or GetPending,
 * which load the details and clear the dirty flag. The static constructor registers GetById by
 * operation type, and the IAdditionalOperation members forward to the static loaders. Commit
 * writes the operation and its lines in one database transaction through the data provider
 * extender, with no payments.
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
	public class WriteOff : Operation<WriteOffDetail>,
		IAdditionalOperation
	{
		#region Constructors (2)

		public WriteOff()
		{
			operationType = OperationType.WriteOff;
		}

		#endregion

		#region Overrides

		/// <summary>
		/// NoPayments is a shared empty array, so the parameterless Commit passes empty payment
		/// lists and the payment loops do nothing.
		/// </summary>
		protected static Func<Payment, bool> PaymentDelegate;
		private static readonly Payment[] NoPayments = new Payment[0];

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

		static WriteOff()
		{
			// Registers the loader under the WriteOff type, so shared code can load write-offs by
			// id from the handler table.
			getByIdHandlers.Add(OperationType.WriteOff, GetById);
		}

		public override void Commit()
		{
			Commit(NoPayments, NoPayments);
		}

		protected void Commit(Payment[] duePayments, Payment[] paidPayments)
		{
			EnsureTimeStamp();
			// Stays true for any state other than New, Existing or Pending. In that case, the
			// operation keeps its id and empty details are removed after saving.
			bool nonew = true;
			using (var dbt = new DbTransaction(BusinessDomain.DataAccessProvider))
			{
				dbt.SnapshotObject(this, false);
				switch (State)
				{
					case OperationState.New:
					case OperationState.Existing:
					case OperationState.Pending:
						// In these states, a new id is created and stamped onto every due and paid
						// payment before anything is written.
						id = CreateNewId();

						foreach (Payment paymentDue in duePayments)
						{
							dbt.SnapshotObject(paymentDue, false);
							paymentDue.OperationId = id;
						}

						foreach (Payment paymentPaid in paidPayments)
						{
							dbt.SnapshotObject(paymentPaid, false);
							paymentPaid.OperationId = id;
						}
						nonew = false;
						break;
				}
				// Saves the header and a copy of the detail list, passing along whether negative
				// availability is allowed.
				ConfigurationNeo.DataProviderExtender.AddUpdateWriteOff(
					this,
					details.ToArray(),
					BusinessDomain.AppConfiguration.AllowNegativeAvailability,
					DataField.Dbid);
				InvalidateItemsCache();
				// Runs before RemoveAllEmptyDetails and before Complete, so all writes share the
				// transaction. An exception before Complete skips it.
				CommitPayments(duePayments, paidPayments, nonew, true);

				if (nonew)
				{
					RemoveAllEmptyDetails();
				}

				dbt.Complete();
			}
		}

		public override void CommitPayments()
		{ }

		public override bool UseChange
		{
			get
			{
				return false;
			}
		}


		/// <summary>
		/// Both log texts take two placeholders filled in by the caller.
		/// </summary>
		protected override String LogVoidOperation()
		{
			return Translator.GetString("Void WriteOff operation No.{0} from {1}");
		}

		protected override String LogEditOperation()
		{
			return Translator.GetString("Edit WriteOff operation No.{0} from {1}");
		}



		// Static Methods (4)

		public static LazyListModel<WriteOff> GetAll()
		{
			return GetAll(new DataQuery());
		}

		public static LazyListModel<WriteOff> GetAll(DataQuery dataQuery)
		{
			// The query is passed by reference, so the partner and location filters are added to
			// the caller's query object.
			AddPartnerLocationFilters(ref dataQuery, true, true);
			return ConfigurationNeo.DataProviderExtender.GetAllWriteOff<WriteOff>(dataQuery);
		}

		public static WriteOff GetById(
			Int64 writeOffId)
		{
			WriteOff writeOff = BusinessDomain.DataAccessProvider.GetOperationWithPartnerById<WriteOff>(
				OperationType.WriteOff,
				writeOffId);

			if (writeOff != null)
			{
				writeOff.LoadDetails();
				// Freshly loaded data is marked clean. A null result means no write-off has that
				// id, and null is returned as is.
				writeOff.IsDirty = false;
			}

			return writeOff;
		}

		public static WriteOff GetPending(
			Int64 partnerId,
			Int64 locationId)
		{
			WriteOff writeOff = BusinessDomain.DataAccessProvider.GetPendingOperation<WriteOff>(
				OperationType.WriteOff, partnerId, locationId);

			// Same loading rule as GetById for the pending write-off of the given partner and
			// location.
			if (writeOff != null)
			{
				writeOff.LoadDetails();
				writeOff.IsDirty = false;
			}
			return writeOff;
		}

		public override void LoadDetails()
		{
			// Loads details using the false option.
			LoadDetails(false);
		}

		#endregion
	}
}
