/*
 * Carries one run of text with its font family, whole-number size, foreground and style flags.
 * BaseLanguage builds one per text element as the input to text wrapping, and the values cannot
 * change after construction.
 */
using System;
using Warehouse.Hardware.Labels.Interfaces;

namespace Warehouse.Hardware.Labels.Models
{
	internal class TextBlockModel : ITextBlock
	{
		/// <summary>
		/// Gives empty strings, a zero size and no styling.
		/// </summary>
		private TextBlockModel() : this(String.Empty, String.Empty, 0, String.Empty, false, false, false)
		{
		}

		public TextBlockModel(String text, String fontFamily, Int32 fontSize, String foreground, Boolean isBold, Boolean isItalic, Boolean isUnderline)
		{
			this.Text = text;
			this.FontFamily = fontFamily;
			this.FontSize = fontSize;
			this.Foreground = foreground;
			this.IsBold = isBold;
			this.IsItalic = isItalic;
			this.IsUnderline = isUnderline;
		}

		public String Text { get; private set; }
		public String FontFamily { get; private set; }
		public Int32 FontSize { get; private set; }
		public String Foreground { get; private set; }
		public Boolean IsBold { get; private set; }
		public Boolean IsItalic { get; private set; }
		public Boolean IsUnderline { get; private set; }
	}
}
