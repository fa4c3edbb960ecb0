using Warehouse.Business.Entities;
using Warehouse.Data;

namespace Warehouse.Business.Operations
{
    public delegate Operation GetByIdHandler(long id);

    /// <summary>An operation type added from outside the core (an add-in), found by its [Extension] attribute.</summary>
    public interface IAdditionalOperation
    {
        OperationType Type { get; }
        Operation GetByOperationId(long operationId);
        Operation GetPendingOperation(long partnerId, long locationId);
    }

    /// <summary>
    /// A document that moves goods or money: its number, type, location, partner, users and dates,
    /// and the payments it takes. It is stored as one operations row per line, all with the same
    /// number (Acct) and type.
    /// </summary>
    public class Operation : IDbLoaded
    {
        protected static Dictionary<OperationType, GetByIdHandler> getByIdHandlers = new Dictionary<OperationType, GetByIdHandler>();
        /// <summary>
        /// The public properties expose these same dictionaries, so registering a type is adding to
        /// them. They are shared by every operation.
        /// </summary>
        static readonly Dictionary<OperationType, Func<long, long, Operation>> getPendingHandlers = new Dictionary<OperationType, Func<long, long, Operation>>();

        protected long id;
        protected DateTime date;
        protected string note = string.Empty;
        protected OperationType operationType;
        protected long referenceDocumentId;
        protected long locationId;
        OperationState state = OperationState.New;
        string partnerName;
        string location;

        public Operation()
        {
            // A new operation is dated today. Its user and signed-in user are the one signed in
            // now, or 0 when there is none.
            date = BusinessDomain.Today;
            UserId = LoggedUserId = BusinessDomain.LoggedUser?.Id ?? 0;
        }

        /// <summary>How each operation type is read back by its number.</summary>
        public static IDictionary<OperationType, GetByIdHandler> GetByIdHandlers => getByIdHandlers;

        /// <summary>How each operation type reads its pending (on hold) operation of a partner and location.</summary>
        public static IDictionary<OperationType, Func<long, long, Operation>> GetPendingHandlers => getPendingHandlers;

        [DbColumn(DataField.OperationNumber)] public long Id { get => id; set => id = value; }
        [DbColumn(DataField.OperationType)] public OperationType OperationType { get => operationType; set => operationType = value; }
        [DbColumn(DataField.OperationLocationId)] public long LocationId { get => locationId; set => locationId = value; }
        [DbColumn("PartnerId")] public long PartnerId { get; set; }
        [DbColumn("UserId")] public long UserId { get; set; }
        [DbColumn("LoggedUserId")] public long LoggedUserId { get; set; }
        [DbColumn(DataField.OperationDate)] public DateTime Date { get => date; set => date = value; }
        [DbColumn(DataField.OperationDateTime)] public DateTime TimeStamp { get; set; }
        [DbColumn("Note")] public string Note { get => note; set => note = value ?? string.Empty; }
        [DbColumn("ReferenceDocumentId")] public long ReferenceDocumentId { get => referenceDocumentId; set => referenceDocumentId = value; }
        public long ShiftId { get; set; }

        public string PartnerName
        {
            // Kept after the first read, so changing PartnerId later does not refresh it. Empty
            // when PartnerId is 0 or less or the partner is not found.
            get => partnerName ??= PartnerId > 0 ? Partner.Cache.GetById(PartnerId)?.Name ?? string.Empty : string.Empty;
            set => partnerName = value;
        }

        /// <summary>The name of the operation's location.</summary>
        public string Location
        {
            // locationOf records which id the kept name belongs to, so a changed LocationId reads
            // the name again.
            get => location != null && locationOf == locationId ? location : location = Entities.Location.Cache.GetById(locationOf = locationId)?.Name ?? string.Empty;
        }
        long locationOf;

        public OperationState State => state;

        public bool IsDirty { get; set; }

        /// <summary>The payments of the operation: the caller adds what was paid; the due amount is made on Commit.</summary>
        public List<Payment> Payments { get; } = new List<Payment>();

        public virtual double Total => 0;
        public virtual double VAT => 0;
        public virtual double TotalPlusVAT => 0;

        public virtual PriceType TotalsPriceType => PriceType.PriceOut;

        /// <summary>True when paying more than the total gives change.</summary>
        public virtual bool UseChange => true;

        public string FormattedOperationNumber => GetFormattedOperationNumber(id);

        /// <summary>
        /// At least seven digits, e.g. 42 gives "0000042"; longer numbers are not cut.
        /// </summary>
        public string GetFormattedOperationNumber(long number) => number.ToString("0000000");

        void IDbLoaded.OnLoaded()
        {
            // An operation read from the database counts as saved and unchanged.
            state = OperationState.Committed;
            IsDirty = false;
        }

