/*
 * Credit note operation registered at the business operations extension point. It saves itself and
 * its details inside one database transaction, lists notes with partner and location filters, and
 * loads a note by id or as the pending one, with details priced out. The interface methods forward
 * to GetById and GetPending, which both clear IsDirty after loading.
 */
using System;
using System.Reflection;
using ValtaTro.Addins;
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;
using Warehouse.Data;
using Warehouse.Data.Model;

namespace Warehouse.OperationsMelleNor;

[Obfuscation(Exclude = false, Feature = "-rename")]
[Extension("/Warehouse/Business/Operations")]
public class CreditNote : Operation<CreditNoteDetail>, IAdditionalOperation
{
	public OperationType Type => base.OperationType;

	public CreditNote()
	{
		operationType = OperationType.CreditNote;
	}

	public Operation GetByOperationId(long operationId)
	{
		return GetById(operationId);
	}

	public Operation GetPendingOperation(long pId, long lId)
	{
		return GetPending(pId, lId);
	}

	public override void Commit()
	{
		// A note in state New, Saved or Loaded gets a fresh id and is written as new; any other
		// state is treated as an edit under its current id.
		bool editMode = true;
		using (DbTransaction dbTransaction = new DbTransaction(BusinessDomain.DataAccessProvider))
		{
			dbTransaction.SnapshotObject(this);
			OperationState state = base.State;
			if (state == OperationState.New || state == OperationState.Saved || state == OperationState.Loaded)
			{
				id = CreateNewId();
				editMode = false;
			}
			// Lots are evaluated before the extender writes the note and its detail array.
			// Availability checks follow the AllowNegativeAvailability setting, and prices come
			// from the out-price field.
			LotsEvaluate(base.Details);
			ConfigurationNeo.DataProviderExtender.AddUpdateCreditNote(this, details.ToArray(), BusinessDomain.AppConfiguration.AllowNegativeAvailability, DataField.OperationDetailPriceOut);
			// An edited note whose Total is now zero is voided by deleting its operation id and
			// logging a void entry. Other edits log an edit entry, and new notes log nothing here.
			if (editMode && Number.IsZero(Total))
			{
				BusinessDomain.DataAccessProvider.DeleteOperationId(OperationType.CreditNote, id);
				ApplicationLogEntry.AddNew(string.Format(Translator.GetString("Void credit note No.{0} from {1}"), GetFormattedOperationNumber(id), BusinessDomain.GetFormattedDate(date)));
			}
			else if (editMode)
			{
				ApplicationLogEntry.AddNew(string.Format(Translator.GetString("Edit credit note No.{0} from {1}"), GetFormattedOperationNumber(id), BusinessDomain.GetFormattedDate(date)));
			}
			if (editMode)
			{
				RemoveAllEmptyDetails();
			}
			dbTransaction.Complete();
		}
	}

	public static LazyListModel<CreditNote> GetAll(DataQuery dataQuery)
	{
		// A partner is optional, and the partner filter is applied on the supplier side.
		AddPartnerLocationFilters(ref dataQuery, partnerRequired: false, supplierPartner: true);
		return ConfigurationNeo.DataProviderExtender.GetAllCreditNotes<CreditNote>(dataQuery);
	}

	public static CreditNote GetById(long noteId)
	{
		CreditNote creditNote = BusinessDomain.DataAccessProvider.GetOperationWithPartnerById<CreditNote>(OperationType.CreditNote, noteId);
		if (creditNote == null)
		{
			return null;
		}
		creditNote.LoadDetails();
		creditNote.IsDirty = false;
		return creditNote;
	}

	public static CreditNote GetPending(long pId, long lId)
	{
		CreditNote creditNote = BusinessDomain.DataAccessProvider.GetPendingOperation<CreditNote>(OperationType.CreditNote, pId, lId);
		if (creditNote == null)
		{
			return null;
		}
		creditNote.LoadDetails();
		creditNote.IsDirty = false;
		return creditNote;
	}

	public override void LoadDetails()
	{
		LoadDetails(usePriceIn: false);
	}
}
