/*
 * Holds one cashbook entry as public settable properties, each tagged with a DbColumn attribute
 * that names a column matching the property, so data code from Warehouse.Data can fill it column
 * by column.
 */
using System;
using Warehouse.Data;

namespace Warehouse.OperationsMelleNor.Entities.Common
{
    public class CashbookRow
    {
        [DbColumn("ID")] public long ID { get; set; }
        /// <summary>
        /// Date and UserRealTime are value types, so an instance that never had them set holds
        /// DateTime.MinValue.
        /// </summary>
        [DbColumn("Date")] public DateTime Date { get; set; }
        [DbColumn("UserRealTime")] public DateTime UserRealTime { get; set; }
        [DbColumn("Description")] public string Description { get; set; }
        [DbColumn("OperType")] public int OperType { get; set; }
        [DbColumn("Type")] public int Type { get; set; }
        [DbColumn("Sign")] public int Sign { get; set; }
        [DbColumn("Profit")] public double Profit { get; set; }
        [DbColumn("UserCode")] public string UserCode { get; set; }
        [DbColumn("PartnerCode")] public string PartnerCode { get; set; }
        [DbColumn("ObjectCode")] public string ObjectCode { get; set; }
        [DbColumn("SubTypeName")] public string SubTypeName { get; set; }
    }
}
