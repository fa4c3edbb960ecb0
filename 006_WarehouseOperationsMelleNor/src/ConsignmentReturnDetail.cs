/*
 * One line of a consignment return: its sign is positive, the opposite of ConsignmentDetail, and
 * it keeps the remaining consigned quantity in a plain field for IConsignable.
 */
using Warehouse.Business.Operations;

namespace Warehouse.OperationsMelleNor
{
    public sealed class ConsignmentReturnDetail : PriceOutOperationDetail, IConsignable
    {
        private double remainingConsignedQuantity;

        public double RemainingConsignedQuantity
        {
            get { return remainingConsignedQuantity; }
            set { remainingConsignedQuantity = value; }
        }

        public ConsignmentReturnDetail()
        {
            sign = 1;
        }

        /// <summary>
        /// Zero passes; only negative quantities are rejected.
        /// </summary>
        protected override bool ValidateQuantityValue()
        {
            return quantity >= 0;
        }
    }
}
