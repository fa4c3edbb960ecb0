namespace Warehouse.Business.Shifts
{
    /// <summary>One cash book movement of a shift: income in Profit, expense in Expense, the signed sum in Amount.</summary>
    public class ShiftDetailRow
    {
        public long CashbookId { get; set; }
        public string Description { get; set; } = string.Empty;
        public string TypeName { get; set; } = string.Empty;
        public long TypeId { get; set; }
        /// <summary>The base kind of the movement (a <see cref="Warehouse.Data.TurnoverType"/>).</summary>
        public int Opertype { get; set; }
        public double Profit { get; set; }
        public double Expense { get; set; }
        public double Amount { get; set; }
        public DateTime Date { get; set; }
    }

    /// <summary>The figures of a shift, in the base currency.</summary>
    public class ShiftTotals
    {
        public double Open { get; set; }
        public double Income { get; set; }
        public double Expense { get; set; }
        public double Movements { get; set; }
        public double Expected { get; set; }
        public double Final { get; set; }
        public double Withdrawal { get; set; }
        public double Diff { get; set; }
    }

    /// <summary>A currency the till is counted in, with the denominations its pieces come in (largest first).</summary>
    public class CountingCurrency
    {
        public long Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public double Rate { get; set; } = 1;
        public bool IsBase { get; set; }
        public List<double> Denominations { get; set; } = new List<double>();
    }

    /// <summary>A kind of movement a cashier can write into the shift by hand, income or expense.</summary>
    public class ShiftEntryType
    {
        public long Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool Income { get; set; }
    }

    /// <summary>A line of a report: a label and its value (a heading has no value).</summary>
    public class ReportLine
    {
        public string Key { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
    }
}
