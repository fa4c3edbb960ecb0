using System;
using System.Collections.Generic;
using System.Linq;
using Warehouse.Data;
using Warehouse.Business.Devices;
using Warehouse.Business.Labels;
using Warehouse.Business;
using Warehouse.Hardware.Drivers;
using Warehouse.Hardware.Labels;
using Warehouse.Hardware.Labels.Enums;
using Warehouse.Hardware.Labels.Interfaces;

namespace Warehouse.Hardware.Peldevio.Printers.Labels
{
    ///<summary>
    /// Driver for a plain ESC/POS thermal printer used as a label printer.
    ///
    /// The printer prints one line after another, so the label's elements are sorted by
    /// their position into rows, printed in that order, and the paper is then fed on to
    /// where the next label begins.
    ///
    /// Rows with two or more elements are printed into the same line, with two spaces
    /// between them.
    ///</summary>
    public abstract class GenericESCPOSLabel<TCon> : EscPOSPrinter<TCon>, IBarcodePrinterController where TCon : DeviceConnector, new()
    {
        /// ESC @
        private static readonly byte[] ResetPrinter = { 0x1B, 0x40 };

        /// Dots to the mm used for ESC J, ESC 3 and GS h.
        private const double DotsPerMm = 8;

        /// How far apart, going down a label, two elements' Ys can be and still be printed
        /// on the same line.
        private const double RowGroupToleranceMm = 2.0;

        /// Elements with a FontSize at or above this are printed double width and height.
        private const double LargeFontThreshold = 14;

        protected GenericESCPOSLabel()
        {
            SetEncoding(1252);
        }

        public override List<DeviceCommands> SupportedCommands => new() { DeviceCommands.PrintLabel };

        public override SerializableDictionary<string, object> GetAttributes()
        {
            var attributes = new SerializableDictionary<string, object>();
            attributes.Add("REQUIRES_LICENSE", false);
            return attributes;
        }

        public override DeviceInfo[] GetSupportedDevices()
        {
            return new DeviceInfo[] { new DeviceInfo("ESC/POS", Translator.GetString("Generic (continuous roll, or die-cut if the printer's own gap sensor is calibrated)")) };
        }

        public IEnumerable<LabelPrintWarning> PrintLabel(LabelDefinition label, int gap, int copies)
        {
            var warnings = new List<LabelPrintWarning>();
            // A null label or element list sends nothing to the printer, not even a feed.
            if (label?.Elements == null)
                return warnings;

            var rows = SequentialRows(label.Elements, warnings);
            // A copies value of zero or less still prints one label.
            for (int printed = 0; printed < Math.Max(copies, 1); printed++)
            {
                // Reset at the start of each copy, so no mode from before is left set.
                SendMessage(ResetPrinter);
                double consumed = PrintRows(rows, warnings);
                // Feeds the rest of the label plus the gap. If the printed rows ran past that
                // point, nothing is fed. Example: height 50, gap 3, consumed 40 gives 13 mm, or
                // 104 dots.
                Feed(Math.Max(label.Height + gap - consumed, 0));
            }
            return warnings;
        }

        /// Prints the rows in printed order, each at the height it occupies (at least its
        /// own height); returns the height of everything printed, which is where the gap
        /// is measured from.
        private double PrintRows(List<List<LabelElement>> rows, List<LabelPrintWarning> warnings)
        {
            // With no rows, 0 is returned, and the caller still feeds the full label height plus
            // the gap, so a blank label keeps later labels aligned.
            if (rows.Count == 0)
                return 0;

            // Printing starts with a feed down to the first row's Y, so position is counted from
            // the label's top edge.
            double consumed = rows[0][0].Y;
            Feed(Math.Max(consumed, 0));

            for (int row = 0; row < rows.Count; row++)
            {
                var rowElements = rows[row];
                double rowHeight = rowElements.Max(e => e.Height);
                // The row advances to where the next row starts, but never less than its own
                // tallest element, so overlapping rows push later ones down. The last row advances
                // by its height alone. Example: a row at Y=10 with height 4 and the next at Y=12
                // advances max(2, 4) = 4 mm.
                double advance = Math.Max((row + 1 < rows.Count ? rows[row + 1][0].Y : rowElements[0].Y + rowHeight) - rowElements[0].Y, rowHeight);
                PrintRow(rowElements, advance, warnings);
                consumed = rowElements[0].Y + advance;
            }
            return consumed;
        }

