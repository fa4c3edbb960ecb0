/*
 * Builds each kiosk report as a list of key/value lines for the terminal's location. Each builder
 * starts with Head, then runs SQL through Read or Scalar. Those two helpers add the @location
 * parameter every time, and add @from/@to when a Period is given. Dates are compared through the
 * SQL provider's date expression over a half-open day range. The rows are summed into totals as
 * they are read. ToText and ToCsv turn any of these line lists into printable text or
 * semicolon-separated CSV.
 */
using System.Data;
using System.Globalization;
using System.Text;
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;
using Warehouse.Business.Shifts;
using Warehouse.Data;
using ReportLine = Warehouse.Business.Shifts.ReportLine;

namespace ValtaTro.Kiosk;

public static partial class Reports
{
    /// <summary>A report period, the day range reports are run over.</summary>
    /// <param name="From">The first day, inclusive.</param>
    /// <param name="To">The day after the last one, exclusive.</param>
    public sealed record Period(DateTime From, DateTime To)
    {
        /// <summary>Today only.</summary>
        public static Period Today() => Day(BusinessDomain.Today);

        /// <summary>Yesterday only.</summary>
        public static Period Yesterday() => Day(BusinessDomain.Today.AddDays(-1));

        /// <summary>One day.</summary>
        public static Period Day(DateTime day) => new Period(day.Date, day.Date.AddDays(1));

        /// <summary>Monday of this week up to now.</summary>
        public static Period ThisWeek()
        {
            DateTime today = BusinessDomain.Today;
            // DayOfWeek runs from Sunday as 0 to Saturday as 6, and adding 6 modulo 7 counts days
            // back to Monday. A Wednesday (3) gives 9 % 7 = 2 days back, and a Sunday (0) gives 6.
            int offset = ((int)today.DayOfWeek + 6) % 7;
            // To is tomorrow because the end is exclusive, so today's sales are included.
            return new Period(today.AddDays(-offset), today.AddDays(1));
        }

        /// <summary>This month up to now.</summary>
        public static Period ThisMonth()
        {
            DateTime today = BusinessDomain.Today;
            return new Period(new DateTime(today.Year, today.Month, 1), today.AddDays(1));
        }

        /// <summary>An explicit range.</summary>
        public static Period Between(DateTime first, DateTime last)
        {
            DateTime a = first.Date, b = last.Date;
            // Either argument order is accepted: the earlier day becomes From, and the later day
            // plus one becomes the exclusive To. Both given days are therefore included.
            return a <= b ? new Period(a, b.AddDays(1)) : new Period(b, a.AddDays(1));
        }

        /// <summary>A label for the period, as the report shows it.</summary>
        public string Label()
        {
            // To is exclusive, so the last day shown is the day before it; a one-day period shows
            // a single date instead of a range.
            DateTime last = To.AddDays(-1);
            return last == From
                ? From.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
                : $"{From.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)} – {last.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}";
        }

