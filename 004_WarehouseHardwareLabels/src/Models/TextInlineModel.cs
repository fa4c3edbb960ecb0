/*
 * Describes one wrapped piece of text within a row: its width, text, font, scale, foreground and
 * style flags. The values are fixed once it is constructed.
 */
using System;
using Warehouse.Hardware.Labels.Interfaces;

namespace Warehouse.Hardware.Labels.Models
{
	public class TextInlineModel : ITextInline
	{
		/// <summary>
		/// The default has zero width, empty strings, a zero font size and a scale of 1.
		/// </summary>
		public TextInlineModel() : this(0, String.Empty, String.Empty, 0, 1, String.Empty, false, false, false)
		{
		}

		public TextInlineModel(Double width, String text, String fontFamily, Int32 fontSize, Int32 scale, String foreground, Boolean isBold, Boolean isItalic, Boolean isUnderline)
		{
			this.Width = width;
			this.Text = text;
			this.FontFamily = fontFamily;
			this.FontSize = fontSize;
			this.Scale = scale;
			this.Foreground = foreground;
			this.IsBold = isBold;
			this.IsItalic = isItalic;
			this.IsUnderline = isUnderline;
		}

		public Double Width { get; private set; }
		public String Text { get; private set; }
		public String FontFamily { get; private set; }
		public Int32 FontSize { get; private set; }
		public Int32 Scale { get; private set; }
		public String Foreground { get; private set; }
		public Boolean IsBold { get; private set; }
		public Boolean IsItalic { get; private set; }
		public Boolean IsUnderline { get; private set; }
	}
}
