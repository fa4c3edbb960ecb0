/*
 * The commands a device can carry out, which a driver reports through
 * DriverBase.SupportedCommands. The base class returns a new empty list on each call and
 * subclasses add their own, so a caller may change the list it gets without touching the driver.
 */
namespace Warehouse.Business.Devices
{
    /// <summary>The jobs a driver can say its device does (DriverBase.SupportedCommands).</summary>
    public enum DeviceCommands
    {
        /// <summary>
        /// Values are numbered from 0 in declaration order, so inserting or moving a member changes
        /// the number of every later one wherever such a number was stored.
        /// </summary>
        AddFiscalTextLine, AddFiscalTextLineBold, AddItemToReceipt, AddNonFiscalTextLine, CancelCheck, CancelCheckProgress,
        CashIn, CashOut, CloseCashReceipt, CloseCasheDrawer, CloseFiscal, CloseNonFiscal, DailyClosure, DailyFinancialReport,
        DisplayClear, DisplayLowerText, DisplayName, DisplayNameQttyPrice, DisplayPrice, DisplayText, DisplayTextAndTime,
        DisplayWelcomeMessage, GetLastDock, GetLastFiscalMemoryRecord, GetOptionValue, ItemGroupSelfItemSaleDecimalQuantity,
        ItemGroupsSelfPack, ItemInfoSelf, ItemInfoSelfPack, ItemInfoWithQuantity, ItemSelfCancelationMode, ItemWeigh,
        ItemsCancel, ItemsGroupSelfCancelationMode, ItemsGroupSelfItemNotFoundSale, ItemsGroupSelfItemSale, ItemsPack,
        ItemsSelfPack, LastDocNoFiscalTax, OpenCashDrawer, OpenCashReceipt, OpenCasheDrawer, OpenMoneyBox, OpenMoneyDrawer,
        OpenNonFiscalReceipt, PAPER_CUT, Payment, PrintBarcode, PrintBarcodeLabel, PrintFiscalInvoice, PrintFiscalMemoryReport,
        PrintFiscalReport, PrintLabel, PrintLastReceiptInfo, PrintReceipt, PrintReceiptCopy, PrintReceiptDocument,
        PrintReferenceReceiptDocument, PrintReturnReceiptDocument, PrintShortFiscalMemoryReport, PrintTransferReceipt,
        PrintZigZagBarcode, ProgrammingAccessRequest, RepeatDocument, SetAmountColumnPosition, Status, SubTotal, TransactionStatus
    }
}
