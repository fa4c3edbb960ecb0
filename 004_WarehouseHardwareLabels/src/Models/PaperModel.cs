/*
 * Holds a fixed paper size with a display name and an original name; equality ignores the display
 * name and also accepts a plain name string.
 */
using System;
using Warehouse.Hardware.Labels.Interfaces;

namespace Warehouse.Hardware.Labels.Models
{
	internal class PaperModel : IPaper
	{
		private PaperModel() : this(String.Empty, 0, 0, 0)
		{
		}

		/// <summary>
		/// The display name also serves as the original name.
		/// </summary>
		internal PaperModel(String name, Int32 width, Int32 height, Int32 offset) : this(name, name, width, height, offset)
		{
		}

		public PaperModel(String name, String originalName, Int32 width, Int32 height, Int32 offset)
		{
			this.Name = name;
			this.OriginalName = originalName;
			this.Width = width;
			this.Height = height;
			this.Offset = offset;
		}

		public String Name { get; private set; }
		public String OriginalName { get; private set; }
		public Int32 Width { get; private set; }
		public Int32 Height { get; private set; }
		public Int32 Offset { get; private set; }

		public override String ToString() => this.Name;

		public override Boolean Equals(Object obj)
		{
			if(obj != null)
			{
				// Name is not compared, so a renamed paper with the same original name and sizes
				// still counts as equal.
				if(obj is IPaper paper)
					return paper.OriginalName == this.OriginalName && paper.Width == this.Width && paper.Height == this.Height && paper.Offset == this.Offset;

				// A string matches either name, so "A4" equals a paper whose original or display
				// name is "A4".
				if(obj is String name)
					return this.OriginalName == name || this.Name == name;
			}

			return base.Equals(obj);
		}

		/// <summary>
		/// Uses the same four values as the IPaper comparison, so papers equal that way hash alike.
		/// </summary>
		public override Int32 GetHashCode() => HashCode.Combine(this.OriginalName, this.Width, this.Height, this.Offset);
	}
}