        internal string FromText => From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        internal string ToText => To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Sales per day: the turnover and the tickets of each day in the period, the
    /// totals, the returns and the takings by payment type.
    /// </summary>
    public static List<ReportLine> SalesByDay(KioskContext context, Period period)
    {
        // Head supplies the title, location and period lines, and the day rows, totals and payment
        // sections follow in order.
        List<ReportLine> lines = Head(Title(SalesByDayName), context, period);
        double total = 0;
        int tickets = 0;
        // Tickets are the distinct Acct values of the day's sale rows; rows whose Sign is 0 are
        // left out here as in every operations query.
        using (IDataReader reader = Read(context, $"""
                SELECT {DateOf("operations.Date")} AS Day, COUNT(DISTINCT operations.Acct), {SaleAmount()}
                FROM operations
                WHERE {InPeriod("operations.Date")} AND operations.ObjectID = @location AND operations.OperType = @sale AND operations.Sign <> 0
                GROUP BY {DateOf("operations.Date")} ORDER BY Day
                """, period, Param("sale", SaleType)))
        {
            while (reader.Read())
            {
                int dayTickets = Convert.ToInt32(reader[1]);
                double amount = Convert.ToDouble(reader[2]);
                tickets += dayTickets;
                total += amount;
                lines.Add(Row(DayLabel(reader[0]) + "  " + string.Format(Translator.GetString("{0} tickets"), dayTickets), Money(amount)));
            }
        }

        // The total and the ticket count come only from the day rows read above, so both are 0
        // when the period has no sales.
        lines.Add(Row(Translator.GetString("Total sales"), Money(total)));
        lines.Add(Row(Translator.GetString("Tickets"), tickets.ToString(CultureInfo.InvariantCulture)));
        // Returns use the same amount expression as sales, but for the return operation type and
        // summed over the whole period.
        double returned = Scalar(context, $"""
                SELECT {SaleAmount()} FROM operations
                WHERE {InPeriod("operations.Date")} AND operations.ObjectID = @location AND operations.OperType = @type AND operations.Sign <> 0
                """, period, Param("type", ReturnType));
        // The line is shown only above a tiny threshold, so a sum that is zero apart from floating
        // residue adds no line. It is printed negated because it reduces the takings.
        if (returned > 0.0001)
        {
            lines.Add(Row(Translator.GetString("Returns"), Money(-returned)));
        }

        lines.Add(Heading(Translator.GetString("By payment type")));
        // Paid payments of both sales and returns are summed as Qtty times Sign per payment type,
        // so the Sign of each payment decides whether it adds to or takes from the total.
        using (IDataReader reader = Read(context, $"""
                SELECT paymenttypes.Name, SUM(payments.Qtty * payments.Sign)
                FROM payments INNER JOIN paymenttypes ON paymenttypes.ID = payments.Type
                WHERE {InPeriod("payments.Date")} AND payments.ObjectID = @location AND payments.Mode = @paid
                  AND payments.OperType IN (@sale, @ret)
                GROUP BY paymenttypes.Name ORDER BY paymenttypes.Name
                """, period,
               Param("paid", PaidMode), Param("sale", SaleType), Param("ret", ReturnType)))
        {
            while (reader.Read())
            {
                lines.Add(Row(reader[0]?.ToString() ?? string.Empty, Money(Convert.ToDouble(reader[1]))));
            }
        }

        return lines;
    }

    /// <summary>
    /// Sales by item and by group over a period, with the cost and the margin of each item.
    /// </summary>
    public static List<ReportLine> SalesByItem(KioskContext context, Period period)
    {
        List<ReportLine> lines = Head(Title(SalesByItemName), context, period);
        double sales = 0, cost = 0;

        lines.Add(Heading(Translator.GetString("By item")));
        // ORDER BY 3 is the third column, the sale amount, so the best-selling items come first
        // and ties are ordered by name.
        using (IDataReader reader = Read(context, $"""
                SELECT goods.Name, SUM(operations.Qtty), {SaleAmount()}, SUM(operations.Qtty * operations.PriceIn), SUM(operations.Qtty * operations.PriceOut)
                FROM operations INNER JOIN goods ON goods.ID = operations.GoodID
                WHERE {InPeriod("operations.Date")} AND operations.ObjectID = @location AND operations.OperType = @sale AND operations.Sign <> 0
                GROUP BY goods.ID, goods.Name ORDER BY 3 DESC, goods.Name
                """, period, Param("sale", SaleType)))
        {
            while (reader.Read())
            {
                double value = Convert.ToDouble(reader[2]);
                double itemCost = Convert.ToDouble(reader[3]);
                sales += value;
                cost += itemCost;
                lines.Add(Row(reader[0]?.ToString() + "  ×" + Quantity(Convert.ToDouble(reader[1])), Money(value)));
                // The margin is PriceOut times quantity minus the cost, whatever the VAT setting,
                // while the value above comes from SaleAmount. With VAT excluded the two can
                // therefore differ by the VAT.
                lines.Add(Row("    " + Translator.GetString("cost") + " " + Money(itemCost), Translator.GetString("margin") + " " + Money(Convert.ToDouble(reader[4]) - itemCost)));
            }
        }

        lines.Add(Heading(Translator.GetString("By group")));
        // Goods are joined to their group through ABS(GroupID), and the LEFT JOIN keeps goods
        // without a matching group, which show as "-".
        using (IDataReader reader = Read(context, $"""
                SELECT goodsgroups.Name, SUM(operations.Qtty), {SaleAmount()}, SUM(operations.Qtty * operations.PriceIn)
                FROM operations INNER JOIN goods ON goods.ID = operations.GoodID
                  LEFT JOIN goodsgroups ON goodsgroups.ID = ABS(goods.GroupID)
                WHERE {InPeriod("operations.Date")} AND operations.ObjectID = @location AND operations.OperType = @sale AND operations.Sign <> 0
                GROUP BY goodsgroups.Name ORDER BY 3 DESC
                """, period, Param("sale", SaleType)))
        {
            while (reader.Read())
            {
                lines.Add(Row((reader[0]?.ToString() ?? "-") + "  ×" + Quantity(Convert.ToDouble(reader[1])), Money(Convert.ToDouble(reader[2]))));
            }
        }

        // Both totals are summed from the item rows only, since the group section adds up the same
        // sales a second time.
        lines.Add(Row(Translator.GetString("Total sales"), Money(sales)));
        lines.Add(Row(Translator.GetString("Cost of goods sold"), Money(cost)));
        return lines;
    }

