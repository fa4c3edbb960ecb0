/*
 * Prints a consignment return through the generic consignment receipt, with the
 * ConsignmentReturnProtocol form, a translated name and a subtitle. The parameterless constructor
 * and the one that wraps an existing ConsignmentReturn both set the same subtitle after base
 * construction, so a change to the wording must be made in both.
 */
using Warehouse.Business;
using Warehouse.Business.Documenting;
using Warehouse.Business.Operations;

namespace Warehouse.OperationsMelleNor
{
    public sealed class ConsignmentReturnReceipt : TConsignmentReceipt<ConsignmentReturnDetail>
    {
        public override string Name
        {
            get { return Translator.GetString("Consignment Return..."); }
        }

        public override string FormName
        {
            get { return "ConsignmentReturnProtocol"; }
        }

        public ConsignmentReturnReceipt()
            : base()
        {
            ReceiptSubTitle = Translator.GetString("for consignment return of items");
        }

        public ConsignmentReturnReceipt(ConsignmentReturn consignmentReturn)
            : base(consignmentReturn)
        {
            ReceiptSubTitle = Translator.GetString("for consignment return of items");
        }
    }
}
