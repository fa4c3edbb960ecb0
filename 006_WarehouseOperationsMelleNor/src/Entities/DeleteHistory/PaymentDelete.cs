/*
 * Row shape pairing an operation type with an account, each read from the database column of the
 * same name.
 */
using System;
using Warehouse.Data;

namespace Warehouse.OperationsMelleNor.Entities.DeleteHistory
{
	public class PaymentDelete
	{
		[DbColumn("OperType")]
		public Int64 OperType
		{
			get;
			set;
		}

		[DbColumn("Acct")]
		public Int64 Acct
		{
			get;
			set;
		}
	}
}