    /// <summary>Sales split by the counter staff, a till’s “Sales by user” report.</summary>
    public static List<ReportLine> SalesByUser(KioskContext context, Period period)
    {
        List<ReportLine> lines = Head(Title(SalesByUserName), context, period);
        double total = 0;
        // The LEFT JOIN keeps sales whose operator has no users row; they fall into one null-named
        // group and print as "-".
        using (IDataReader reader = Read(context, $"""
                SELECT users.Name, COUNT(DISTINCT operations.Acct), {SaleAmount()}
                FROM operations LEFT JOIN users ON users.ID = operations.OperatorID
                WHERE {InPeriod("operations.Date")} AND operations.ObjectID = @location AND operations.OperType = @sale AND operations.Sign <> 0
                GROUP BY users.Name ORDER BY 3 DESC
                """, period, Param("sale", SaleType)))
        {
            while (reader.Read())
            {
                double value = Convert.ToDouble(reader[2]);
                total += value;
                lines.Add(Row((reader[0]?.ToString() ?? "-") + "  " + string.Format(Translator.GetString("{0} tickets"), Convert.ToInt32(reader[1])), Money(value)));
            }
        }

        lines.Add(Row(Translator.GetString("Total sales"), Money(total)));
        return lines;
    }

    /// <summary>
    /// Stock at cost: the stock on hand at the location, valued at the cost price,
    /// with the check against the minima so a kiosk reports what wants ordering.
    /// </summary>
    public static List<ReportLine> Stock(KioskContext context, int maxItems = 300)
    {
        List<ReportLine> lines = Head(Title(StockName), context, null);
        // The value and item count are separate queries without the LIMIT, so the closing total
        // covers every item even when the list below is cut at maxItems.
        double value = Scalar(context, $"""
                SELECT SUM(store.Qtty * goods.PriceIn) FROM store INNER JOIN goods ON goods.ID = store.GoodID
                WHERE store.ObjectID = @location AND store.Qtty <> 0
                """, null);
        // Scalar returns a double, so the count is cast back to a whole number for the label.
        long itemCount =
            (long)Scalar(context, $"""
                SELECT COUNT(DISTINCT store.GoodID) FROM store WHERE store.ObjectID = @location AND store.Qtty <> 0
                """, null)
            ;
        // maxItems is written into the SQL as an int; by default only the 300 most valuable items
        // at cost are listed.
        using (IDataReader reader = Read(context, $"""
                SELECT goods.Name, SUM(store.Qtty), SUM(store.Qtty * goods.PriceIn)
                FROM store INNER JOIN goods ON goods.ID = store.GoodID
                WHERE store.ObjectID = @location AND store.Qtty <> 0
                GROUP BY goods.ID, goods.Name ORDER BY 3 DESC, goods.Name LIMIT {maxItems}
                """, null))
        {
            while (reader.Read())
            {
                lines.Add(Row(reader[0]?.ToString() + "  ×" + Quantity(Convert.ToDouble(reader[1])), Money(Convert.ToDouble(reader[2]))));
            }
        }

        lines.Add(Row(string.Format(Translator.GetString("Stock at cost ({0} items)"), itemCount), Money(value)));

        List<ReportLine> under = new List<ReportLine>();
        // The location is tested in the ON clause rather than in WHERE so that goods with no store
        // row at this location still appear with stock 0. In WHERE, the null store columns would
        // drop those goods.
        using (IDataReader reader = Read(context, $"""
                SELECT goods.Name, IFNULL(SUM(store.Qtty), 0), goods.MinQtty
                FROM goods LEFT JOIN store ON store.GoodID = goods.ID AND store.ObjectID = @location
                WHERE goods.MinQtty > 0 AND goods.Deleted <> -1
                GROUP BY goods.ID, goods.Name, goods.MinQtty
                HAVING IFNULL(SUM(store.Qtty), 0) < goods.MinQtty
                ORDER BY goods.Name
                """, null))
        {
            while (reader.Read())
            {
                // The value reads as stock / minimum, e.g. "2 / 10".
                under.Add(Row(reader[0]?.ToString() ?? string.Empty,
                    Quantity(Convert.ToDouble(reader[1])) + " / " + Quantity(Convert.ToDouble(reader[2]))));
            }
        }

        // Rows are collected first so the heading is added only when at least one item is under
        // its minimum.
        if (under.Count > 0)
        {
            lines.Add(Heading(Translator.GetString("Under the minimum (stock / minimum)")));
            lines.AddRange(under);
        }

        return lines;
    }

