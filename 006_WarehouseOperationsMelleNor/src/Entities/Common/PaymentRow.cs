/*
 * Holds one payment as a row of column-tagged properties, carrying its method, amount and currency
 * together with the object, partner, user and Acct it belongs to.
 */
using System;
using Warehouse.Data;

namespace Warehouse.OperationsMelleNor.Entities.Common
{
    public class PaymentRow
    {
        [DbColumn("ID")] public long ID { get; set; }
        [DbColumn("PaymentMethod")] public string PaymentMethod { get; set; }
        [DbColumn("PaymentTypeName")] public string PaymentTypeName { get; set; }
        [DbColumn("Amount")] public double Amount { get; set; }
        [DbColumn("CurrencyName")] public string CurrencyName { get; set; }
        /// <summary>
        /// CurrencyRate is stored beside Amount, and the class applies no conversion, so any rate
        /// arithmetic happens in calling code.
        /// </summary>
        [DbColumn("CurrencyRate")] public double CurrencyRate { get; set; }
        [DbColumn("GroupBy")] public string GroupBy { get; set; }
        [DbColumn("ObjectCode")] public string ObjectCode { get; set; }
        [DbColumn("Acct")] public long Acct { get; set; }
        [DbColumn("OperType")] public int OperType { get; set; }
        /// <summary>
        /// Both dates default to DateTime.MinValue if they are never set.
        /// </summary>
        [DbColumn("Date")] public DateTime Date { get; set; }
        [DbColumn("UserRealTime")] public DateTime UserRealTime { get; set; }
        [DbColumn("PartnerCode")] public string PartnerCode { get; set; }
        [DbColumn("UserCode")] public string UserCode { get; set; }
    }
}
