/*
 * Holds one operation line as a flat row in which good, object, partner, user, invoice and pricing
 * values sit side by side. Each property carries a DbColumn attribute naming the column of the
 * same name, so one result row fills one instance.
 */
using System;
using Warehouse.Data;

namespace Warehouse.OperationsMelleNor.Entities.Common
{
    public class OperationRow
    {
        [DbColumn("ID")] public long ID { get; set; }
        [DbColumn("GoodID")] public long GoodID { get; set; }
        [DbColumn("GoodCode")] public string GoodCode { get; set; }
        [DbColumn("GoodBarcode1")] public string GoodBarcode1 { get; set; }
        [DbColumn("ItemGroup")] public string ItemGroup { get; set; }
        [DbColumn("ItemGroupRoot")] public string ItemGroupRoot { get; set; }
        [DbColumn("GoodName")] public string GoodName { get; set; }
        [DbColumn("ObjectID")] public long ObjectID { get; set; }
        [DbColumn("ObjectCode")] public string ObjectCode { get; set; }
        [DbColumn("ObjectName")] public string ObjectName { get; set; }
        [DbColumn("PartnerCode")] public string PartnerCode { get; set; }
        [DbColumn("PartnerName")] public string PartnerName { get; set; }
        [DbColumn("UserCode")] public string UserCode { get; set; }
        [DbColumn("Acct")] public long Acct { get; set; }
        [DbColumn("InvoiceNumber")] public string InvoiceNumber { get; set; }
        [DbColumn("InvoiceDate")] public DateTime InvoiceDate { get; set; }
        [DbColumn("Date")] public DateTime Date { get; set; }
        [DbColumn("UserRealTime")] public DateTime UserRealTime { get; set; }
        /// <summary>
        /// OperType is long here, while CashbookRow and PaymentRow declare it as int, so copying it
        /// into those classes needs an explicit cast.
        /// </summary>
        [DbColumn("OperType")] public long OperType { get; set; }
        /// <summary>
        /// Prices, VAT, quantity, discount and totals are all doubles, and the class computes none
        /// of them. Total and TotalIn therefore hold whatever the data supplied, not Qtty
        /// multiplied by a price.
        /// </summary>
        [DbColumn("PriceIn")] public double PriceIn { get; set; }
        [DbColumn("PriceOut")] public double PriceOut { get; set; }
        [DbColumn("VATIn")] public double VATIn { get; set; }
        [DbColumn("VATOut")] public double VATOut { get; set; }
        [DbColumn("Qtty")] public double Qtty { get; set; }
        [DbColumn("Discount")] public double Discount { get; set; }
        [DbColumn("Currency")] public string Currency { get; set; }
        [DbColumn("Note")] public string Note { get; set; }
        [DbColumn("Total")] public double Total { get; set; }
        [DbColumn("TotalIn")] public double TotalIn { get; set; }
        [DbColumn("GroupBy")] public string GroupBy { get; set; }
        [DbColumn("TransferToObjectCode")] public string TransferToObjectCode { get; set; }
        /// <summary>
        /// AvailableEnd is a string, unlike the double Qtty, so any numeric use of it needs parsing
        /// first.
        /// </summary>
        [DbColumn("AvailableEnd")] public string AvailableEnd { get; set; }
    }
}