        /// <summary>Marks an operation read as on hold: finishing it numbers it.</summary>
        internal void SetPending() => state = OperationState.Pending;

        protected internal void SetCommitted() => state = OperationState.Committed;

        /// <summary>
        /// The next number of the operation's type (per location when documents are numbered per location).
        /// The operation that takes it is committed from then on, so saving it again keeps that number.
        /// </summary>
        protected long CreateNewId()
        {
            state = OperationState.Committed;
            return BusinessDomain.DataAccessProvider.CreateNewOperationId(operationType, locationId);
        }

        /// <summary>The cached items are read again: their stock changed.</summary>
        protected void InvalidateItemsCache() => Item.Cache.Clear();

        protected void EnsureTimeStamp()
        {
            // Set only when unset, so saving an edit keeps the first save's time.
            if (TimeStamp == DateTime.MinValue)
                TimeStamp = BusinessDomain.Now;
        }

        public virtual void Commit()
        {
            // Lines, payments and the new number share one transaction. It is completed only at
            // the end, and an exception skips Complete.
            using var transaction = new DbTransaction(BusinessDomain.DataAccessProvider);
            // An operation on hold counts as new: it takes its number only when it is finished.
            var isNew = state == OperationState.New || state == OperationState.Pending;
            if (isNew)
                id = CreateNewId();
            EnsureTimeStamp();
            CommitDetails();
            if (HasPayments)
            {
                CreatePayments(out var due, out var paid);
                // An operation that was just numbered is saved as new. An edit reuses its saved
                // due payment.
                CommitPayments(due, paid, !isNew, true);
            }
            state = OperationState.Committed;
            IsDirty = false;
            transaction.Complete();
        }

        /// <summary>Saves one line of the operation (inserted, updated, or deleted when it has no quantity), moving the stock by its sign.</summary>
        protected static void SaveLine(Operation operation, OperationDetail line, bool allowNegativeQuantity)
        {
            var provider = BusinessDomain.DataAccessProvider;
            provider.AddUpdateDetail(operation, line, allowNegativeQuantity, provider.GetItemsManagementType(), DataField.OperationDetailPriceOut, -1,
                "UPDATE operations {0} WHERE ID = @ID", "DELETE FROM operations WHERE ID = @ID");
        }

        /// <summary>Writes the lines; an operation without lines has none.</summary>
        protected virtual void CommitDetails()
        {
        }

        public virtual void LoadDetails() => LoadDetails(false);

        /// <summary>Reads the lines; <paramref name="usePriceIn"/> true makes them use their purchase prices.</summary>
        protected virtual void LoadDetails(bool usePriceIn)
        {
        }

        public virtual void CommitPayments() => CommitPayments(false);

        /// <summary>Saves the payments added to the operation, and the cash book entries of the cash ones when <paramref name="updateCashBook"/>.</summary>
        protected void CommitPayments(bool updateCashBook)
        {
            CreatePayments(out var due, out var paid);
            CommitPayments(due, paid, true, updateCashBook);
        }

        /// <summary>
        /// The amount due (the operation's total, owed by its partner) and the payments made. On an
        /// edit the due amount is the one saved before, with the new total.
        /// </summary>
        protected void CreatePayments(out Payment[] due, out Payment[] paid)
        {
            // On an edit the saved due payment is reused, so its row is updated rather than
            // doubled. A new one takes the type of the first paid payment, else type 1.
            var payment = id > 0 ? Payment.GetForOperation(this, PaymentMode.Due).FirstOrDefault() : null;
            payment ??= new Payment(this, Payments.FirstOrDefault()?.TypeId ?? 1, PaymentMode.Due);
            payment.Quantity = TotalPlusVAT;
            payment.Sign = PaymentSign;
            // A zero amount that was never saved (Id below 0) gives no due row. A saved one that
            // becomes zero is still saved, now at 0.
            due = Number.IsZero(payment.Quantity) && payment.Id < 0 ? Array.Empty<Payment>() : new[] { payment };
            paid = Payments.ToArray();
        }

        /// <summary>Money comes in (+1) for sales and goes out (-1) for purchases and refunds.</summary>
        protected virtual int PaymentSign =>
            operationType == OperationType.Purchase || operationType == OperationType.SaleReturn || operationType == OperationType.PurchaseOrder ? -1 : 1;

        /// <summary>False for the operations that only move goods (waste, stock taking, transfers, production).</summary>
        protected virtual bool HasPayments => true;

        protected void CommitPayments(Payment[] due, Payment[] paid, bool editMode, bool updateCashBook)
        {
            if (updateCashBook)
                UpdateCashBook(paid);
            foreach (var payment in due.Concat(paid))
            {
                payment.ParentOperation = this;
                // Every payment takes the operation's sign. Its user and shift are filled in only
                // when they are 0.
                payment.Sign = PaymentSign;
                if (payment.UserId == 0)
                    payment.UserId = UserId;
                if (payment.ShiftId == 0)
                    payment.ShiftId = ShiftId;
                payment.CommitChanges(false);
            }
        }