    /// <summary>Stock bought in over a period, and what is owed to suppliers for all time.</summary>
    public static List<ReportLine> Purchases(KioskContext context, Period period)
    {
        List<ReportLine> lines = Head(Title(PurchasesName), context, period);
        double total = 0;
        // Purchase documents are counted as distinct Acct values per day and valued at PriceIn.
        using (IDataReader reader = Read(context, $"""
                SELECT {DateOf("operations.Date")} AS Day, COUNT(DISTINCT operations.Acct), SUM(operations.Qtty * operations.PriceIn)
                FROM operations
                WHERE {InPeriod("operations.Date")} AND operations.ObjectID = @location AND operations.OperType = @purchase AND operations.Sign <> 0
                GROUP BY {DateOf("operations.Date")} ORDER BY Day
                """, period, Param("purchase", PurchaseType)))
        {
            while (reader.Read())
            {
                double value = Convert.ToDouble(reader[2]);
                total += value;
                lines.Add(Row(DayLabel(reader[0]) + "  " + string.Format(Translator.GetString("{0} purchases"), Convert.ToInt32(reader[1])), Money(value)));
            }
        }

        lines.Add(Row(Translator.GetString("Total purchases"), Money(total)));

        lines.Add(Heading(Translator.GetString("By supplier")));
        using (IDataReader reader = Read(context, $"""
                SELECT partners.Company, SUM(operations.Qtty * operations.PriceIn)
                FROM operations INNER JOIN partners ON partners.ID = operations.PartnerID
                WHERE {InPeriod("operations.Date")} AND operations.ObjectID = @location AND operations.OperType = @purchase AND operations.Sign <> 0
                GROUP BY partners.Company ORDER BY 2 DESC
                """, period, Param("purchase", PurchaseType)))
        {
            while (reader.Read())
            {
                lines.Add(Row(reader[0]?.ToString() ?? string.Empty, Money(Convert.ToDouble(reader[1]))));
            }
        }

        // What is owed: the debt of a supplier is negative while we owe.
        List<ReportLine> owed = new List<ReportLine>();
        double totalOwed = 0;
        // This query has no period, so suppliers come from purchases at this location for all
        // time. It is a raw string rather than an interpolated one because it needs no dialect
        // expressions.
        using (IDataReader reader = Read(context, """
                SELECT DISTINCT partners.ID, partners.Company
                FROM operations INNER JOIN partners ON partners.ID = operations.PartnerID
                WHERE operations.ObjectID = @location AND operations.OperType = @purchase
                ORDER BY partners.Company
                """, null, Param("purchase", PurchaseType)))
        {
            List<(long Id, string Name)> suppliers = new List<(long Id, string Name)>();
            while (reader.Read())
            {
                suppliers.Add((Convert.ToInt64(reader[0]), reader[1]?.ToString() ?? string.Empty));
            }

            // All supplier ids are read into a list and the reader is closed before the
            // per-supplier debt lookups, so no lookup runs while this reader is still open.
            reader.Close();
            foreach ((long id, string name) in suppliers)
            {
                double debt = Warehouse.Business.Entities.Partner.GetDebt(id);
                // Only debts below a small negative threshold count as owed; the sign is flipped
                // so a debt of -150 prints and totals as 150.00.
                if (debt < -0.0001)
                {
                    totalOwed += -debt;
                    owed.Add(Row(name, Money(-debt)));
                }
            }
        }

        lines.Add(Heading(Translator.GetString("Owed to suppliers")));
        lines.AddRange(owed);
        // The total owed is always printed, as 0.00 when no supplier is owed anything.
        lines.Add(Row(Translator.GetString("Total owed"), Money(totalOwed)));

        return lines;
    }

