using Warehouse.Data;

namespace Warehouse.Business.Entities
{
    /// <summary>A cash shift of a location: opened with a count, closed with a count, its movements in the cash book.</summary>
    public class Shift
    {
        /// <summary>The shift this session works in (0 / null when none is open).</summary>
        public static long CURRENT_SHIFTID { get; set; }
        public static Shift CURRENT_SHIFT { get; set; }

        [DbColumn("ID")] public long Id { get; set; }
        [DbColumn("DateTimeOpen")] public DateTime DateTimeOpen { get; set; }
        [DbColumn("DateTimeClose")] public DateTime DateTimeClose { get; set; }
        [DbColumn("ObjectID")] public long LocationId { get; set; }
        [DbColumn("DiscountObjectID")] public long DiscountLocationId { get; set; }
        [DbColumn("UserID")] public long UserId { get; set; }
        [DbColumn("Status")] public ShiftStatus Status { get; set; }
        [DbColumn("TotalOpen")] public double TotalOpen { get; set; }
        [DbColumn("TotalFinal")] public double TotalFinal { get; set; }
        [DbColumn("TotalWithdrawal")] public double TotalWithdrawal { get; set; }
        [DbColumn("DiffClose")] public double DiffClose { get; set; }
        [DbColumn("Description")] public string Description { get; set; } = string.Empty;
        [DbColumn("Details")] public string Details { get; set; } = string.Empty;

        public bool IsOpen => Status == ShiftStatus.Open;
        public bool IsClosed => Status == ShiftStatus.Closed;

        public void CommitChanges() => BusinessDomain.DataAccessProvider.SaveEntity("shift", this);

        /// <summary>The newest shift of the location, open or not.</summary>
        public static Shift GetLastShiftByLocationId(long locationId) =>
            BusinessDomain.DataAccessProvider.ExecuteObject<Shift>(
                "SELECT * FROM shift WHERE ObjectID = @location ORDER BY DateTimeOpen DESC, ID DESC LIMIT 1", new DbParam("location", locationId));

        public static Shift GetById(long id) => BusinessDomain.DataAccessProvider.GetById<Shift>("shift", id);

        /// <summary>The cash book movements of the shift, oldest first; <paramref name="withTypeNames"/> reads the names of their types.</summary>
        public IEnumerable<ShiftDetail> LoadDetails(bool withTypeNames)
        {
            var rows = BusinessDomain.DataAccessProvider.ExecuteList<ShiftDetail>(
                "SELECT cashbook.ID AS CashbookID, cashbook.`Desc` AS Description, cashbook.Type AS TypeId, cashbook.OperType AS Opertype, " +
                "cashbook.Sign AS Sign, cashbook.Profit AS Profit, cashbook.UserRealTime AS Date, " +
                (withTypeNames ? "IFNULL(cashbooktypes.Name, '')" : "''") + " AS TypeName " +
                "FROM cashbook LEFT JOIN cashbooktypes ON cashbooktypes.ID = cashbook.Type " +
                "WHERE cashbook.ShiftID = @shift ORDER BY cashbook.UserRealTime, cashbook.ID", new DbParam("shift", Id));
            foreach (var row in rows)
            {
                row.Amount = row.Profit * row.Sign;
                row.Expense = row.Sign < 0 ? row.Profit : 0;
                row.Profit = row.Sign < 0 ? 0 : row.Profit;
            }
            return rows;
        }
    }

    /// <summary>One cash book movement of a shift: income in Profit, expense in Expense, the signed sum in Amount.</summary>
    public class ShiftDetail
    {
        public long CashbookID { get; set; }
        public string Description { get; set; }
        public string TypeName { get; set; }
        public long TypeId { get; set; }
        public int Opertype { get; set; }
        public int Sign { get; set; }
        public double Profit { get; set; }
        public double Expense { get; set; }
        public double Amount { get; set; }
        public DateTime Date { get; set; }
    }
}