        /// <summary>The cash payments not saved yet enter the cash book of their location.</summary>
        protected virtual void UpdateCashBook(IEnumerable<Payment> paidPayments)
        {
            var entries = paidPayments
                .Where(p => p.Id < 0 && (ShiftSettingsGlobalDB.CurrentProfile().EnablePaymentTypeToCashbook || p.Type?.BaseType == BasePaymentType.Cash))
                .Select(p => new CashBookEntry
                {
                    Date = p.Date,
                    TimeStamp = p.TimeStamp,
                    Amount = p.Quantity,
                    UserId = p.UserId == 0 ? UserId : p.UserId,
                    PartnerId = PartnerId,
                    ShiftId = p.ShiftId == 0 ? ShiftId : p.ShiftId,
                    LocationId = p.CashBookLocationId > 0 ? p.CashBookLocationId : ShiftSettingsGlobalDB.CurrentProfile().CashbookRegisterFor(p.TypeId, p.LocationId == 0 ? locationId : p.LocationId),
                    PaymentDirection = PaymentSign > 0 ? TurnoverDirection.Income : TurnoverDirection.Expense,
                    TurnoverType = PaymentSign > 0 ? TurnoverType.IncomeSale : TurnoverType.ExpensePurchase,
                    DescriptionTemplate = Translator.GetOperationTypeGlobalName(operationType) + Translator.GetString(" No. {0}, {1}")
                })
                .ToArray();
            UpdateCashBook(entries, null);
        }

        /// <summary>Saves the entries under the operation's number (or the one given).</summary>
        protected void UpdateCashBook(CashBookEntry[] entries, int? operationNumber)
        {
            foreach (var entry in entries)
            {
                // The number given wins over the operation's id.
                entry.OperationNumber = operationNumber ?? id;
                if (string.IsNullOrEmpty(entry.PartnerName))
                    entry.PartnerName = PartnerName;
                if (entry.ShiftId == 0)
                    entry.ShiftId = ShiftId;
                entry.CommitChanges();
            }
        }

        protected virtual string LogVoidOperation() => Translator.GetString("Void operation No.{0} from {1}");

        protected virtual string LogEditOperation() => Translator.GetString("Edit operation No.{0} from {1}");

        /// <summary>Keeps a list to the location and partner the signed-in user is bound to.</summary>
        public static void AddPartnerLocationFilters(ref DataQuery dataQuery, bool partnerRequired, bool supplierPartner)
        {
            dataQuery ??= new DataQuery();
            var user = BusinessDomain.LoggedUser;
            if (user == null)
                return;
            if (user.LockedLocationId > 0)
                dataQuery.Filters.Add(new DataFilter(DataFilterLogic.Equal, new DbField(DataField.OperationLocationId)) { Values = new object[] { user.LockedLocationId } });
            // Only lists that need a partner and are not of suppliers are kept to the user's
            // default partner.
            if (partnerRequired && !supplierPartner && user.DefaultPartnerId > 0)
                dataQuery.Filters.Add(new DataFilter(DataFilterLogic.Equal, new DbField("PartnerId")) { Values = new object[] { user.DefaultPartnerId } });
        }

        /// <summary>The price group a sale is priced at: the partner's, or else the location's.</summary>
        public static PriceGroup GetPriceGroup(PriceGroup partnerPriceGroup, PriceGroup locationPriceGroup) =>
            partnerPriceGroup != PriceGroup.RetailPrice ? partnerPriceGroup : locationPriceGroup;
    }

    /// <summary>An operation with lines of one kind.</summary>
    public abstract class Operation<T> : Operation where T : OperationDetail
    {
        protected List<T> details = new List<T>();

        public List<T> Details => details;

        public override double Total => Currency.Round(details.Sum(d => d.Total));
        public override double VAT => Currency.Round(details.Sum(d => d.VAT));
        /// <summary>
        /// For example, Total 100 and VAT 20 give 120, or 100 when prices include VAT.
        /// </summary>
        public override double TotalPlusVAT => BusinessDomain.AppConfiguration.VATIncluded ? Total : Currency.Round(Total + VAT);

        /// <summary>A new line of the operation's kind, added to it.</summary>
        public T AddNewDetail()
        {
            var detail = (T)Activator.CreateInstance(typeof(T), true);
            // A line takes the price mode last set by SetUsePriceIn; before any call, it keeps its
            // own.
            if (usePriceIn.HasValue)
                detail.SetUsePriceIn(usePriceIn.Value);
            details.Add(detail);
            return detail;
        }