    /// <summary>Waste and stock takings over a period, at cost.</summary>
    public static List<ReportLine> Adjustments(KioskContext context, Period period)
    {
        List<ReportLine> lines = Head(Title(AdjustmentsName), context, period);

        double waste = 0;
        lines.Add(Heading(Translator.GetString("Waste")));
        // Waste rows are grouped per document and day. MAX(Note) picks one note per document,
        // which is appended as the reason only when it is not empty.
        using (IDataReader reader = Read(context, $"""
                SELECT operations.Acct, {DateOf("operations.Date")}, SUM(operations.Qtty), SUM(operations.Qtty * operations.PriceIn), MAX(operations.Note)
                FROM operations
                WHERE {InPeriod("operations.Date")} AND operations.ObjectID = @location AND operations.OperType = @waste AND operations.Sign <> 0
                GROUP BY operations.Acct, {DateOf("operations.Date")} ORDER BY operations.Acct
                """, period, Param("waste", WasteType)))
        {
            while (reader.Read())
            {
                double value = Convert.ToDouble(reader[3]);
                waste += value;
                string reason = reader[4]?.ToString() ?? string.Empty;
                lines.Add(Row(Translator.GetString("No. ") + reader[0]?.ToString() + "  " + DayLabel(reader[1]) + "  ×" + Quantity(Convert.ToDouble(reader[2])) + (reason.Length > 0 ? "  " + reason : string.Empty), Money(value)));
            }
        }

        lines.Add(Row(Translator.GetString("Total waste at cost"), Money(waste)));

        double adjustment = 0;
        lines.Add(Heading(Translator.GetString("Stock takings")));
        // Each stock taking shows how many distinct goods it touched and the signed net quantity.
        // The value at cost can be negative, so the net adjustment can be negative too.
        using (IDataReader reader = Read(context, $"""
                SELECT operations.Acct, {DateOf("operations.Date")}, COUNT(DISTINCT operations.GoodID), SUM(operations.Qtty), SUM(operations.Qtty * operations.PriceIn)
                FROM operations
                WHERE {InPeriod("operations.Date")} AND operations.ObjectID = @location AND operations.OperType = @count AND operations.Sign <> 0
                GROUP BY operations.Acct, {DateOf("operations.Date")} ORDER BY operations.Acct
                """, period, Param("count", StockTakingType)))
        {
            while (reader.Read())
            {
                double value = Convert.ToDouble(reader[4]);
                adjustment += value;
                lines.Add(Row(Translator.GetString("No. ") + reader[0]?.ToString() + "  " + DayLabel(reader[1]) + "  " + string.Format(Translator.GetString("{0} items"), Convert.ToInt32(reader[2])) + "  " + Signed(Convert.ToDouble(reader[3])), Money(value)));
            }
        }

        lines.Add(Row(Translator.GetString("Net adjustment at cost"), Money(adjustment)));
        return lines;
    }

