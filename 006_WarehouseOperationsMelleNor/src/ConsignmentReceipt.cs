/*
 * Prints a consignment through the generic consignment receipt, giving its translated name, the
 * ConsignmentProtocol form layout and a subtitle. Both constructors set the same subtitle, the
 * second after the base has taken the given operation.
 */
using Warehouse.Business;
using Warehouse.Business.Documenting;
using Warehouse.Business.Operations;

namespace Warehouse.OperationsMelleNor
{
    public class ConsignmentReceipt : TConsignmentReceipt<ConsignmentDetail>
    {
        public override string Name
        {
            get { return Translator.GetString("Consignment"); }
        }

        public override string FormName
        {
            get { return "ConsignmentProtocol"; }
        }

        public ConsignmentReceipt()
            : base()
        {
            ReceiptSubTitle = Translator.GetString("for consignment of items");
        }

        public ConsignmentReceipt(Operation<ConsignmentDetail> consignment)
            : base(consignment)
        {
            ReceiptSubTitle = Translator.GetString("for consignment of items");
        }
    }
}
