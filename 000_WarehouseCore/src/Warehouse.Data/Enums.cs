namespace Warehouse.Data
{
    /// <summary>The kind of an operation. The numbers are the ones stored in operations.OperType and used by the SQL.</summary>
    public enum OperationType
    {
        /// <summary>
        /// The numbers are stored, so none may change. Several names share a number; parsing either
        /// name gives the same value, and ToString of a shared value may give either name.
        /// </summary>
        Unknown = 0,
        Purchase = 1,
        Sale = 2,
        Waste = 3,
        StockTaking = 4,
        StockTakingOperation = 4,
        ComplexProduction = 5,
        AdditionalComplexProduction = 6,
        TransferIn = 7,
        Transfer = 8,
        WriteOff = 11,
        PurchaseOrder = 12,
        Offers = 13,
        ProformaInvoice = 14,
        Consignment = 15,
        ConsignmentPurchase = 15,
        ConsignmentSale = 16,
        ConsignmentReturnToInvoice = 16,
        ConsignmentReturn = 17,
        ConsignmentSaleReturns = 17,
        SalesOrder = 19,
        /// <summary>A recipe's ingredients (22) and the product it makes (23): never exported, never pending.</summary>
        RecipeMaterial = 22,
        RecipeIngredient = 22,
        RecipeProduct = 23,
        DebitNote = 24,
        DebitNoteToClient = 24,
        CreditNote = 25,
        CreditNoteToClient = 25,
        WarrantyCard = 28,
        TransferOrder = 31,
        RestaurantOrder = 33,
        SaleReturn = 34,
        PartialPaymentAmountToRetain = 36,
        PurchaseReturn = 39,
        Onhold = 40,
        Fiscal = 41,
        Cashbox = 42,
        Receipt = 43,
        RevertReceipt = 44,
        ReceiptDelivery = 45,
        BarterReceiptRetail = 46
    }

    /// <summary>
    /// Where an operation is in its life. Each operation type names the states in which its Commit
    /// gives it a new number; an operation numbered by its Commit or read back from the database is
    /// <see cref="Committed"/>, which none of them names, so saving it again keeps its number.
    /// </summary>
    public enum OperationState
    {
        /// <summary>Built in memory, never saved.</summary>
        New = 0,
        /// <summary>
        /// These are other names for New.
        /// </summary>
        NewNotChecked = 0,
        NewAndNotChecked = 0,
        /// <summary>New, with its availability checked.</summary>
        NewAndChecked = 1,
        /// <summary>Saved on hold (a table's order, a draft): it is numbered when it is finished.</summary>
        Pending = 2,
        Closed = 3,
        Existing = 4,
        Saved = 5,
        Loaded = 6,
        /// <summary>Numbered by its Commit, or read back from the database with its number.</summary>
        Committed = 7
    }

    public enum ItemsManagementType
    {
        AveragePrice = 0,
        HistoryPriceOut = 1,
        PriceInByLocation = 2,
        AvgCostBusinessSite = 3,
        ItemLocationDetail = 4
    }

    public enum BasePaymentType
    {
        Cash = 1,
        BankTransfer = 2,
        /// <summary>
        /// Another name for BankTransfer.
        /// </summary>
        Transfer = 2,
        Card = 3,
        Check = 4,
        CreditCardNR = 5,
        FXC = 6,
        NonCash = 7,
        OnCredit = 8,
        Terminal = 9,
        Voucher = 10,
        CashInHome = 11
    }

    public enum TurnoverDirection
    {
        Expense = -1,
        Income = 1
    }

    public enum TurnoverType
    {
        NotDefined = 0,
        IncomeSale = 1,
        ExpensePurchase = 2,
        ChargePayment = 3,
        ReturnPayment = 4,
        Remittance = 5,
        Income = 6,
        Expense = 7,
        ShiftTotal = 8,
        Month = 9,
        LocationTotal = 10,
        PaymentType = 11
    }

    public enum ShiftStatus
    {
        Open = 0,
        Closed = 1,
        /// <summary>
        /// Another name for Closed.
        /// </summary>
        Close = 1
    }

    public enum CreateDatabaseType
    {
        Empty,
        SampleData
    }

    /// <summary>
    /// No explicit numbers: the values follow the order of declaration, so inserting or reordering
    /// members changes them.
    /// </summary>
    public enum DbTable
    {
        OPERATIONS,
        CASHBOOK,
        LOCATION,
        PARTNER,
        ITEM,
        USER,
        PAYMENT
    }

    /// <summary>
    /// Values follow the order of declaration, from Information (0) to Critical (5).
    /// </summary>
    public enum ErrorSeverity
    {
        Information,
        Warning,
        Error,
        Important,
        SystemError,
        Critical
    }

    public enum FiscalPrinterTaxGroup
    {
        A,
        B,
        C,
        D,
        E,
        Exempted,
        GroupA,
        GroupB,
        GroupC,
        GroupD
    }

    /// <summary>A barcode a receipt printer draws; the number is the type in the Datecs barcode command.</summary>
    public enum GeneratedBarcodeType
    {
        EAN13 = 2
    }

    /// <summary>
    /// Only InRange uses two values; see DataFilter.
    /// </summary>
    public enum DataFilterLogic
    {
        Equal,
        NotEqual,
        Greater,
        GreatOrEqual,
        Less,
        LessOrEqual,
        InRange,
        Contains,
        StartsWith
    }
}
