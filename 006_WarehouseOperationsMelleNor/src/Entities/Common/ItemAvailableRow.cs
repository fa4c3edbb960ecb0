/*
 * Pairs a good's code with a quantity, both read from like-named columns.
 */
using Warehouse.Data;

namespace Warehouse.OperationsMelleNor.Entities.Common
{
    public class ItemAvailableRow
    {
        [DbColumn("GoodCode")] public string GoodCode { get; set; }
        [DbColumn("Qtty")] public double Qtty { get; set; }
    }
}
