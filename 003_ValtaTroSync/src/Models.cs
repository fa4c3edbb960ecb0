/*
 * Plain data classes that carry catalog, payment, report and shift values between this program and
 * a sync partner. Most are property bags; the list wrappers pair a data list with a status string.
 * RootOperationsSync and its nested classes use System.Xml.Serialization attributes that fix the
 * XML element names for operations, their items and payments, and cashbook entries. The only class
 * that fetches data itself is ImportExportPaymentsTypesListSync, which fills its list from
 * PaymentType.GetAll().
 */
using Warehouse.Business.Entities;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ValtaTro.Sync
{

    public class ImportExportItemsGroupSync
    {
        public long Id { get; set; }
        public string? Name { get; set; }
        public long? ParentId { get; set; }
        public string? Code { get; set; }
    }

    public class ImportExportItemsGroupListSync
    {
        public List<ImportExportItemsGroupSync> data { get; set; }
        public string? status { get; set; }

        /// <summary>
        /// Starts data as an empty list, so a new instance can be appended to right away without a
        /// null check.
        /// </summary>
        public ImportExportItemsGroupListSync()
        {
            this.data = new List<ImportExportItemsGroupSync>();
        }

    }

    /// <summary>
    /// CategoryId, Price, PriceWP, Price1 to Price8 and Cost are non-nullable, so an unset value
    /// reads as 0. VatRate, Ratio and Id can be null, which keeps "not given" apart from zero.
    /// </summary>
    public class ImportExportItemSync
    {
        public long? Id { get; set; }
        public string? Code { get; set; }
        public string? Barcode { get; set; }
        public string? Barcode2 { get; set; }
        public string? Barcode3 { get; set; }
        public string? Name { get; set; }
        public string? Name2 { get; set; }
        public string? Description { get; set; }
        public string? Currency { get; set; }
        public string? Unit { get; set; }
        public string? Category { get; set; }
        public long CategoryId { get; set; }
        public string? Catalog1 { get; set; }
        public string? Catalog2 { get; set; }
        public string? Catalog3 { get; set; }
        public string? VatGroup { get; set; }
        public double? VatRate { get; set; }
        public string? ImageStamp { get; set; }
        public string? Parent { get; set; }
        public double? Ratio { get; set; }
        public double Price { get; set; }
        public double PriceWP { get; set; }
        public double Price1 { get; set; }
        public double Price2 { get; set; }
        public double Price3 { get; set; }
        public double Price4 { get; set; }
        public double Price5 { get; set; }
        public double Price6 { get; set; }
        public double Price7 { get; set; }
        public double Price8 { get; set; }
        public double Cost { get; set; }
    }

    public class ImportExportItemListSync
    {

        public List<ImportExportItemSync> data { get; set; }
        public string? status { get; set; }
        public List<string>? groups { get; set; }
        public List<string>? allGroups { get; set; }

        /// <summary>
        /// Unlike the other list wrappers, this constructor leaves data unassigned, so it stays
        /// null until a caller sets it.
        /// </summary>
        public ImportExportItemListSync()
        {
        }
    }

    /// <summary>
    /// PaymentMethod holds a number rather than a name, because LoadPaymentsTypes casts the
    /// entity's BaseType to int.
    /// </summary>
    public class ImportExportPaymentsTypesSync
    {
        public string? Name { get; set; }
        public int PaymentMethod { get; set; }
    }

    public class ImportExportPaymentsTypesListSync
    {
        public List<ImportExportPaymentsTypesSync> data { get; set; }
        public string? status { get; set; }

        public ImportExportPaymentsTypesListSync()
        {
            this.data = new List<ImportExportPaymentsTypesSync>();
        }

        /// <summary>
        /// Each call appends one entry per payment type returned by PaymentType.GetAll() and never
        /// clears data. Calling it twice on the same instance lists every type twice.
        /// </summary>
        public void LoadPaymentsTypes()
        {
            foreach (var item in PaymentType.GetAll())
            {
                // Only the name and the integer value of BaseType are copied. Any other fields of
                // the payment type entity are dropped.
                data.Add(new ImportExportPaymentsTypesSync()
                {
                    Name = item.Name,
                    PaymentMethod = (int)item.BaseType
                });
            }
        }
    }

    public class ImportExportLabelTemplateSync
    {
        public string? Name { get; set; }
        public string? Definition { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public bool IsActive { get; set; }
    }

    public class ImportExportLabelTemplateListSync 
    {
        public string? status { get; set; }
        /// <summary>
        /// The list is created by the initializer, so data is never null right after construction
        /// even though no constructor is written.
        /// </summary>
        public List<ImportExportLabelTemplateSync> data { get; set; } = new List<ImportExportLabelTemplateSync>();
    }

    public class OperationsReportParamsSync
    {
        public DateTimeOffset startDate { get; set; }
        public DateTimeOffset endDate { get; set; }
        public long idOperationFrom { get; set; }
        public long idPaymentFrom { get; set; }
        public long idCashbookFrom { get; set; }
        public string objectCode { get; set; }
        public string opertypes { get; set; }
        public List<long> acctsToResend { get; set; }
        public bool cobrosSueltos { get; set; }
        public bool stockTakingCountedOnly { get; set; }

        /// <summary>
        /// An instance with nothing set sends empty strings, DateTimeOffset.MinValue dates and -1
        /// for the three starting ids. acctsToResend gets no value here and stays null, and both
        /// flags default to false.
        /// </summary>
        public OperationsReportParamsSync()
        {
            objectCode = string.Empty;
            opertypes = string.Empty;

            startDate= DateTimeOffset.MinValue;
            endDate = DateTimeOffset.MinValue;
            idOperationFrom = -1;
            idCashbookFrom = -1;
            idPaymentFrom = -1;
        }
    }

    public class CloseOperationsParamsSync
    {
        /// <summary>
        /// With the empty constructor, an unset date keeps default(DateTime), which is
        /// DateTime.MinValue.
        /// </summary>
        public DateTime date { get; set; }

        public CloseOperationsParamsSync()
        {
        }
    }

    public class SyncResponse
    {
        public string? Status { get; set; }
        public string? Message { get; set; }
    }

    /// <summary>
    /// XmlSerializer writes and expects the root element under the name Root, not under the class
    /// name.
    /// </summary>
    [XmlRoot("Root")]
    public class RootOperationsSync
    {
        /// <summary>
        /// SyncId has no initializer, so it is null until set. The three Last ids default to 0.
        /// </summary>
        public string SyncId { get; set; }
        public long LastOperationsId { get; set; }
        public long LastPaymentId { get; set; }
        public long LastCashbookId { get; set; }

        /// <summary>
        /// Because XmlElement is placed on a list, each operation is written as its own Operations
        /// element directly under Root, with no wrapping element. For example, two operations give
        /// two sibling Operations elements.
        /// </summary>
        [XmlElement("Operations")]
        public List<OperationSync> Operations { get; set; } = new List<OperationSync>();

        /// <summary>
        /// CashbookSyncs follows the same rule: one CashbookSyncs element per entry, placed
        /// directly under Root.
        /// </summary>
        [XmlElement("CashbookSyncs")]
        public List<CashbookSync> CashbookSyncs { get; set; } = new List<CashbookSync>();
    }

    public class OperationSync
    {

        public long Acct { get; set; }
        public DateTime Date { get; set; }
        public DateTime DateIssued { get; set; }
        public long OperType { get; set; }
        public long ObjectId { get; set; }
        public string? ObjectCode { get; set; }
        public string? PartnerCode { get; set; }
        public string? UserCode { get; set; }
        public double AmountTotal { get; set; }
        public double AmountTotalIn { get; set; }
        public string? Note { get; set; }
        public string? InvoiceNumber { get; set; }
        public DateTime InvoiceDate { get; set; }

        /// <summary>
        /// Unlike the nullable code strings above, this one starts as an empty string, so it is
        /// present even when no transfer target is set.
        /// </summary>
        public string TransferObjectCode { get; set; } = string.Empty;

        /// <summary>
        /// XmlArray and XmlArrayItem produce a wrapper. Two items serialize as one Items element
        /// that holds two Item elements.
        /// </summary>
        [XmlArray("Items")]
        [XmlArrayItem("Item")]
        public List<ItemDetailSync> Items { get; set; } = new List<ItemDetailSync>();

        /// <summary>
        /// Payments works the same way: one Payments wrapper with a Payment child for each entry.
        /// </summary>
        [XmlArray("Payments")]
        [XmlArrayItem("Payment")]
        public List<PaymentSync> Payments { get; set; } = new List<PaymentSync>();
    }

    public class CashbookSync
    {
        public long ID { get; set; }
        public DateTime Date { get; set; }
        public DateTime UserRealTime { get; set; }
        public string? Description { get; set; }
        public int OperType { get; set; }
        public int Type { get; set; }
        public int Sign { get; set; }
        public double Profit { get; set; }
        public string? UserCode { get; set; }
        public string? PartnerCode { get; set; }
        public string? ObjectCode { get; set; }
        public string? SubTypeName { get; set; }
    }

    /// <summary>
    /// VatOut and VatIn are nullable, so a line can carry no VAT value at all. The quantity, price
    /// and total fields fall back to 0.
    /// </summary>
    public class ItemDetailSync
    {
        public long ItemId { get; set; }
        public string? ItemCode { get; set; }
        public string? Category { get; set; }
        public string? ItemName { get; set; }
        public double Qtty { get; set; }
        public double Discount { get; set; }
        public double Price { get; set; }
        public double PriceIn { get; set; }
        public double AmountTotal { get; set; }
        public double AmountTotalIn { get; set; }
        public double? VatOut { get; set; }
        public double? VatIn { get; set; }
    }

    public class PaymentSync
    {
        public string? PaymentMethod { get; set; }
        public string? PaymentTypeName { get; set; }
        public double AmountTotal { get; set; }
        public string? CurrencyName { get; set; }
        public double CurrencyRate { get; set; }
    }

    public class ECReceiptSync
    {
        /// <summary>
        /// Total is a decimal, while the amounts on the other classes in this file are double.
        /// </summary>
        public decimal Total { get; set; }
        public string? FMID { get; set; }
        public string? ECRID { get; set; }
        public long ReceiptID { get; set; }
        public long ReceiptType { get; set; }
    }

    public class AvailableReportParamsSync
    {
        public string? catalog { get; set; }
        /// <summary>
        /// objectCodes is a single string that starts empty, not a list.
        /// </summary>
        public string objectCodes { get; set; } = string.Empty;
    }

    /// <summary>
    /// Availability is nested in three levels: the root holds one entry per objectCode, and each
    /// entry holds its own per-item list. Both lists start empty.
    /// </summary>
    public class RootItemAvailabilitySync
    {
        public List<LocationItemAvailabilitySync> LocationItemAvailabilities { get; set; } = new List<LocationItemAvailabilitySync>();
    }

    public class LocationItemAvailabilitySync
    {
        public string objectCode { get; set; } = string.Empty;
        public List<ItemAvailabilitySync> ItemsAvailability { get; set; } = new List<ItemAvailabilitySync>();
    }



    public class ItemAvailabilitySync
    {
        public string? Code { get; set; }
        public double Amount { get; set; }
        public double PriceIn { get; set; }
    }

    /// <summary>
    /// Only carries a message, which it passes to the base Exception. It adds no fields of its own.
    /// </summary>
    public class ExceptionImportId : Exception
    {
        public ExceptionImportId(string message) : base(message) { }
    }

    /// <summary>
    /// Amounts and dates default to 0 and DateTime.MinValue. The four string fields start empty
    /// rather than null.
    /// </summary>
    public class ShiftSync
    {
        public DateTime DateTimeOpen { get; set; }
        public DateTime DateTimeClose { get; set; }
        public double TotalOpen { get; set; }
        public double TotalFinal { get; set; }
        public double TotalWithdrawal { get; set; }
        public double DiffClose { get; set; }
        public int Status { get; set; }

        public string objectCode { get; set; } = string.Empty;
        public string userCode { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Details { get; set; } = string.Empty;
    }    


    /// <summary>
    /// Unlike the other list wrappers, this one has no status field, only the list, which starts
    /// empty.
    /// </summary>
    public class ShiftListSync
    {

        public List<ShiftSync> data { get; set; } = new List<ShiftSync>();
    }


    public class CloseShiftParamsSync
    {
        public DateTime datetime { get; set; }
        public string? userCode { get; set; }
        /// <summary>
        /// objectCode defaults to an empty string while userCode may be null, so an unset user and
        /// an unset object reach the receiver as different values.
        /// </summary>
        public string objectCode { get; set; } = string.Empty;
    }

    public class CheckDocumentsIdsParamsSync
    {
        public List<string>? idsToCheck { get; set; }
    }

    /// <summary>
    /// Both members are nullable, so an unset request carries null rather than an empty list.
    /// </summary>
    public class CheckTicketsParamsSync
    {
        public string? objectCode { get; set; }
        public List<long>? ticketNumbers { get; set; }
    }



}
