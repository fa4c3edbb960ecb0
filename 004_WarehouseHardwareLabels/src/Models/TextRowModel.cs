/*
 * Describes one wrapped line: its height, line spacing, horizontal gap, vertical gap and inline
 * pieces. YGap starts at 0 and, like Height and XGap, can be changed afterwards through its update
 * method. BaseLanguage uses the first row's YGap, each row's XGap, and LineSpacing to step down to
 * the next row.
 */
using System;
using System.Collections.Generic;
using Warehouse.Hardware.Labels.Interfaces;

namespace Warehouse.Hardware.Labels.Models
{
	internal class TextRowModel : ITextRow
	{
		private TextRowModel() : this(0, 0, 0, new ITextInline[0])
		{
		}

		public TextRowModel(Double height, Double lineSpacing, Double xGap, IEnumerable<ITextInline> text)
		{
			this.Height = height;
			this.LineSpacing = lineSpacing;
			this.XGap = xGap;
			this.YGap = 0;
			this.Text = text;
		}

		public Double Height { get; private set; }
		public Double  LineSpacing { get; private set; }
		public Double XGap { get; private set; }
		public Double YGap { get; private set; }
		public IEnumerable<ITextInline> Text { get; private set; }

		public void UpdateHeight(Double height) => this.Height = height;

		public void UpdateXGap(Double xGap) => this.XGap = xGap;

		public void UpdateYGap(Double yGap) => this.YGap = yGap;
	}
}
