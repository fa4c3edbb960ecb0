/*
 * Row shape for one item's quantity, purchase and sale prices, VAT and lot. Each property except
 * Location is tied to the database column named in its attribute.
 */
using Warehouse.Data;

namespace Warehouse.OperationsMelleNor.Entities.DeleteHistory
{
	public class QttyByLocation
	{
		#region Properties (8)

		[DbColumn("GoodID")]
		public long GoodID
		{
			get;
			set;
		}

		[DbColumn("PriceOut")]
		public double PriceOut
		{
			get;
			set;
		}

		[DbColumn("PriceIn")]
		public double PriceIn
		{
			get;
			set;
		}

		[DbColumn("Lot")]
		public string Lot
		{
			get;
			set;
		}

		[DbColumn("LotId")]
		public long LotId
		{
			get;
			set;
		}

		[DbColumn("VATValue")]
		public double VATValue
		{
			get;
			set;
		}

		[DbColumn("QttyToDate")]
		public double QttyToDate
		{
			get;
			set;
		}

		/// <summary>
		/// Unlike every other property here, Location has no column attribute.
		/// </summary>
		public double Location
		{
			get;
			set;
		}

		#endregion
	}
}
