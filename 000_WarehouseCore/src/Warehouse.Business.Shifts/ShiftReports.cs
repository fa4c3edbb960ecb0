/*
 * Builds the report lines of a cash shift and lays any report lines out as fixed-width text. Build
 * checks the report name, writes a title line and, when there is a shift, a head naming it, then
 * hands off to one of three section builders. The closing and movements sections use the detail
 * rows and totals the caller passes in, while the counts section reads the counts back from the
 * shift's own details JSON through ShiftMath. ToText then turns the key/value lines into text,
 * with values aligned to the right and long labels or values wrapped.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Warehouse.Business.Entities;
using Warehouse.Data;

namespace Warehouse.Business.Shifts
{
    /// <summary>The papers of a cash shift (closing, movements, counts) as report lines, and any report as printable text.</summary>
    public static class ShiftReports
    {
        /// <summary>
        /// These are the names Build accepts; Title returns any other name unchanged rather than
        /// failing.
        /// </summary>
        public const string Closing = "closing";
        public const string Movements = "movements";
        public const string Counts = "counts";

        /// <summary>The papers a shift has, in the order they are offered.</summary>
        public static readonly IReadOnlyList<string> All = new[] { Closing, Movements, Counts };

        /// <summary>The heading of a paper, as a list of papers shows it.</summary>
        public static string Title(string name) => name switch
        {
            Closing => Translator.GetString("Shift closing"),
            Movements => Translator.GetString("Shift movements"),
            Counts => Translator.GetString("Cash counts"),
            _ => name
        };

        /// <summary>One paper of the shift from its movements and figures, under a head naming the shift.</summary>
        public static List<ReportLine> Build(string name, Shift shift, List<ShiftDetailRow> details, ShiftTotals totals)
        {
            // An unknown name throws before any line is built.
            if (name != Closing && name != Movements && name != Counts)
                throw new ArgumentOutOfRangeException(nameof(name), name, "Unknown shift report");

            // The title line comes first even when there is no shift, so the caller always gets a
            // heading.
            var lines = new List<ReportLine> { Row(Title(name), string.Empty) };
            if (shift == null)
            {
                lines.Add(Row(Translator.GetString("There is no shift."), string.Empty));
                return lines;
            }

            Head(lines, shift);
            lines.Add(Row(string.Empty, string.Empty));
            // Null rows or totals count as no movements and zero figures, so a section still
            // prints.
            var rows = details ?? new List<ShiftDetailRow>();
            var figures = totals ?? new ShiftTotals();
            if (name == Closing)
                ClosingLines(lines, shift, rows, figures);
            else if (name == Movements)
                MovementLines(lines, rows, figures);
            else
                CountLines(lines, ShiftMath.ParseDetails(shift.Details));
            return lines;
        }

        static void Head(List<ReportLine> lines, Shift shift)
        {
            var provider = BusinessDomain.DataAccessProvider;
            lines.Add(Row(Translator.GetString("Shift No."), shift.Id.ToString(CultureInfo.InvariantCulture)));
            // Names are looked up only when a database is connected; a lookup returning null also
            // leaves the value blank.
            lines.Add(Row(Translator.GetString("Location:"), provider == null ? string.Empty : Location.GetById(shift.LocationId)?.Name ?? string.Empty));
            lines.Add(Row(Translator.GetString("User:"), provider == null ? string.Empty : User.GetById(shift.UserId)?.Name ?? string.Empty));
            lines.Add(Row(Translator.GetString("Opened:"), When(shift.DateTimeOpen)));
            lines.Add(Row(Translator.GetString("Closed:"), shift.IsClosed ? When(shift.DateTimeClose) : Translator.GetString("still open")));
        }

        static void ClosingLines(List<ReportLine> lines, Shift shift, List<ShiftDetailRow> rows, ShiftTotals totals)
        {
            lines.Add(Row(Translator.GetString("Opening"), Money(totals.Open)));
            lines.Add(Row(Translator.GetString("Income"), Money(totals.Income)));
            lines.Add(Row(Translator.GetString("Expense"), Money(totals.Expense)));
            lines.Add(Row(Translator.GetString("Movements"), Signed(totals.Movements)));
            lines.Add(Row(Translator.GetString("Expected in the till"), Money(totals.Expected)));
            // Final, withdrawal and difference belong to a closing count, so an open shift shows
            // only the expected sum.
            if (shift.IsClosed)
            {
                lines.Add(Row(Translator.GetString("Left in the till"), Money(totals.Final)));
                lines.Add(Row(Translator.GetString("Taken out"), Money(totals.Withdrawal)));
                lines.Add(Row(Translator.GetString("Difference"), Signed(totals.Diff)));
            }

            if (rows.Count == 0)
                return;
            lines.Add(Row(string.Empty, string.Empty));
            lines.Add(Row(Translator.GetString("By type"), string.Empty));
            // Rows are grouped by their label, so two types with the same name merge into one
            // line. For example, two "Sale" rows of 10 and 5.5 give "  Sale (2)" with "+15.50".
            foreach (var type in rows.GroupBy(TypeLabel).OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase))
                lines.Add(Row("  " + type.Key + " (" + type.Count() + ")", Signed(type.Sum(r => r.Amount))));
        }

        static void MovementLines(List<ReportLine> lines, List<ShiftDetailRow> rows, ShiftTotals totals)
        {
            // With no rows, the message stands in for the list, but the income and expense totals
            // below are still added.
            if (rows.Count == 0)
                lines.Add(Row(Translator.GetString("No movements."), string.Empty));
            // The cash book id breaks ties between movements at the same moment, so the order
            // stays the same on every print.
            foreach (var row in rows.OrderBy(r => r.Date).ThenBy(r => r.CashbookId))
            {
                var text = row.Date.ToString("HH:mm", CultureInfo.InvariantCulture) + " " + TypeLabel(row);
                if (!string.IsNullOrWhiteSpace(row.Description))
                    text += ": " + row.Description.Trim();
                lines.Add(Row(text, Signed(row.Amount)));
            }

            lines.Add(Row(string.Empty, string.Empty));
            lines.Add(Row(Translator.GetString("Income"), Money(totals.Income)));
            lines.Add(Row(Translator.GetString("Expense"), Money(totals.Expense)));
            lines.Add(Row(Translator.GetString("Movements"), Signed(totals.Movements)));
        }

        static void CountLines(List<ReportLine> lines, ShiftCounts counts)
        {
            // Only counts that are all null get this message. An empty list still gets its section
            // heading and a total of 0.00.
            if (counts.Open == null && counts.Final == null && counts.Withdrawal == null)
            {
                lines.Add(Row(Translator.GetString("No counts were kept."), string.Empty));
                return;
            }

            CountSection(lines, Translator.GetString("Opening count"), counts.Open);
            CountSection(lines, Translator.GetString("Left in the till"), counts.Final);
            CountSection(lines, Translator.GetString("Taken out"), counts.Withdrawal);
        }

        static void CountSection(List<ReportLine> lines, string title, List<CurrencyCount> counts)
        {
            if (counts == null)
                return;
            // A blank separator is added only when the line before is not already blank, so the
            // first section does not get two blank lines after the head.
            if (lines[^1].Key.Length > 0 || lines[^1].Value.Length > 0)
                lines.Add(Row(string.Empty, string.Empty));
            lines.Add(Row(title, string.Empty));
            foreach (var count in counts.Where(c => c != null))
            {
                lines.Add(Row("  " + count.Name, Money(count.Total)));
                // Denominations counted zero times are left out, and the largest is listed first.
                var pieces = (count.Pieces ?? new Dictionary<double, int>()).Where(p => p.Value != 0).OrderByDescending(p => p.Key).ToList();
                foreach (var piece in pieces)
                    lines.Add(Row("    " + piece.Key.ToString("0.##", CultureInfo.InvariantCulture) + " x " + piece.Value, Money(piece.Key * piece.Value)));
                // The loose amount gets its own line only beside pieces; without pieces the
                // currency total is that amount already.
                if (pieces.Count > 0 && Math.Abs(count.Amount) > 0.00001)
                    lines.Add(Row("    " + Translator.GetString("without pieces"), Money(count.Amount)));
                // As in ShiftMath.BaseTotal, a rate of zero or less counts as 1. For 100 counted
                // at rate 1.95583, this line reads "at rate 1.9558" with 195.58.
                var rate = count.Rate > 0 ? count.Rate : 1;
                if (Math.Abs(rate - 1) > Number.Epsilon)
                    lines.Add(Row("    " + Translator.GetString("at rate") + " " + rate.ToString("0.####", CultureInfo.InvariantCulture), Money(count.Total * rate)));
            }

            // The section total is in the base currency, summed over every currency of the
            // section.
            lines.Add(Row(Translator.GetString("Total"), Money(ShiftMath.BaseTotal(counts))));
        }

        /// <summary>The lines as plain text of that width: labels left, values right, long ones wrapped.</summary>
        public static string ToText(IEnumerable<ReportLine> lines, int width)
        {
            // Widths below 16 are raised to 16.
            width = Math.Max(width, 16);
            var text = new StringBuilder();
            foreach (var line in lines ?? Enumerable.Empty<ReportLine>())
            {
                if (line == null)
                    continue;
                // The label is wrapped first. The value then joins its last line when there is
                // room for a space and the value; otherwise it goes on lines of its own, aligned
                // to the right. At width 20, "Income" (6) and "15.50" (5) need 12, so they share
                // one line of 20 characters.
                var parts = Wrap((line.Key ?? string.Empty).TrimEnd(), width);
                var value = (line.Value ?? string.Empty).Trim();
                if (value.Length > 0)
                {
                    var last = parts[^1];
                    // A blank label leaves a single empty part from Wrap, so the value stands
                    // alone on the line, aligned to the right.
                    if (last.Trim().Length == 0)
                        parts[^1] = value.PadLeft(width);
                    else if (last.Length + 1 + value.Length <= width)
                        parts[^1] = last + value.PadLeft(width - last.Length);
                    else
                        parts.AddRange(Wrap(value, width).Select(v => v.PadLeft(width)));
                }

                foreach (var part in parts)
                    text.Append(part).Append('\n');
            }
            return text.ToString();
        }

        static List<string> Wrap(string text, int width)
        {
            var parts = new List<string>();
            var rest = text;
            while (rest.Length > width)
            {
                // Leading spaces are kept, and a cut inside them is not allowed. A label with no
                // usable space is cut hard at the width.
                var indent = rest.Length - rest.TrimStart().Length;
                // The search starts at index width, so a space right after a full-width piece
                // still counts, and rest[..cut] never exceeds the width.
                var cut = rest.LastIndexOf(' ', width);
                if (cut <= indent)
                    cut = width;
                parts.Add(rest[..cut].TrimEnd());
                rest = rest[cut..].TrimStart();
            }
            // An empty text still yields one empty part, so callers can always use parts[^1].
            if (rest.Length > 0 || parts.Count == 0)
                parts.Add(rest);
            return parts;
        }

        /// <summary>The name of the movement's type, or its base kind when it has none.</summary>
        static string TypeLabel(ShiftDetailRow row) => !string.IsNullOrWhiteSpace(row.TypeName)
            ? row.TypeName.Trim()
            : Translator.GetString(Regex.Replace(((TurnoverType)row.Opertype).ToString(), "(?<=[a-z])(?=[A-Z])", " "));

        static ReportLine Row(string key, string value) => new ReportLine { Key = key, Value = value };

        /// <summary>
        /// This uses a fixed format and the invariant culture, unlike
        /// BusinessDomain.GetFormattedDateTime, so printed papers do not follow the date format
        /// setting.
        /// </summary>
        static string When(DateTime date) => date.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);

        // Rounded first, and + 0 so that a minus zero prints as 0.00.
        static string Money(double value) => (Math.Round(value, 2) + 0d).ToString("N2", CultureInfo.InvariantCulture);

        /// <summary>
        /// The plus sign depends on the rounded value, so 0.004 prints as 0.00 with no sign.
        /// Negative values take their minus from Money.
        /// </summary>
        static string Signed(double value) => (Math.Round(value, 2) > 0 ? "+" : string.Empty) + Money(value);
    }
}
