/*
 * Describes one line of a consignment as a price-out detail that works with saved lots and keeps
 * its remaining consigned quantity in a database column. Discount and original-price changes go
 * through the base calculation helpers.
 */
using Warehouse.Business;
using Warehouse.Business.Operations;
using Warehouse.Data;

namespace Warehouse.OperationsMelleNor
{
    public class ConsignmentDetail : PriceOutOperationDetail
    {
        [DbColumn(DataField.RemainingConsignedQtty)]
        public double RemainingQuantity { get; set; }

        public override bool UsesSavedLots
        {
            get { return true; }
        }

        public ConsignmentDetail()
        {
            sign = -1;
            // With lot management on, the lot starts at -1; otherwise it is fixed at 1.
            lotId = BusinessDomain.AppConfiguration.ItemsManagementUseLots ? -1 : 1;
        }

        public override void DiscountEvaluate(double discountPercent)
        {
            CalculateDiscount(discountPercent);
        }

        public override void DiscountValueEvaluate(double value)
        {
            CalculateValueDiscount(value);
        }

        public override void OriginalPriceOutEvaluate(double value)
        {
            OriginalPriceOut = value;
            // The stored discount percent is applied again, so a 10 percent discount stays 10
            // percent of the new original price.
            DiscountEvaluate(discount);
        }
    }
}
