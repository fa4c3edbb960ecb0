/*
 * Defines the proforma invoice operation, which is registered at the add-in path on the class and
 * whose detail rows are ProformaInvoiceDetail. Commit gives New, Existing and Pending documents a
 * fresh id. It then evaluates lots and writes the header and detail rows through the data provider
 * extender. For any other state it deletes a zero-total document or logs an edit. GetById and
 * GetPending load the header, then its details, then clear IsDirty, and the IAdditionalOperation
 * members forward to them.
 */
using System;
using System.Linq;
using Warehouse.Business;
using Warehouse.Business.Operations;
using Warehouse.Data;
using Warehouse.Data.Model;
using Warehouse.Business.Entities;
using ValtaTro.Addins;

namespace Warehouse.OperationsMelleNor
{
	using System.Reflection;


	[Extension("/Warehouse/Business/Operations")]
	[Obfuscation(Exclude = false, Feature = "-rename")]
	public class ProformaInvoice : Operation<ProformaInvoiceDetail>,
		IAdditionalOperation
	{
		#region Constructor (1)

		public ProformaInvoice()
		{
			operationType = OperationType.ProformaInvoice;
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
			// Stays true only when State is none of New, Existing or Pending, and then switches on
			// the void or edit logging and the empty-detail cleanup below.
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
				ConfigurationNeo.DataProviderExtender.AddUpdateProformaInvoice(
					this,
					details.ToArray(),
					BusinessDomain.AppConfiguration.AllowNegativeAvailability,
					DataField.Dbid);

				// A document saved again with a zero total, for example after every quantity was
				// cleared, has its id deleted and is logged as voided rather than edited.
				if (nonew && Number.IsZero(Total))
				{
					BusinessDomain.DataAccessProvider.DeleteOperationId(OperationType.ProformaInvoice, id);
					ApplicationLogEntry.AddNew(
						string.Format(
							Translator.GetString("Void proforma invoice No.{0} from {1}"),
							GetFormattedOperationNumber(id),
							BusinessDomain.GetFormattedDate(date)));
				}
				else if (nonew)
				{
					ApplicationLogEntry.AddNew(
						string.Format(
							Translator.GetString("Edit proforma invoice No.{0} from {1}"),
							GetFormattedOperationNumber(id),
							BusinessDomain.GetFormattedDate(date)));
				}

				if (nonew)
				{
					RemoveAllEmptyDetails();
				}

				// Complete is the last step, so an exception from any earlier call leaves the
				// transaction uncompleted when the using block disposes it.
				dbt.Complete();
			}
		}

		public static LazyListModel<ProformaInvoice> GetAll(DataQuery dataQuery)
		{
			AddPartnerLocationFilters(ref dataQuery, false, true);
			return ConfigurationNeo.DataProviderExtender.GetAllProformaInvoices<ProformaInvoice>(dataQuery);
		}

		public static ProformaInvoice GetById(long documentId)
		{
			ProformaInvoice proformaInvoice =
				BusinessDomain.DataAccessProvider.GetOperationWithPartnerById<ProformaInvoice>(
					OperationType.ProformaInvoice, documentId);

			if (proformaInvoice == null)
			{
				return null;
			}
			// Details are loaded before IsDirty is cleared, so the returned object starts out
			// unmodified.
			proformaInvoice.LoadDetails();
			proformaInvoice.IsDirty = false;

			return proformaInvoice;
		}

		public static ProformaInvoice GetPending(long pId, long lId)
		{
			ProformaInvoice proformaInvoice = BusinessDomain.DataAccessProvider.GetPendingOperation<ProformaInvoice>
				(OperationType.ProformaInvoice, pId, lId);

			if (proformaInvoice == null)
			{
				return null;
			}
			proformaInvoice.LoadDetails();
			proformaInvoice.IsDirty = false;

			return proformaInvoice;
		}

		public override void LoadDetails()
		{
			// Always passes false, whatever the logged user's purchase-price setting.
			LoadDetails(false);
		}

		#endregion Methods
	}
}