    /// <summary>The shifts closed over a period, with their opening, final and difference.</summary>
    public static List<ReportLine> ShiftClosings(KioskContext context, Period period)
    {
        List<ReportLine> lines = Head(Title(ShiftsName), context, period);
        double diffs = 0;
        int closed = 0;
        // The exclusive end is turned into the last second of the period's last day before it is
        // passed to the shift list.
        foreach (Warehouse.Business.Entities.Shift shift in Shifts.List(context.Location.Id, period.From, period.To.AddSeconds(-1))
                     .OrderBy(s => s.DateTimeOpen))
        {
            string when = shift.DateTimeOpen.ToString("dd/MM HH:mm", CultureInfo.InvariantCulture);
            // Open shifts get one line with their opening amount and are not counted in the closed
            // total or the difference sum.
            if (!shift.IsClosed)
            {
                lines.Add(Row(Translator.GetString("No. ") + shift.Id + "  " + when + "  " + Translator.GetString("open"), Money(shift.TotalOpen)));
                continue;
            }

            closed++;
            diffs += shift.DiffClose;
            lines.Add(Row(Translator.GetString("No. ") + shift.Id + "  " + when + " – " + shift.DateTimeClose.ToString("dd/MM HH:mm", CultureInfo.InvariantCulture), string.Empty));
            // Each closed shift takes two lines: the time range, then opening, final and the
            // signed difference, which adds into the closing line's sum.
            lines.Add(Row("    " + Translator.GetString("open") + " " + Money(shift.TotalOpen) + "  " + Translator.GetString("final") + " " + Money(shift.TotalFinal), Translator.GetString("diff.") + " " + Signed(shift.DiffClose)));
        }

        lines.Add(Row(string.Format(Translator.GetString("{0} shifts closed"), closed), Translator.GetString("diff.") + " " + Signed(diffs)));
        return lines;
    }

    /// <summary>A report as the plain text it is printed or e-mailed as.</summary>
    public static string ToText(IEnumerable<ReportLine> lines, int width) => ShiftReports.ToText(lines, width);

    /// <summary>A report as CSV, for a spreadsheet.</summary>
    public static string ToCsv(IEnumerable<ReportLine> lines)
    {
        // The output has one record per line: the key and value separated by ';', with rows ending
        // in '\n'.
        StringBuilder csv = new StringBuilder();
        foreach (ReportLine line in lines)
        {
            csv.Append(Csv(line.Key)).Append(';').Append(Csv(line.Value)).Append('\n');
        }

        return csv.ToString();
    }

    private static string Csv(string value)
    {
        string text = (value ?? string.Empty).Trim();
        // The value is trimmed, then quoted only when it holds ';', '"' or a newline, with inner
        // quotes doubled. For example a"b;c becomes "a""b;c".
        return text.Contains(';') || text.Contains('"') || text.Contains('\n') ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
    }

    // -- Helpers -------------------------------------------------------------

    private const int PurchaseType = (int)OperationType.Purchase;
    /// <summary>
    /// The enum values are kept as ints so they can be bound directly as SQL parameters.
    /// </summary>
    private const int SaleType = (int)OperationType.Sale;
    private const int WasteType = (int)OperationType.Waste;
    private const int StockTakingType = (int)OperationType.StockTaking;
    private const int ReturnType = (int)OperationType.SaleReturn;
    private const int PaidMode = (int)PaymentMode.Paid;

    private static DataProvider Provider => BusinessDomain.DataAccessProvider;

