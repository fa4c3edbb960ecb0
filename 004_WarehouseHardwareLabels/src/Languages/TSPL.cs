/*
 * Builds TSPL printer commands for a label and turns them into bytes: a header, text, barcodes,
 * lines, boxes and circles, a print footer, and separate status and connection-check commands. The
 * constructor reads the language specification flags once and binds three delegates, for the
 * header, text and 1D barcode commands, to either a base or a printer-specific variant. Every
 * later element call goes through whichever variant was bound. The element overrides work out the
 * command fields (angle, barcode type name, escaped data) and either pass them to those delegates
 * or format the command themselves. Double quotes in text and barcode data are replaced with the
 * \["] sequence before being placed inside quoted fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Warehouse.Hardware.Labels.Enums;
using Warehouse.Hardware.Labels.Helpers;
using Warehouse.Hardware.Labels.Interfaces;
using Warehouse.Hardware.Labels.Services.Calculators;

namespace Warehouse.Hardware.Labels.Languages
{
    internal class TSPL : BaseLanguage, ILanguage
    {
        /// <summary>
        /// Bound in the constructor and called by GetLabelHeader with label width, height and gap,
        /// all in millimetres.
        /// </summary>
        private readonly Func<int, int, int, string> getHeader;
        /// <summary>
        /// Formats one TEXT command from position, font family, font size, angle, X and Y scale and
        /// escaped text; bound in the constructor.
        /// </summary>
        private readonly Func<int, int, string, ushort, int, int, int, string, string> getTextElement;
        /// <summary>
        /// Formats one BARCODE command for the 1D types only, from position, type name, height,
        /// visibility, angle and data; bound in the constructor.
        /// </summary>
        private readonly Func<int, int, string, int, bool, string, string, string> getBarcodeElement;

        public TSPL(System.Text.Encoding encoding, byte languageSpecifications, ushort horizontalResolution, ushort verticalResolution)
            : base(encoding, languageSpecifications, horizontalResolution, verticalResolution, new TSPLTextSizeCalculator(horizontalResolution))
        {
            // The barcode types GetBarcodeElement can map; any other type makes it throw
            // NotImplementedException.
            SupportedBarcodes = [EBarcodeTypes.UPC, EBarcodeTypes.EAN8, EBarcodeTypes.EAN13, EBarcodeTypes.Code39, EBarcodeTypes.Code93, EBarcodeTypes.Code128, EBarcodeTypes.Codabar, EBarcodeTypes.MSI, EBarcodeTypes.DataMatrix, EBarcodeTypes.QRCode, EBarcodeTypes.PDF417, EBarcodeTypes.Aztec];

            // Enum.GetValues returns values in ascending numeric order, so when two flags set the
            // same delegate, the later value's assignment is the one kept.
            foreach (ELanguageSpecifications language_specification in Enum.GetValues(typeof(ELanguageSpecifications)))
            {
                if (CheckLanguageSpecification(language_specification))
                {
                    switch (language_specification)
                    {
                        case ELanguageSpecifications.TSPL_IgnoreEscapeCharactedInFamilyFont:
                            getTextElement = GetSpecificTextCommand_WithoutFontFamilyEscaping;
                            break;
                        case ELanguageSpecifications.TSPL_CenterAlignmentOfHumanReadableBarcodeValueNotSupported:
                            getBarcodeElement = GetSpecificBarcodeCommand;
                            break;
                        case ELanguageSpecifications.TSPL_CadepageIsMandatory:
                            getHeader = GetHeaderDescriptionWithCodepage;
                            break;
                        case ELanguageSpecifications.TSPL_FontSizeNotSupported:
                            getTextElement = GetSpecificTextCommand_FontScaling;
                            break;
                        default:
                            // Any enum value other than these four throws here whether or not it
                            // is set, so adding a specification value requires a case in both
                            // switches.
                            throw new NotImplementedException();
                    }
                }
                else
                {
                    switch (language_specification)
                    {
                        case ELanguageSpecifications.TSPL_CenterAlignmentOfHumanReadableBarcodeValueNotSupported:
                            getBarcodeElement = GetBaseBarcodeCommand;
                            break;
                        case ELanguageSpecifications.TSPL_IgnoreEscapeCharactedInFamilyFont:
                        case ELanguageSpecifications.TSPL_FontSizeNotSupported:
                            // ??= keeps a variant already bound by an earlier set flag. A set flag
                            // that comes later still overwrites this default with a plain
                            // assignment.
                            getTextElement ??= GetBaseTextCommand;
                            break;
                        case ELanguageSpecifications.TSPL_CadepageIsMandatory:
                            getHeader = GetBaseHeaderDescription;
                            break;
                        default:
                            throw new NotImplementedException();
                    }
                }
            }
        }

        public override string GetStatesCommand()
        {
            return "~HS\r\n";
        }

        /// <summary>
        /// Maps a printer state to a bit index in the status reply. -1 is returned for states that
        /// have no bit in this language, and unlisted states throw.
        /// </summary>
        public override int GetBitPosition(EPrinterStates printerState)
        {
            switch (printerState)
            {
                case EPrinterStates.Unknown:
                    return -1;

                case EPrinterStates.ReadyToPrint:
                    return -1;

                case EPrinterStates.PrinterBusy:
                    return 5;

                case EPrinterStates.OutOfPaper:
                    return 1;

                case EPrinterStates.RibbonOut:
                    return 4;

                case EPrinterStates.LatchOpen:
                    return 3;

                case EPrinterStates.LowBattery:
                    return -1;

                case EPrinterStates.PrinterReset:
                    return 2;

                default:
                    throw new NotImplementedException();
            }
        }

        public override string GetConnectionStateCommand()
        {
            return "~!T\r\nCLS\r\n";//test printer communication
        }

        /// <summary>
        /// Margins and copies are ignored here: only width, height and gap reach the header, and
        /// copies are used by GetLabelFooter.
        /// </summary>
        protected override byte[] GetLabelHeader(int width, int height, int offset, int leftMargin, int topMargin, int copies)
        {
            return ConvertToBytes(getHeader(width, height, offset));
        }

        /// <summary>
        /// Lazily yields one command per inline, so font lookups only happen when the sequence is
        /// enumerated. A row with no inlines yields nothing.
        /// </summary>
        protected override IEnumerable<byte[]> GetTextElement(int x, int y, int offset, ERotations rotation, ITextRow textRow)
        {
            if (textRow.Text.Any())
            {
                int angle;
                switch (rotation)
                {
                    case ERotations.Angle_0:
                        angle = 0;
                        break;

                    case ERotations.Angle_90:
                        angle = 90;
                        break;

                    case ERotations.Angle_180:
                        angle = 180;
                        break;

                    case ERotations.Angle_270:
                        angle = 270;
                        break;

                    default:
                        throw new NotImplementedException();
                }

                // Inlines are laid out left to right on one line. offset is this method's own copy
                // and advances by each inline's width, so with x=10, offset=0 and widths 40 and 25
                // the inlines start at x=10 and x=50.
                foreach (ITextInline inline in textRow.Text)
                {
                    // The printer font family and the OS font size come from the provider's match
                    // for the requested family and size.
                    IFontCompare font = FontsProvider.GetFont(ELanguageTypes.TSPL, inline.FontFamily, inline.FontSize);
                    string text = inline.Text.Replace("\"", "\\[\"]");
                    yield return ConvertToBytes(getTextElement(x + offset, y, font.Font.PrinterFont.Family, font.Font.OSFont.Size, angle, inline.Scale, inline.Scale, text));
                    // Bold is emulated by printing the same text a second time, shifted one dot to
                    // the right.
                    if (inline.IsBold)
                    {
                        yield return ConvertToBytes(getTextElement(x + offset + 1, y, font.Font.PrinterFont.Family, font.Font.OSFont.Size, angle, inline.Scale, inline.Scale, text));
                    }
                    if (inline.IsUnderline)
                    {
                        // The underline is a horizontal bar placed one line-thickness below the
                        // bottom of the row and spanning only this inline's width.
                        yield return GetLineElement((x + offset), (int)(y + textRow.Height + underlinedTextLineThickness), (int)(x + offset + inline.Width), (int)(y + textRow.Height + underlinedTextLineThickness), underlinedTextLineThickness);
                    }
                    offset += (int)inline.Width;
                }
            }
        }

        protected override byte[] GetBarcodeElement(EBarcodeTypes type, int x, int y, int width, int height, string data, bool barcodeVisibility, EOrientations orientation)
        {
            string printerType;
            string angle;
            // The data is escaped once here, so both the 2D commands and the 1D delegate receive
            // the escaped value.
            data = data.Replace("\"", "\\[\"]");

            switch (type)
            {
                case EBarcodeTypes.UPC:
                    printerType = "UPCA";
                    break;

                case EBarcodeTypes.EAN8:
                    printerType = "EAN8";
                    break;

                case EBarcodeTypes.EAN13:
                    printerType = "EAN13";
                    break;

                case EBarcodeTypes.Code39:
                    printerType = "39";
                    break;

                case EBarcodeTypes.Code93:
                    printerType = "93";
                    break;

                case EBarcodeTypes.Code128:
                    printerType = "128";
                    break;

                case EBarcodeTypes.Codabar:
                    printerType = "CODA";
                    break;

                case EBarcodeTypes.MSI:
                    printerType = "MSI";
                    break;

                case EBarcodeTypes.DataMatrix:
                    // The 2D symbols return right away with their own commands, so orientation and
                    // barcode visibility are not used for them.
                    return ConvertToBytes(string.Format("DMATRIX {0},{1},{2},{3},0,\"{4}\"\r\n", x, y, width, height, data));

                case EBarcodeTypes.QRCode:
                    // The module size is the smaller side divided by the estimated cell count,
                    // clamped to 1..10. The division is integer division, so the floor changes
                    // nothing. Example: width 100, height 80, 30 characters gives 25 cells, 80/25
                    // = 3.
                    return ConvertToBytes(string.Format("QRCODE {0},{1},H,{2},A,0,\"{3}\"\r\n", x, y, GetNumberOfCells((int)Math.Floor((double)(Math.Min(width, height) / GetNumberOfCellsForQRCode(data))), 10), data));

                case EBarcodeTypes.PDF417:
                    return ConvertToBytes(string.Format("PDF417 {0},{1},{2},{3},0,\"{4}\"\r\n", x, y, width, height, data));

                case EBarcodeTypes.Aztec:
                    // Same sizing as QR but clamped to 1..20. Example: smaller side 100, 10
                    // characters gives 15 cells, 100/15 = 6.
                    return ConvertToBytes(string.Format("AZTEC {0},{1},0,{2},\"{3}\"\r\n", x, y, GetNumberOfCells((int)Math.Floor((double)(Math.Min(width, height) / GetNumberOfCellsForAztec(data))), 20), data));

                default:
                    throw new NotImplementedException();
            }

            angle = string.Empty;
            switch (orientation)
            {
                case EOrientations.Horizontal:
                    angle = "0";
                    break;

                case EOrientations.Vertical:
                    angle = "90";
                    break;

                default:
                    throw new NotImplementedException();
            }

            // Width is not passed on for 1D barcodes; their size comes from height and the fixed
            // bar widths in the delegate's format.
            return ConvertToBytes(getBarcodeElement(x, y, printerType, height, barcodeVisibility, angle, data));
        }

        /// <summary>
        /// Only axis-aligned lines are drawn, as a filled BAR. A vertical line uses thickness as
        /// its width and the span as its height; a horizontal line is the reverse. Example: (10,50)
        /// to (90,50), thickness 2 gives BAR 10,50,80,2.
        /// </summary>
        protected override byte[] GetLineElement(int x0, int y0, int x1, int y1, int thickness)
        {
            int x = Math.Min(x0, x1);
            int y = Math.Min(y0, y1);
            int width = Math.Abs(x1 - x0);
            int height = Math.Abs(y1 - y0);
            // Two equal points take this branch and produce a bar with zero height.
            if (x0 == x1)
            {
                return ConvertToBytes(string.Format("BAR {0},{1},{2},{3}\r\n", x, y, thickness, height));
            }
            else if (y0 == y1)
            {
                return ConvertToBytes(string.Format("BAR {0},{1},{2},{3}\r\n", x, y, width, thickness));
            }

            // Callers get null for a diagonal line after the error is reported.
            Report(EErrorTypes.UnsupportedElementType, "A diagonal line cannot be drawn by the printer itself.");
            return null;
        }

        protected override byte[] GetBoxElement(int x, int y, int width, int height, int thickness)
        {
            // The end corner is pulled in by the thickness. Example: x=10, width=100, thickness=3
            // gives an end X of 107.
            return ConvertToBytes(string.Format("BOX {0},{1},{2},{3},{4}\r\n", x, y, (x + width) - thickness, (y + height) - thickness, thickness));
        }

        protected override byte[] GetCircleElement(int x, int y, int diameter, double thickness)
        {
            // The diameter sent is reduced by the thickness, so diameter 50 with thickness 2 gives
            // 48.
            return ConvertToBytes(string.Format("CIRCLE {0},{1},{2},{3}\r\n", x, y, diameter - thickness, thickness));
        }

        protected override byte[] GetLabelFooter(int copies)
        {
            // Prints one set of the label with the requested number of copies.
            return ConvertToBytes($"PRINT 1,{copies}\r\n");
        }

        private string GetBaseHeaderDescription(int width, int height, int offset)
        {
            // Used when the codepage specification is not set; it sends SHIFT 0 and OFFSET 0 and
            // no CODEPAGE line.
            return $"SIZE {width} mm,{height} mm\r\nGAP {offset} mm,0 mm\r\nDIRECTION 0\r\nCLS\r\nSHIFT 0\r\nOFFSET 0\r\n";
        }

        private string GetHeaderDescriptionWithCodepage(int width, int height, int offset)
        {
            // Used when a codepage is mandatory; it adds CODEPAGE and REFERENCE 0,0 instead of
            // SHIFT and OFFSET.
            return string.Format("SIZE {0} mm,{1} mm\r\nGAP {2} mm,0 mm\r\nDIRECTION 0\r\nCODEPAGE {3}\r\nREFERENCE 0,0\r\nCLS\r\n", width, height, offset, GetCodepage());
        }

        private string GetCodepage()
        {
            // Non-UTF-8 encodings are sent as their numeric code page, formatted with the
            // invariant culture so no culture-specific digits or separators are used; UTF-8 is
            // sent by name.
            if (encoding.CodePage != System.Text.Encoding.UTF8.CodePage)
            {
                return encoding.CodePage.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                return "UTF-8";
            }
        }

        private string GetBaseTextCommand(int x, int y, string font, ushort size, int angle, int scaleX, int scaleY, string text)
        {
            // Default variant: the font family goes inside quotes.
            return string.Format("TEXT {0},{1},\"{2}\",{3},{4},{5},\"{6}\"\r\n", x, y, font, angle, scaleX, scaleY, text);
        }

        private string GetSpecificTextCommand_WithoutFontFamilyEscaping(int x, int y, string font, ushort size, int angle, int scaleX, int scaleY, string text)
        {
            // Same as the default but with the font family left unquoted.
            return string.Format("TEXT {0},{1},{2},{3},{4},{5},\"{6}\"\r\n", x, y, font, angle, scaleX, scaleY, text);
        }

        private string GetSpecificTextCommand_FontScaling(int x, int y, string font, ushort size, int angle, int scaleX, int scaleY, string text)
        {
            // The {2} placeholder is never used, so the font argument is dropped and font "0" is
            // always sent. Size times scale becomes the multipliers, so size 3 with scale 2 sends
            // 6,6.
            return string.Format("TEXT {0},{1},\"0\",{3},{4},{5},\"{6}\"\r\n", x, y, font, angle, size * scaleX, size * scaleY, text);
        }

        private string GetBaseBarcodeCommand(int x, int y, string type, int height, bool barcodeVisibility, string angle, string value)
        {
            // When visible, the human-readable field is 2; the last two fixed fields are 2,2.
            return string.Format("BARCODE {0},{1},\"{2}\",{3},{4},{5},2,2,\"{6}\"\r\n", x, y, type, height, barcodeVisibility ? 2 : 0, angle, value);
        }

        private string GetSpecificBarcodeCommand(int x, int y, string type, int height, bool barcodeVisibility, string angle, string value)
        {
            // Identical to the base command except the visible human-readable field is 1. This
            // variant is bound when the
            // TSPL_CenterAlignmentOfHumanReadableBarcodeValueNotSupported flag is set.
            return string.Format("BARCODE {0},{1},\"{2}\",{3},{4},{5},2,2,\"{6}\"\r\n", x, y, type, height, barcodeVisibility ? 1 : 0, angle, value);
        }

        /// <summary>
        /// Estimates the symbol's cell count from data length by thresholds: 20 characters gives
        /// 15, 21 gives 19, and 200 or more gives 31.
        /// </summary>
        private int GetNumberOfCellsForAztec(string data)
        {
            if (data.Length < 21)
            {
                return 15;
            }
            else if (data.Length < 51)
            {
                return 19;
            }
            else if (data.Length < 100)
            {
                return 23;
            }
            else if (data.Length < 200)
            {
                return 27;
            }
            else
            {
                return 31;
            }
        }

        /// <summary>
        /// Same idea for QR: up to 20 characters gives 21 cells, 21 to 50 gives 25, and 121 or more
        /// gives 37.
        /// </summary>
        private int GetNumberOfCellsForQRCode(string data)
        {
            if (data.Length < 21)
            {
                return 21;
            }
            else if (data.Length < 51)
            {
                return 25;
            }
            else if (data.Length < 81)
            {
                return 29;
            }
            else if (data.Length < 121)
            {
                return 33;
            }
            else
            {
                return 37;
            }
        }

        /// <summary>
        /// Clamps a computed module size to 1..maxNumber, so a zero from a small side still gives
        /// 1.
        /// </summary>
        private int GetNumberOfCells(int calculatedNumber, int maxNumber)
        {
            if (calculatedNumber < 1)
            {
                return 1;
            }
            else if (calculatedNumber > maxNumber)
            {
                return maxNumber;
            }
            else
            {
                return calculatedNumber;
            }
        }
    }
}
