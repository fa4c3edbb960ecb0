/*
 * Holds a measured width, height and line spacing as Single values, which are set only by the
 * constructor.
 */
using System;
using Warehouse.Hardware.Labels.Interfaces;

namespace Warehouse.Hardware.Labels.Models
{
	internal class TextSizeModel : ITextSize
	{
		private TextSizeModel() : this(0, 0, 0)
		{
		}

		public TextSizeModel(Single width, Single height, Single lineSpacing)
		{
			this.Width = width;
			this.Height = height;
			this.LineSpacing = lineSpacing;
		}

		public Single Width { get; private set; }
		public Single Height { get; private set; }
		public Single LineSpacing { get; private set; }
	}
}
