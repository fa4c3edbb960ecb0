/*
 * Debit note operation, built the same way as the credit note but stored and listed through the
 * debit note calls of the data provider extender. Commit writes the note and its details in one
 * transaction, and edits that leave the Total at zero void the note. Loading by id or as the
 * pending note fills details using out prices and clears IsDirty.
 */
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
public class DebitNote : Operation<DebitNoteDetail>, IAdditionalOperation
{
	public OperationType Type => base.OperationType;

	public DebitNote()
	{
		operationType = OperationType.DebitNote;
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
		// Notes in state New, Saved or Loaded receive a new id from CreateNewId and skip all edit
		// handling below. Only notes in other states follow the void or edit path.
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
			// Lots must be evaluated before AddUpdateDebitNote, which takes the details as an
			// array together with the negative availability setting.
			LotsEvaluate(base.Details);
			ConfigurationNeo.DataProviderExtender.AddUpdateDebitNote(this, details.ToArray(), BusinessDomain.AppConfiguration.AllowNegativeAvailability, DataField.OperationDetailPriceOut);
			// When an edit brings the Total to zero, the id is deleted and "Void debit note" is
			// logged. Otherwise an edit logs "Edit debit note".
			if (editMode && Number.IsZero(Total))
			{
				BusinessDomain.DataAccessProvider.DeleteOperationId(OperationType.DebitNote, id);
				ApplicationLogEntry.AddNew(string.Format(Translator.GetString("Void debit note No.{0} from {1}"), GetFormattedOperationNumber(id), BusinessDomain.GetFormattedDate(date)));
			}
			else if (editMode)
			{
				ApplicationLogEntry.AddNew(string.Format(Translator.GetString("Edit debit note No.{0} from {1}"), GetFormattedOperationNumber(id), BusinessDomain.GetFormattedDate(date)));
			}
			if (editMode)
			{
				// Empty detail lines are dropped only after an edit has been saved.
				RemoveAllEmptyDetails();
			}
			dbTransaction.Complete();
		}
	}

	public static LazyListModel<DebitNote> GetAll(DataQuery dataQuery)
	{
		AddPartnerLocationFilters(ref dataQuery, partnerRequired: false, supplierPartner: true);
		return ConfigurationNeo.DataProviderExtender.GetAllDebitNotes<DebitNote>(dataQuery);
	}

	public static DebitNote GetById(long noteId)
	{
		DebitNote debitNote = BusinessDomain.DataAccessProvider.GetOperationWithPartnerById<DebitNote>(OperationType.DebitNote, noteId);
		if (debitNote == null)
		{
			return null;
		}
		debitNote.LoadDetails();
		debitNote.IsDirty = false;
		return debitNote;
	}

	public static DebitNote GetPending(long pId, long lId)
	{
		DebitNote debitNote = BusinessDomain.DataAccessProvider.GetPendingOperation<DebitNote>(OperationType.DebitNote, pId, lId);
		if (debitNote == null)
		{
			return null;
		}
		debitNote.LoadDetails();
		debitNote.IsDirty = false;
		return debitNote;
	}

	public override void LoadDetails()
	{
		LoadDetails(usePriceIn: false);
	}
}
