/*
 * Turns a label definition into printer command fragments. GetLabelCommands yields a header, then
 * the fragments for each element, then a footer, and builds nothing until the caller enumerates
 * it. Each element is routed by its type to a text, barcode, line, box or circle builder, and the
 * abstract methods that produce the actual bytes are implemented by each concrete language.
 * Positions and sizes go through SizeMeasureConverter.MmToDots using the horizontal or vertical
 * resolution. Elements that cannot be represented are reported through ErrorOccurred while the
 * sequence is being enumerated, and they yield nothing, so the rest of the label is still
 * produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Warehouse.Hardware.Labels.Enums;
using Warehouse.Hardware.Labels.Helpers;
using Warehouse.Hardware.Labels.Interfaces;
using Warehouse.Hardware.Labels.Interfaces.Services;
using Warehouse.Hardware.Labels.Models;
using Warehouse.Hardware.Labels.Services;

namespace Warehouse.Hardware.Labels.Languages
{
	internal abstract class BaseLanguage : ILanguage
	{
		/// <summary>
		/// Bit flags that CheckLanguageSpecification tests.
		/// </summary>
		private readonly Byte languageSpecifications;

		protected readonly Encoding encoding;
		protected readonly ITextWrap textWrap;
		protected readonly UInt16 horizontalResolution;
		protected readonly UInt16 verticalResolution;
		/// <summary>
		/// The constructor sets this to 1, and no parameter changes it.
		/// </summary>
		protected readonly UInt16 underlinedTextLineThickness;

		/// <summary>
		/// Raised only by Report. With no subscriber, a report is dropped, because the invocation
		/// is null-conditional.
		/// </summary>
		public event Action<IError> ErrorOccurred;

		protected BaseLanguage(Encoding encoding, Byte languageSpecifications, UInt16 horizontalResolution, UInt16 verticalResolution, ITextSizeCalculator textSizeCalculator)
		{
			this.encoding = encoding;
			this.languageSpecifications = languageSpecifications;
			this.horizontalResolution = horizontalResolution;
			this.verticalResolution = verticalResolution;
			this.underlinedTextLineThickness = 1;

			// Each language instance builds its own wrap service around the calculator it was
			// given.
			this.textWrap = new TextWrapService(textSizeCalculator);
		}

		/// <summary>
		/// Subclasses must set this before any barcode element is processed, because
		/// GetBarcodeCommands calls Contains on it.
		/// </summary>
		public IEnumerable<EBarcodeTypes> SupportedBarcodes { get; protected set; }

		public abstract String GetStatesCommand();
		public abstract Int32 GetBitPosition(EPrinterStates printerState);
		public abstract String GetConnectionStateCommand();

		/// <summary>
		/// Example: with flags 0b0101, a specification of 4 gives 4 &gt; 0, which is true. A
		/// specification of 4 with flags 0b0011 gives 0, which is false.
		/// </summary>
		protected Boolean CheckLanguageSpecification(ELanguageSpecifications specification) => (this.languageSpecifications & (Byte)specification) > 0;

		protected Byte[] ConvertToBytes(String command) => encoding.GetBytes(command);

		public IEnumerable<Byte[]> GetLabelCommands(Business.Labels.LabelDefinition label, Int32 offset, Int32 copies)
		{
			// A null label gives an empty sequence and no report.
			if(label == null) yield break;

			// The label size is passed as given, rounded up (50.2 becomes 51), without the dot
			// conversion used for elements. Both margins are zero, and copies goes to both the
			// header and the footer.
			yield return this.GetLabelHeader((Int32)Math.Ceiling(label.Width), (Int32)Math.Ceiling(label.Height), offset,
				0, 0,
				copies);

			// When Elements is null, the label still gets its header and footer.
			if(label.Elements != null)
			{
				foreach(var element in label.Elements)
				{
					foreach(var part in this.GetElementCommands(element))
						yield return part;
				}
			}

			yield return this.GetLabelFooter(copies);
		}

		/// <summary>
		/// Build the language fragment for one element. Yields nothing when the element
		/// cannot be represented in this dialect - the error was already reported.
		/// </summary>
		/// <remarks>A text element can hold more than one fragment when its text wraps onto
		/// several lines, where each row is printed on its own.</remarks>
		private IEnumerable<Byte[]> GetElementCommands(Business.Labels.LabelElement element)
		{
			if(element == null) yield break;

			// The type is matched after trimming, ignoring case. A null or empty type is treated
			// as text.
			switch((element.Type ?? String.Empty).Trim().ToLowerInvariant())
			{
				case "":
				case "text":
				case "field":
				case "price":
				foreach(var part in this.GetTextCommands(element))
					yield return part;
				break;

				case "barcode":
				foreach(var part in this.GetBarcodeCommands(element))
					yield return part;
				break;

				case "line":
				{
					// The far corner is X+Width and Y+Height, and each coordinate is converted to
					// dots separately. The thickness is at least 1 dot.
					var fragment = this.GetLineElement(
						this.GetXPos(element.X, 0), this.GetYPos(element.Y, 0),
						this.GetXPos(element.X + element.Width, 0), this.GetYPos(element.Y + element.Height, 0),
						Math.Max(1, this.GetThickness(element.StrokeWidth)));

					// Only the line case skips a null fragment. The other cases yield whatever the
					// builder returns.
					if(fragment != null) yield return fragment;
				}
				break;

				case "rect":
				yield return this.GetBoxElement(
					this.GetXPos(element.X, 0), this.GetYPos(element.Y, 0),
					this.GetWidth(element.Width), this.GetHeight(element.Height),
					Math.Max(1, this.GetThickness(element.StrokeWidth)));
				break;

				case "ellipse":
				// An ellipse is treated as a circle only when its sides differ by less than 0.01.
				// For example, 10 by 10.005 draws a circle with a diameter taken from the 10
				// width.
				if(Math.Abs(element.Width - element.Height) < 0.01)
				{
					yield return this.GetCircleElement(
						this.GetXPos(element.X, 0), this.GetYPos(element.Y, 0),
						this.GetWidth(element.Width),
						Math.Max(1, this.GetThickness(element.StrokeWidth)));
				}
				else
					this.Report(EErrorTypes.UnsupportedElementType, "An ellipse that is not a circle cannot be drawn by the printer itself.");
				break;

				case "image":
				this.Report(EErrorTypes.UnsupportedElementType, "Image elements are not sent to the printer yet.");
				break;

				default:
				this.Report(EErrorTypes.UnsupportedElementType, $"Element type \"{element.Type}\" is unknown.");
				break;
			}
		}

		private IEnumerable<Byte[]> GetTextCommands(Business.Labels.LabelElement element)
		{
			// Null or empty text yields nothing and reports nothing. Whitespace-only text still
			// goes through wrapping.
			if(String.IsNullOrEmpty(element.Text)) yield break;

			// The font size is rounded with Math.Round, which sends midpoints to the even number,
			// so 8.5 becomes 8 and 9.5 becomes 10.
			var block = new List<ITextBlock>
			{
				new TextBlockModel(
					element.Text,
					element.FontFamily,
					(Int32)Math.Round(element.FontSize),
					element.Colour,
					element.Bold,
					element.Italic,
					element.Underline),
			};

			// The wrapping box is measured in dots, so the row gaps and spacing that come back are
			// in dots too.
			var rows = this.textWrap.WrapLines(
				this.GetWidth(element.Width),
				this.GetHeight(element.Height),
				GetHorizontalAlignment(element.Align),
				GetVerticalAlignment(element.VAlign),
				block);

			if(!rows.Any()) yield break;

			var x = this.GetXPos(element.X, 0);
			// Only the first row's YGap is applied, shifting the whole block. Each later row moves
			// down by the LineSpacing of the row before it. Example: a Y of 100 dots with a YGap
			// of 12.7 starts at 112, since the cast truncates, and a LineSpacing of 24 puts the
			// next row at 136.
			var y = this.GetYPos(element.Y, 0) + (Int32)rows.First().YGap;
			var rotation = GetRotation(element.Rotation);

			foreach(var row in rows)
			{
				// Every row keeps the same x, and its own XGap, truncated, is passed separately as
				// the offset.
				foreach(var part in this.GetTextElement(x, y, (Int32)row.XGap, rotation, row))
					yield return part;

				y += (Int32)row.LineSpacing;
			}
		}

		private IEnumerable<Byte[]> GetBarcodeCommands(Business.Labels.LabelElement element)
		{
			// Three checks run in order: the symbology is mapped, this language supports it, and
			// the value is not blank. The first one that fails reports an error and ends the
			// element.
			if(!TryGetBarcodeType(element.Symbology, out var barcodeType))
			{
				this.Report(EErrorTypes.UnsupportedBarcodeType, $"Symbology {element.Symbology} has no equivalent in this language.");
				yield break;
			}

			if(!this.SupportedBarcodes.Contains(barcodeType))
			{
				this.Report(EErrorTypes.UnsupportedBarcodeType, $"Barcode type {barcodeType} is not supported!");
				yield break;
			}

			if(String.IsNullOrWhiteSpace(element.Text))
			{
				this.Report(EErrorTypes.UnsupportedElementValue, "A barcode with no value cannot be encoded.");
				yield break;
			}

			var rotation = GetRotation(element.Rotation);
			// Only the orientation reaches the builder, not the angle, so 0 and 180 both become
			// Horizontal, and 90 and 270 both become Vertical.
			var orientation = rotation == ERotations.Angle_0 || rotation == ERotations.Angle_180 ? EOrientations.Horizontal : EOrientations.Vertical;

			yield return this.GetBarcodeElement(barcodeType, this.GetXPos(element.X, 0), this.GetYPos(element.Y, 0), this.GetWidth(element.Width), this.GetHeight(element.Height), element.Text, element.ShowText, orientation);
		}

		/// <summary>
		/// A false result comes with Code128 in the out value, which the caller ignores. UPCA maps
		/// to UPC.
		/// </summary>
		private static Boolean TryGetBarcodeType(Business.Labels.Symbology symbology, out EBarcodeTypes type)
		{
			switch(symbology)
			{
				case Business.Labels.Symbology.Code128:
				type = EBarcodeTypes.Code128;
				return true;

				case Business.Labels.Symbology.Code39:
				type = EBarcodeTypes.Code39;
				return true;

				case Business.Labels.Symbology.EAN13:
				type = EBarcodeTypes.EAN13;
				return true;

				case Business.Labels.Symbology.EAN8:
				type = EBarcodeTypes.EAN8;
				return true;

				case Business.Labels.Symbology.UPCA:
				type = EBarcodeTypes.UPC;
				return true;

				case Business.Labels.Symbology.ITF:
				type = EBarcodeTypes.ITF;
				return true;

				case Business.Labels.Symbology.QR:
				type = EBarcodeTypes.QRCode;
				return true;

				case Business.Labels.Symbology.DataMatrix:
				type = EBarcodeTypes.DataMatrix;
				return true;

				default:
				type = EBarcodeTypes.Code128;
				return false;
			}
		}

		private static ERotations GetRotation(Int32 degrees)
		{
			// Rounds to the nearest quarter turn and brings negative angles into 0 to 3. For
			// example, -90 gives -1, which becomes 3 (Angle_270). 135 gives 1.5, which rounds to
			// the even 2 (Angle_180). 45 gives 0.5, which rounds to 0.
			var quarters = ((Int32)Math.Round(degrees / 90.0) % 4 + 4) % 4;

			switch(quarters)
			{
				case 1: return ERotations.Angle_90;
				case 2: return ERotations.Angle_180;
				case 3: return ERotations.Angle_270;
				default: return ERotations.Angle_0;
			}
		}

		private static EHorizontalAlignments GetHorizontalAlignment(String align)
		{
			// Null, blank or unknown values give Left.
			switch((align ?? String.Empty).Trim().ToLowerInvariant())
			{
				case "center": return EHorizontalAlignments.Center;
				case "right": return EHorizontalAlignments.Right;
				default: return EHorizontalAlignments.Left;
			}
		}

		private static EVerticalAlignments GetVerticalAlignment(String align)
		{
			// "middle" and "center" both give Center, and anything unknown gives Top.
			switch((align ?? String.Empty).Trim().ToLowerInvariant())
			{
				case "middle":
				case "center": return EVerticalAlignments.Center;
				case "bottom": return EVerticalAlignments.Bottom;
				default: return EVerticalAlignments.Top;
			}
		}

		protected void Report(EErrorTypes type, String message) => this.ErrorOccurred?.Invoke(new ErrorModel(type, message));

		/// <summary>
		/// The margin is added in the label's units before conversion, not in dots.
		/// </summary>
		protected virtual Int32 GetXPos(Double x, Double margin) => SizeMeasureConverter.MmToDots(x + margin, this.horizontalResolution);
		protected virtual Int32 GetYPos(Double y, Double margin) => SizeMeasureConverter.MmToDots(y + margin, this.verticalResolution);

		protected virtual Int32 GetWidth(Double width) => SizeMeasureConverter.MmToDots(width, this.horizontalResolution);
		protected virtual Int32 GetHeight(Double height) => SizeMeasureConverter.MmToDots(height, this.verticalResolution);

		/// <summary>
		/// Thickness always uses the horizontal resolution, whatever the direction of the stroke.
		/// </summary>
		protected virtual Int32 GetThickness(Double thickness) => SizeMeasureConverter.MmToDots(thickness, this.horizontalResolution);

		protected abstract Byte[] GetLabelHeader(Int32 width, Int32 height, Int32 offset, Int32 leftMargin, Int32 topMargin, Int32 copies);
		protected abstract IEnumerable<Byte[]> GetTextElement(Int32 x, Int32 y, Int32 offset, ERotations rotation, ITextRow textRow);
		protected abstract Byte[] GetBarcodeElement(EBarcodeTypes type, Int32 x, Int32 y, Int32 width, Int32 height, String data, Boolean barcodeVisibility, EOrientations orientation);
		protected abstract Byte[] GetLineElement(Int32 x0, Int32 y0, Int32 x1, Int32 y1, Int32 thickness);
		protected abstract Byte[] GetBoxElement(Int32 x, Int32 y, Int32 width, Int32 height, Int32 thickness);
		protected abstract Byte[] GetCircleElement(Int32 x, Int32 y, Int32 diameter, Double thickness);
		protected abstract Byte[] GetLabelFooter(Int32 copies);
	}
}
