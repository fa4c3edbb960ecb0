/*
 * Holds a font family and size with an optional font and scale. Only family and size decide
 * equality and the hash, so two instances that differ only in Font or Scale compare equal.
 */
using System;
using Warehouse.Hardware.Labels.Interfaces;
using Warehouse.Hardware.Labels.Resources.Models;

namespace Warehouse.Hardware.Labels.Models
{
	internal class FontCompareModel : IFontCompare
	{
		private FontCompareModel() : this(String.Empty, 0)
		{
		}

		public FontCompareModel(String family, Int32 size) : this(family, size, null, 1)
		{
		}

		public FontCompareModel(String family, Int32 size, FontParametersModel? font, Int32 scale)
		{
			this.Family = family;
			this.Size = size;
			this.Font = font;
			this.Scale = scale;
		}

		public String Family { get; private set; }
		public Int32 Size { get; private set; }

		public FontParametersModel? Font { get; private set; }
		public Int32 Scale { get; private set; }

		public override String ToString() => $"Family {Family}, Size {Size}";

		/// <summary>
		/// Adds the family's hash to the size, which stays consistent with Equals because it uses
		/// the same two fields.
		/// </summary>
		public override Int32 GetHashCode() => (this.Family == null ? 0 : this.Family.GetHashCode()) + this.Size;

		public override Boolean Equals(Object obj)
		{
			if(obj != null && obj is FontCompareModel font)
				return font.Family == this.Family && font.Size == this.Size;

			// A non-FontCompareModel argument falls back to the base Equals.
			return base.Equals(obj);
		}
	}
}