        /// Whether the element is a barcode.
        private static bool IsBarcode(LabelElement element)
            => String.Equals(element.Type, "barcode", StringComparison.OrdinalIgnoreCase);

        /// The elements that can be printed one line after another, grouped into rows, with a
        /// warning instead for anything that can't: an unsupported type, a rotation, or
        /// anything sharing a line with a barcode.
        private static List<List<LabelElement>> SequentialRows(IEnumerable<LabelElement> elements, List<LabelPrintWarning> warnings)
        {
            var kept = new List<LabelElement>();
            // Nulls are dropped. Sorting by Y then X means elements on a shared line print left to
            // right.
            foreach (var element in elements.Where(e => e != null).OrderBy(e => e.Y).ThenBy(e => e.X))
            {
                // The type is trimmed and lowercased before checking, so "Text " or "PRICE" is
                // still accepted.
                var type = (element.Type ?? String.Empty).Trim().ToLowerInvariant();
                bool isText = type == "text" || type == "field" || type == "price" || type == "barcode";
                if (!isText || element.Rotation != 0)
                    warnings.Add(new LabelPrintWarning("UnsupportedElementType", "A '" + element.Type + "' element (or one that is rotated) cannot be drawn by a printer that only prints one line after another."));
                else
                    kept.Add(element);
            }

            var rows = new List<List<LabelElement>>();
            foreach (var element in kept)
            {
                var last = rows.Count > 0 ? rows[rows.Count - 1] : null;
                // Distance is measured to the row's first element, not the last one added, so a
                // chain of elements 1.5 mm apart cannot stretch a row beyond 2 mm.
                bool sameLine = last != null && Math.Abs(element.Y - last[0].Y) <= RowGroupToleranceMm;

                // A barcode needs a row of its own: an element that would share a line with
                // one is skipped with a warning.
                if (sameLine && (IsBarcode(element) || last!.Any(IsBarcode)))
                {
                    warnings.Add(new LabelPrintWarning("UnsupportedElementPosition", "A barcode cannot share a printed line with anything else: this printer draws one row after another, and a barcode is its own row."));
                    continue;
                }

                if (sameLine)
                    last!.Add(element);
                else
                    rows.Add(new List<LabelElement> { element });
            }
            return rows;
        }

        /// One row of the label; two or more elements are printed on the same line,
        /// separated by two spaces.
        private void PrintRow(List<LabelElement> row, double advanceMm, List<LabelPrintWarning> warnings)
        {
            // Because SequentialRows never puts a barcode in a row with anything else, a barcode
            // row always has exactly one element.
            if (row.Count == 1 && IsBarcode(row[0]))
            {
                PrintBarcodeRow(row[0], advanceMm, warnings);
                return;
            }

            SendMessage(Align(row[0].Align)); // one alignment for the whole row, from its left element's
            SendMessage(LineSpacing(advanceMm));

            for (int index = 0; index < row.Count; index++)
            {
                var element = row[index];
                bool large = element.FontSize >= LargeFontThreshold;

                SendMessage(PrintMode(element.Bold, doubleWidth: large, doubleHeight: large));

                string prefix = index == 0 ? String.Empty : "  ";
                // Only the last element ends the line, so the whole row prints as one line, spaced
                // by the ESC 3 height set above.
                string suffix = index == row.Count - 1 ? "\n" : String.Empty;
                SendMessage(GetTextBytes(prefix + (element.Text ?? String.Empty) + suffix));
            }
        }