        bool? usePriceIn;

        /// <summary>The lines count at purchase prices (true) or at sale prices.</summary>
        public void SetUsePriceIn(bool value)
        {
            usePriceIn = value;
            foreach (var detail in details)
                detail.SetUsePriceIn(value);
        }

        /// <summary>Reprices the lines at the price of another price group; each keeps its discount.</summary>
        public void UpdatePrices(PriceGroup from, PriceGroup to)
        {
            if (from == to)
                return;
            foreach (var detail in details)
            {
                var item = detail.Item;
                if (item == null)
                    continue;
                var price = item.GetPriceGroupPrice(to);
                // A zero price in the new group falls back to the item's retail price.
                detail.OriginalPriceOut = Number.IsZero(price) ? item.RetailPrice : price;
                detail.PriceOutEvaluate();
            }
        }

        /// <summary>
        /// Run after the lines are saved, since saving a zero-quantity line deletes its row.
        /// </summary>
        protected void RemoveAllEmptyDetails() => details.RemoveAll(d => Number.IsZero(d.Quantity));

        /// <summary>Lines take the "no lot" lot when the items are not managed by lots.</summary>
        protected void LotsEvaluate(IEnumerable<T> lines)
        {
            var useLots = BusinessDomain.AppConfiguration.ItemsManagementUseLots;
            foreach (var detail in lines)
            {
                // && binds before ||: without lots every line gets lot 1 "NA". With lots, only
                // lines with neither a LotId nor a lot name get it.
                if (!useLots || detail.LotId <= 0 && string.IsNullOrEmpty(detail.Lot))
                {
                    detail.LotId = 1;
                    detail.Lot = "NA";
                }
            }
        }

        /// <summary>A copy of the operation as another type, its lines copied in full.</summary>
        public TOper Clone<TOper, TDetail>() where TOper : Operation<TDetail>, new() where TDetail : OperationDetail, new()
        {
            // The copy starts in state New, whatever this one's state is; its user fields are
            // overwritten from this one.
            var copy = new TOper
            {
                Id = id, Date = date, Note = note, LocationId = locationId, PartnerId = PartnerId, UserId = UserId,
                LoggedUserId = LoggedUserId, TimeStamp = TimeStamp, ReferenceDocumentId = referenceDocumentId, ShiftId = ShiftId
            };
            foreach (var detail in details)
                copy.AppendDetail(detail, true);
            return copy;
        }

        public virtual void AppendDetail(OperationDetail detail, bool fullCopy)
        {
            var copy = (T)Activator.CreateInstance(typeof(T), true);
            copy.Populate(detail, fullCopy);
            details.Add(copy);
        }

        protected override void CommitDetails()
        {
            // Lots are set before any line is written. The items cache is cleared after the stock
            // has moved, and empty lines are dropped last.
            LotsEvaluate(details);
            foreach (var detail in details)
                SaveLine(this, detail, BusinessDomain.AppConfiguration.AllowNegativeAvailability);
            InvalidateItemsCache();
            RemoveAllEmptyDetails();
        }

        /// <summary>
        /// Writes the second side of an operation that moves goods twice (a transfer's arrival, a
        /// production's products): the lines again under the same number, with another type and
        /// location, coming in. The rows written before for that side are replaced.
        /// </summary>
        protected void WriteMirror<TLine>(OperationType type, long location, IEnumerable<TLine> lines) where TLine : OperationDetail
        {
            var provider = BusinessDomain.DataAccessProvider;
            // The rows written before for this side are deleted first, so saving again does not
            // count them twice.
            provider.DeleteOperationId(type, id);
            var mirror = new Operation
            {
                Id = id, OperationType = type, LocationId = location, PartnerId = PartnerId, UserId = UserId, LoggedUserId = LoggedUserId,
                Date = date, TimeStamp = TimeStamp, Note = note, ReferenceDocumentId = referenceDocumentId, ShiftId = ShiftId
            };
            foreach (var line in lines)
            {
                var copy = (TLine)Activator.CreateInstance(line.GetType(), true);
                copy.Populate(line, false);
                // Sign 1 makes every mirror line come in, whatever the source line's sign.
                copy.Sign = 1;
                SaveLine(mirror, copy, true);
            }
        }

        protected override void LoadDetails(bool usePriceIn)
        {
            // Cleared first, so loading again does not add the lines twice.
            details.Clear();
            details.AddRange(BusinessDomain.DataAccessProvider.GetOperationDetails<T>(operationType, id));
            foreach (var detail in details)
            {
                if (usePriceIn)
                    detail.SetUsePriceIn(true);
                // Loaded lines have their discount worked out again and start unchanged.
                detail.CalculateDiscountValue();
                detail.IsDirty = false;
            }
        }
    }
}
