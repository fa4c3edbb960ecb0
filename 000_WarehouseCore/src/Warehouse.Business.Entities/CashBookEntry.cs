using Warehouse.Data;

namespace Warehouse.Business.Entities
{
    /// <summary>A movement of money in or out of a location's cash book.</summary>
    public class CashBookEntry
    {
        TurnoverDirection? direction;

        [DbColumn("ID")] public long Id { get; set; }
        [DbColumn("Date")] public DateTime Date { get; set; }
        [DbColumn("Desc")] public string Description { get; set; } = string.Empty;
        [DbColumn("OperType")] public TurnoverType TurnoverType { get; set; }
        [DbColumn("Sign")] public int Sign
        {
            get => (int)PaymentDirection;
            set => direction = value < 0 ? TurnoverDirection.Expense : TurnoverDirection.Income;
        }
        [DbColumn("Profit")] public double Amount { get; set; }
        [DbColumn("UserID")] public long UserId { get; set; }
        [DbColumn("UserRealTime")] public DateTime TimeStamp { get; set; }
        [DbColumn("ObjectID")] public long LocationId { get; set; }
        [DbColumn("Type")] public long TurnoverSubType { get; set; }
        /// <summary>The partner of the movement; one with none stands on the default partner.</summary>
        [DbColumn("PartnerID")] public long PartnerId { get; set; } = 1;
        /// <summary>The number of the operation that wrote the movement (0 for one entered by hand).</summary>
        [DbColumn("SrcDocID")] public long OperationNumber { get; set; }
        [DbColumn("ShiftID")] public long ShiftId { get; set; }
        [DbColumn("CurrencyRate")] public double CurrencyRate { get; set; } = 1;

        /// <summary>The key of the movement in the book.</summary>
        public long Number => Id;

        /// <summary>The operation behind the movement, as text; empty for one entered by hand.</summary>
        public string SrcDocId => OperationNumber > 0 ? OperationNumber.ToString() : string.Empty;

        public string PartnerName { get; set; } = string.Empty;

        /// <summary>When set, the description is made from it with the operation number ({0}) and the partner ({1}).</summary>
        public string DescriptionTemplate { get; set; }

        /// <summary>In or out: set, or else taken from the kind of turnover.</summary>
        public TurnoverDirection PaymentDirection
        {
            get => direction ?? (IsIncome(TurnoverType) ? TurnoverDirection.Income : TurnoverDirection.Expense);
            set => direction = value;
        }

        static bool IsIncome(TurnoverType type) =>
            type == TurnoverType.Income || type == TurnoverType.IncomeSale || type == TurnoverType.ChargePayment ||
            type == TurnoverType.ShiftTotal || type == TurnoverType.LocationTotal || type == TurnoverType.Month || type == TurnoverType.PaymentType;

        public void CommitChanges()
        {
            if (!string.IsNullOrEmpty(DescriptionTemplate))
                Description = string.Format(DescriptionTemplate, OperationNumber, PartnerName);
            if (Date == DateTime.MinValue)
                Date = BusinessDomain.Today;
            if (TimeStamp == DateTime.MinValue)
                TimeStamp = BusinessDomain.Now;
            BusinessDomain.DataAccessProvider.SaveEntity("cashbook", this);
        }

        public static CashBookEntry GetCashBookEntryById(long id) => BusinessDomain.DataAccessProvider.GetById<CashBookEntry>("cashbook", id);

        public static void Delete(long number) => BusinessDomain.DataAccessProvider.DeleteById("cashbook", number);
    }

    /// <summary>A kind of cash book movement (rent, wages, a withdrawal...), income or expense by its base type.</summary>
    public class CashbookType
    {
        [DbColumn("ID")] public long Id { get; set; }
        [DbColumn("Name")] public string Name { get; set; } = string.Empty;
        [DbColumn("BaseType")] public TurnoverType BaseType { get; set; }

        public void CommitChanges() => BusinessDomain.DataAccessProvider.SaveEntity("cashbooktypes", this);

        public static CashbookType GetById(long id) => BusinessDomain.DataAccessProvider.GetById<CashbookType>("cashbooktypes", id);

        public static CashbookType GetByName(string name) =>
            BusinessDomain.DataAccessProvider.ExecuteObject<CashbookType>("SELECT * FROM cashbooktypes WHERE Name = @name", new DbParam("name", name ?? string.Empty));

        public static List<CashbookType> GetAll() => BusinessDomain.DataAccessProvider.ExecuteList<CashbookType>("SELECT * FROM cashbooktypes ORDER BY Name");
    }

    /// <summary>The settings of how payments reach the cash book, stored in the configuration for everyone.</summary>
    public class ShiftSettingsGlobalDB
    {
        public static ShiftSettingsGlobalDB CurrentProfile() => new ShiftSettingsGlobalDB
        {
            EnablePaymentTypeToCashbook = Read("PaymentTypeToCashbook") == "1",
            ReturnCBType = int.TryParse(Read("ReturnCashbookType"), out var type) ? type : 0
        };

        static string Read(string key) =>
            BusinessDomain.DataAccessProvider?.ExecuteScalar<string>("SELECT Value FROM configuration WHERE `Key` = @key AND UserID = -1", new DbParam("key", key));

        /// <summary>Payments that are not cash reach the cash book too.</summary>
        public bool EnablePaymentTypeToCashbook { get; set; }

        public bool NonCashPaymentsReachCashbook => EnablePaymentTypeToCashbook;

        /// <summary>The turnover type a refund is booked under (0: a remittance).</summary>
        public int ReturnCBType { get; set; }

        /// <summary>The location whose cash book a payment of that type at that location goes to: its own.</summary>
        public long CashbookRegisterFor(long paymentTypeId, long locationId) => locationId;
    }
}
