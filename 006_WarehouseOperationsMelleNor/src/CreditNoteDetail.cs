/*
 * Credit note line whose sign, lot, discount and price handling all come from NoteDetail.
 */
using Warehouse.Business.Operations;

namespace Warehouse.OperationsMelleNor;

public class CreditNoteDetail : NoteDetail
{
	public CreditNoteDetail()
	{
	}
}