    /// <summary>
    /// The date expressions come from the SQL provider, so any report with a period throws here
    /// when another provider is configured.
    /// </summary>
    private static Warehouse.Data.SQL.DataProvider Dialect =>
        BusinessDomain.DataAccessProvider as Warehouse.Data.SQL.DataProvider
        ?? throw new InvalidOperationException("The terminal's reports need the SQL provider.");

    private static List<ReportLine> Head(string title, KioskContext context, Period? period)
    {
        // Every report opens with the same three lines. Stock passes no period and shows today's
        // date instead of a range.
        return new List<ReportLine>
        {
            Heading(title),
            Row(Translator.GetString("Location:"), context.Location.Name),
            period == null
                ? Row(Translator.GetString("Date:"), BusinessDomain.Today.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture))
                : Row(Translator.GetString("Period:"), period.Label())
        };
    }

    private static ReportLine Heading(string text) => new ReportLine { Key = text, Value = string.Empty };

    private static ReportLine Row(string key, string value) => new ReportLine { Key = key, Value = value };

    private static string DateOf(string column) => Dialect.SqlDateOf(column);

    /// <summary>
    /// The range is half-open, so a row dated on To is excluded, matching Period's exclusive end.
    /// </summary>
    private static string InPeriod(string column) => DateOf(column) + " >= @from AND " + DateOf(column) + " < @to";

    /// <summary>
    /// The expression a line’s money is read with: the sale price when prices include
    /// VAT, the sale price plus its VAT otherwise.
    /// </summary>
    private static string SaleAmount()
    {
        // With VAT excluded, quantity 2 at price 5 with VAT 1 gives 12; with VAT included the same
        // line gives 10.
        return BusinessDomain.AppConfiguration.VATIncluded ? "SUM(operations.Qtty * operations.PriceOut)" : "SUM(operations.Qtty * (operations.PriceOut + operations.VATOut))";
    }

    private static DbParam Param(string name, object value) => new DbParam(name, value);

    private static DbParam[] Params(KioskContext context, Period? period, DbParam[] extra)
    {
        // @location is always bound. @from and @to are bound only for a period, and
        // report-specific parameters are added after them.
        List<DbParam> list = new List<DbParam> { new DbParam("location", context.Location.Id) };
        if (period != null)
        {
            list.Add(new DbParam("from", period.FromText));
            list.Add(new DbParam("to", period.ToText));
        }

        list.AddRange(extra);
        return list.ToArray();
    }

    private static IDataReader Read(KioskContext context, string sql, Period? period, params DbParam[] extra)
    {
        return Provider.ExecuteReader(sql, Params(context, period, extra));
    }

    private static double Scalar(KioskContext context, string sql, Period? period, params DbParam[] extra)
    {
        object value = Provider.ExecuteScalar(sql, Params(context, period, extra));
        // An aggregate over no rows returns NULL, which reads as 0 here, so empty stock or no
        // returns yields 0 rather than an exception.
        return value == null || value is DBNull ? 0 : Convert.ToDouble(value);
    }

    /// <summary>
    /// This uses invariant two-decimal grouping, so 1234.5 prints as "1,234.50".
    /// </summary>
    private static string Money(double value) => value.ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>
    /// This prints up to three decimals with no trailing zeros: 3 prints as "3", 2.5 as "2.5" and
    /// 1.23456 as "1.235".
    /// </summary>
    private static string Quantity(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Zero and positive values get a leading '+', so 0 prints as "+0" and -1.5 as "-1.5".
    /// </summary>
    private static string Signed(double value) => (value >= 0 ? "+" : string.Empty) + value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>A day rendered as dd/MM, whatever the provider returns.</summary>
    private static string DayLabel(object value)
    {
        if (value is DateTime day)
        {
            return day.ToString("dd/MM", CultureInfo.InvariantCulture);
        }

        // A day that comes back as text is parsed with the invariant culture, and text that does
        // not parse is shown unchanged rather than throwing.
        string text = value?.ToString() ?? string.Empty;
        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed)
            ? parsed.ToString("dd/MM", CultureInfo.InvariantCulture)
            : text;
    }
}
