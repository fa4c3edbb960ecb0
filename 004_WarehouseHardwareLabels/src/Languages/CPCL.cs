/*
 * Turns label layouts into CPCL printer commands, built as text and converted to bytes by the base
 * class's ConvertToBytes. GetLabelHeader opens a label with the two resolutions, the label height
 * in dots and the copy count. The element methods each add their own command lines, and
 * GetLabelFooter closes the label with FORM and PRINT. The printer status query is ESC followed by
 * 'h', and GetBitPosition gives the bit in the reply that goes with each printer state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Warehouse.Hardware.Labels.Enums;
using Warehouse.Hardware.Labels.Helpers;
using Warehouse.Hardware.Labels.Interfaces;
using Warehouse.Hardware.Labels.Services.Calculators;

namespace Warehouse.Hardware.Labels.Languages
{
    internal class CPCL : BaseLanguage
    {
        /// <summary>
        /// The base class gets a CPCLTextSizeCalculator built from the horizontal resolution, so
        /// text is measured at the dot density this printer uses.
        /// </summary>
        public CPCL(Encoding encoding, byte languageSpecifications, ushort horizontalResolution, ushort verticalResolution) :
            base(encoding, languageSpecifications, horizontalResolution, verticalResolution, new CPCLTextSizeCalculator(horizontalResolution))
        {
            // These are the barcode types that GetBarcodeElement has a command for.
            SupportedBarcodes =
            [
                EBarcodeTypes.UPC,
                EBarcodeTypes.EAN8,
                EBarcodeTypes.EAN13,
                EBarcodeTypes.Code39,
                EBarcodeTypes.Code93,
                EBarcodeTypes.Code128,
                EBarcodeTypes.Codabar,
                EBarcodeTypes.MSI,
                EBarcodeTypes.QRCode,
                EBarcodeTypes.PDF417,
                EBarcodeTypes.Aztec
            ];
        }

        public override string GetStatesCommand()
        {
            // Character 27 is ESC; the connection check below sends the same query.
            return $"{Convert.ToChar(27)}h";
        }

        /// <summary>
        /// Returns the bit index for a state in the status reply, for example OutOfPaper maps to
        /// bit 1; Unknown and ReadyToPrint return -1 because they have no bit of their own.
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
                    return 0;
                case EPrinterStates.OutOfPaper:
                    return 1;
                case EPrinterStates.LatchOpen:
                    return 2;
                case EPrinterStates.LowBattery:
                    return 3;
                case EPrinterStates.PrinterReset:
                    return 4;
            }

            throw new NotImplementedException();
        }

        public override string GetConnectionStateCommand()
        {
            return $"{Convert.ToChar(27)}h";
        }

        protected override byte[] GetLabelHeader(int width, int height, int offset, int leftMargin, int topMargin, int copies)
        {
            // Header fields are "! 0 hres vres height copies"; the height comes in millimetres and
            // is converted to dots at the vertical resolution, and the copy count is set here
            // rather than in the footer.
            return ConvertToBytes(string.Format("! 0 {0} {1} {2} {3}\r\nSETFF 0\r\nENCODING UTF-8\r\n", horizontalResolution, verticalResolution, SizeMeasureConverter.MmToDots(height, verticalResolution), copies));
        }
        /// <summary>
        /// Always yields exactly one byte array holding the commands for every run in the row; an
        /// empty row yields the bytes of an empty string.
        /// </summary>
        protected override IEnumerable<byte[]> GetTextElement(int x, int y, int offset, ERotations rotation, ITextRow textRow)
        {
            string commands = string.Empty;

            if (textRow.Text.Any())
            {
                var rotationCommand = rotation switch
                {
                    ERotations.Angle_0 => "TEXT",
                    ERotations.Angle_90 => "TEXT90",
                    ERotations.Angle_180 => "TEXT180",
                    ERotations.Angle_270 => "TEXT270",
                    _ => throw new NotImplementedException()
                };

                //TEXT (0 DEGREES)
                //< font name or number > < hor.mag > < ver.mag > < X pos > < Y pos > < data >

                //TEXT90
                //< font name or number > < hor.mag > < ver.mag > < X pos > < Y pos > < data >

                //TEXT180
                //< font name or number > < hor.mag > < ver.mag > < X pos > < Y pos > < data >

                //TEXT270
                //< font name or number > < hor.mag > < ver.mag > < X pos > < Y pos > < data >

                foreach (var rowData in textRow.Text)
                {
                    // The font entry supplies both the printer font family and size and a
                    // magnification factor, which is applied through SETMAG.
                    var font = FontsProvider.GetFont(ELanguageTypes.CPCL, rowData.FontFamily, rowData.FontSize);

                    // Underline, bold and magnification are set explicitly for every run,
                    // including OFF and 0, so a run does not keep the style of the run before it.
                    commands += $"UNDERLINE {(rowData.IsUnderline ? "ON" : "OFF")}\r\n";
                    commands += $"U1 SETBOLD {(rowData.IsBold ? "2" : "0")}\r\n";
                    commands += $"SETMAG {font.Scale} {font.Scale}\r\n";
                    commands += $"{ rotationCommand } {font.Font.PrinterFont.Family} {font.Font.PrinterFont.Size} {x + offset} {y} {rowData.Text}\r\n";

                    // Each run starts where the previous one ended: with x 10, offset 0 and a
                    // first run of width 40, the second run prints at 50; the width is cast to
                    // int, which drops any fraction.
                    offset += (int)rowData.Width;
                }
            }

            yield return ConvertToBytes(commands);
        }
        protected override byte[] GetBarcodeElement(EBarcodeTypes type, int x, int y, int width, int height, string data, bool barcodeVisibility, EOrientations orientation)
        {
            // VBARCODE rotates the barcode, and it is used as the prefix for both the linear and
            // the 2D commands.
            var orientationCommand = orientation switch
            {
                EOrientations.Horizontal => "BARCODE",
                EOrientations.Vertical => "VBARCODE",
                _ => throw new NotImplementedException()
            };

            // BARCODE
            //< type > 
            //[ UPCE or UPC - E ]
            //[ UPCA or UPC - A ]
            //[ EAN8 or EAN - 8 ]
            //[ EAN13 or EAN - 13 ]
            //[ 39 ]
            //[ 93 ]
            //[ 128 ]
            //[ CODA or CODABAR ]
            //[ MSI ]

            // BARCODE
            //< type > [ 3 - 15 ] [ 3 - 15 ] [ narrow ] [ wide ] [ height ] [ X pos ]
            //[ Y pos ] [ data ]

            var barcodeTypeCommand = type switch
            {
                EBarcodeTypes.UPC => "UPCA",
                EBarcodeTypes.EAN8 => "EAN8",
                EBarcodeTypes.EAN13 => "EAN13",
                EBarcodeTypes.Code39 => "39",
                EBarcodeTypes.Code93 => "93",
                EBarcodeTypes.Code128 => "128",
                EBarcodeTypes.Codabar => "CODABAR",
                EBarcodeTypes.MSI => "MSI",
                EBarcodeTypes.QRCode => $"{orientationCommand} QR {x} {y} M 2 U 10\r\nMA,{data}\r\nENDQR\r\n",
                EBarcodeTypes.PDF417 => $"{orientationCommand} PDF-417 {x} {y} XD 3 YD 12 C 3 S 2 {data} \r\nENDPDF\r\n",
                //https://labelary.com/tips/barcodes/aztec
                EBarcodeTypes.Aztec => $"{orientationCommand} AZTEC {x} {y} XD 7 EC 47 {data} \r\nENDAZTEC\r\n",
                _ => throw new NotImplementedException()
            };

            // For QR, PDF417 and Aztec the switch already produced the full multi-line block
            // including its END line, so height and text visibility are not applied.
            if (type.IsOneOf(EBarcodeTypes.QRCode, EBarcodeTypes.PDF417, EBarcodeTypes.Aztec))
            {
                return ConvertToBytes(barcodeTypeCommand);
            }

            // Linear barcodes use narrow 1 and wide 1, for example horizontal Code128, height 50
            // at (10,20) with data ABC gives "BARCODE 128 1 1 50 10 20 ABC"; BARCODE-TEXT OFF is
            // added first only when the text is hidden.
            return ConvertToBytes($"{(barcodeVisibility ? string.Empty : $"BARCODE-TEXT OFF\r\n")}{orientationCommand} {barcodeTypeCommand} 1 1 {height} {x} {y} {data}\r\n");
        }
        protected override byte[] GetLineElement(int x0, int y0, int x1, int y1, int thickness)
        {
            return ConvertToBytes($"LINE {x0} {y0} {x1} {y1} {thickness}\r\n");
        }
        protected override byte[] GetBoxElement(int x, int y, int width, int height, int thickness)
        {
            // BOX takes two corners, so width and height become the far corner: x 10, width 100
            // gives 10 to 110.
            return ConvertToBytes($"BOX {x} {y} {x + width} {y + height} {thickness}\r\n");
        }
        protected override byte[] GetCircleElement(int x, int y, int diameter, double thickness)
        {
            // Turns the top-left corner and diameter into a centre and radius using integer
            // division: diameter 25 at (0,0) gives centre (12,12) and radius 12.
            return ConvertToBytes($"CIRCLE {(x + diameter / 2)} {(y + diameter / 2)} {diameter / 2} {thickness} \r\n");
        }
        protected override byte[] GetLabelFooter(int copies)
        {
            // FORM followed by PRINT ends the label; copies is not used here because the header
            // already holds the copy count.
            return ConvertToBytes("FORM\r\nPRINT\r\n");
        }
    }
}