        /// A barcode on a row of its own. Only Code128 is drawn; an empty value, another
        /// symbology or a value too long for the command is skipped with a warning, and its
        /// row is left blank.
        private void PrintBarcodeRow(LabelElement element, double advanceMm, List<LabelPrintWarning> warnings)
        {
            if (String.IsNullOrWhiteSpace(element.Text))
            {
                warnings.Add(new LabelPrintWarning("UnsupportedElementValue", "A barcode element had no value to draw."));
                // Blank feeds on skipped barcodes keep the rows below at their own heights.
                Feed(advanceMm);
                return;
            }

            if (element.Symbology != Symbology.Code128)
            {
                warnings.Add(new LabelPrintWarning("UnsupportedBarcodeType", "This printer only draws Code128 barcodes; " + element.Symbology + " was asked for."));
                Feed(advanceMm);
                return;
            }

            byte[] data = GetTextBytes(element.Text);
            // The 2 counts the "{B" prefix added in Code128. The whole payload has to fit the
            // command's single length byte.
            if (data.Length + 2 > 255) // the command's counts byte
            {
                warnings.Add(new LabelPrintWarning("UnsupportedElementValue", "The barcode's value is too long for this printer's barcode command."));
                Feed(advanceMm);
                return;
            }

            // The bars are made as tall as the row's advance. DotsClamped keeps this within 1..255
            // dots, at most about 31.9 mm.
            SendMessage(BarcodeHeight(advanceMm));
            SendMessage(HumanReadablePosition(element.ShowText));
            SendMessage(Code128(data));
        }

        /// ESC J n: feeds the paper, rounded to the dot, at most 255 dots a command.
        private void Feed(double mm)
        {
            // ESC J takes one byte, so longer feeds are split. Example: 40 mm is 320 dots, sent as
            // 255 then 65.
            int totalDots = (int)Math.Round(Math.Max(mm, 0) * DotsPerMm);
            while (totalDots > 0)
            {
                int chunk = Math.Min(totalDots, 255);
                SendMessage(new byte[] { 0x1B, (byte)'J', (byte)chunk });
                totalDots -= chunk;
            }
        }

        /// `align` is left/center/right
        private static byte[] Align(string? align)
        {
            byte mode = (align ?? String.Empty).Trim().ToLowerInvariant() switch
            {
                "center" => 1,
                "right" => 2,
                _ => 0,
            };
            return new byte[] { 0x1B, (byte)'a', mode };
        }

        private static byte[] PrintMode(bool bold, bool doubleWidth, bool doubleHeight)
        {
            byte mode = 0;
            if (bold) mode |= 0x08; // emphasized
            if (doubleHeight) mode |= 0x10;
            if (doubleWidth) mode |= 0x20;
            return new byte[] { 0x1B, (byte)'!', mode };
        }

        /// GS H n: whether a barcode's own value is printed with the bars (2 = below, 0 = not)
        private static byte[] HumanReadablePosition(bool show)
            => new byte[] { 0x1D, (byte)'H', (byte)(show ? 2 : 0) };

        /// ESC 3 n: next lines' height, in the printer's own dots (0..255)
        private static byte[] LineSpacing(double mm)
            => new byte[] { 0x1B, (byte)'3', DotsClamped(mm) };

        /// GS h n: the barcode's own height, same dots as LineSpacing above
        private static byte[] BarcodeHeight(double mm)
            => new byte[] { 0x1D, (byte)'h', DotsClamped(mm, min: 1) };

        /// <summary>
        /// Negative lengths become 0 dots, and anything past 255 dots is capped at 255.
        /// </summary>
        private static byte DotsClamped(double mm, int min = 0)
            => (byte)Math.Clamp((int)Math.Round(Math.Max(mm, 0) * DotsPerMm), min, 255);

        /// The data is prefixed with {B, selecting Code Set B.
        private static byte[] Code128(byte[] data)
        {
            // The "{B" prefix counts toward the length byte sent in the command below.
            var payload = new List<byte> { (byte)'{', (byte)'B' };
            payload.AddRange(data);

            // GS k 73 (Code128) n d...d
            var command = new List<byte> { 0x1D, (byte)'k', 73, (byte)payload.Count };
            command.AddRange(payload);
            return command.ToArray();
        }
    }
}
