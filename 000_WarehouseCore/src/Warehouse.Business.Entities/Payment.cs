using Warehouse.Business.Operations;
using Warehouse.Data;

namespace Warehouse.Business.Entities
{
    public enum PaymentMode
    {
        /// <summary>An amount owed (the due side of an operation).</summary>
        Due = -1,
        Input = -1,
        /// <summary>Money paid or collected. Reports and sync read it as payments.Mode = 1.</summary>
        Paid = 1,
        Cash = 1,
        Credit = 1,
        Charge = 1
    }

    /// <summary>
    /// A payment of an operation: an amount due (Mode Due) or paid (Mode Paid) by the operation's
    /// partner, in the base currency, with the currency it was given in. An unsaved payment has a
    /// negative id.
    /// </summary>
    public class Payment
    {
        static long lastUnsavedId;

        public Payment()
        {
            Id = Interlocked.Decrement(ref lastUnsavedId);
            Date = BusinessDomain.Today;
            TimeStamp = BusinessDomain.Now;
            UserId = BusinessDomain.LoggedUser?.Id ?? 0;
        }

        /// <summary>A payment of that type for the operation, dated and signed as the operation.</summary>
        public Payment(Operation operation, long paymentTypeId, PaymentMode mode) : this()
        {
            ParentOperation = operation;
            TypeId = paymentTypeId;
            Mode = mode;
        }

        [DbColumn("ID")] public long Id { get; set; }
        [DbColumn("Acct")] public long OperationId { get; set; }
        [DbColumn("OperType")] public int OperationType { get; set; }
        [DbColumn("PartnerID")] public long PartnerId { get; set; }
        [DbColumn("Qtty")] public double Quantity { get; set; }
        [DbColumn("Mode")] public PaymentMode Mode { get; set; }
        [DbColumn("Sign")] public int Sign { get; set; } = 1;
        [DbColumn("Date")] public DateTime Date { get; set; }
        [DbColumn("UserID")] public long UserId { get; set; }
        [DbColumn("ObjectID")] public long LocationId { get; set; }
        [DbColumn("UserRealTime")] public DateTime TimeStamp { get; set; }
        [DbColumn("Type")] public long TypeId { get; set; } = 1;
        [DbColumn("EndDate")] public DateTime EndDate { get; set; }
        [DbColumn("CurrencyID")] public long CurrencyId { get; set; } = 1;
        [DbColumn("CurrencyRate")] public double CurrencyRate { get; set; } = 1;
        [DbColumn("ShiftID")] public long ShiftId { get; set; }
        [DbColumn("CashBookObjectID")] public long CashBookLocationId { get; set; }

        public string CurrencyName { get; set; }

        /// <summary>The operation the payment belongs to; setting it takes its type, number, partner, location and dates.</summary>
        public Operation ParentOperation
        {
            get => parentOperation;
            set
            {
                parentOperation = value;
                if (value == null)
                    return;
                OperationType = (int)value.OperationType;
                OperationId = value.Id;
                PartnerId = value.PartnerId;
                LocationId = value.LocationId;
                if (value.Date != DateTime.MinValue)
                    Date = value.Date;
                if (EndDate == DateTime.MinValue)
                    EndDate = Date;
            }
        }
        Operation parentOperation;

        public PaymentType Type => type != null && type.Id == TypeId ? type : type = BusinessDomain.DataAccessProvider.GetById<PaymentType>("paymenttypes", TypeId);
        PaymentType type;

        /// <summary>Saves the payment; <paramref name="logChange"/> writes the change in the application log too.</summary>
        public void CommitChanges(bool logChange)
        {
            if (EndDate == DateTime.MinValue)
                EndDate = Date;
            if (Id < 0)
                Id = 0;
            BusinessDomain.DataAccessProvider.SaveEntity("payments", this);
            if (logChange)
                ApplicationLogEntry.AddNew(string.Format(Translator.GetString("Payment of {0} for operation No.{1}"), Quantity, OperationId));
        }

        /// <summary>The payments of the operation in that mode, oldest first.</summary>
        public static IEnumerable<Payment> GetForOperation(Operation operation, PaymentMode mode) =>
            BusinessDomain.DataAccessProvider.ExecuteList<Payment>(
                "SELECT * FROM payments WHERE Acct = @acct AND OperType = @type AND Mode = @mode ORDER BY ID",
                new DbParam("acct", operation.Id), new DbParam("type", operation.OperationType), new DbParam("mode", mode));
    }

    /// <summary>The invoice issued for operations: its number and date, kept in the documents table.</summary>
    public class Invoice
    {
        public Invoice()
        {
        }

        public Invoice(IEnumerable<Operation> operations)
        {
            Operations = operations.ToList();
            var first = Operations.FirstOrDefault();
            if (first != null)
            {
                OperationId = first.Id;
                OperationType = first.OperationType;
            }
            Date = BusinessDomain.Today;
        }

        public List<Operation> Operations { get; } = new List<Operation>();

        [DbColumn("ID")] public long Id { get; set; }
        [DbColumn("Acct")] public long OperationId { get; set; }
        [DbColumn("OperType")] public OperationType OperationType { get; set; }
        [DbColumn("InvoiceNumber")] public string NumberString { get; set; } = string.Empty;
        [DbColumn("InvoiceDate")] public DateTime Date { get; set; }
        [DbColumn("DocumentDate")] public DateTime DocumentDate { get; set; }

        /// <summary>Saves the invoice once per operation it covers.</summary>
        public void CommitChanges()
        {
            var provider = BusinessDomain.DataAccessProvider;
            DocumentDate = BusinessDomain.Now;
            using var transaction = new DbTransaction(provider);
            if (Operations.Count == 0)
                provider.SaveEntity("documents", this);
            foreach (var operation in Operations)
            {
                OperationId = operation.Id;
                OperationType = operation.OperationType;
                var existing = GetForOperation(operation.OperationType, operation.Id);
                Id = existing?.Id ?? 0;
                provider.SaveEntity("documents", this);
            }
            transaction.Complete();
        }

        public static Invoice GetForOperation(OperationType operationType, long operationId) =>
            BusinessDomain.DataAccessProvider.ExecuteObject<Invoice>(
                "SELECT * FROM documents WHERE Acct = @acct AND OperType = @type ORDER BY ID DESC LIMIT 1",
                new DbParam("acct", operationId), new DbParam("type", operationType));
    }
}
