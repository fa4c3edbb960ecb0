/*
 * Loads and saves consignment returns, registered as an add-in under the operations extension
 * path. GetById and GetPending read the header through BusinessDomain.DataAccessProvider, load the
 * details through base.LoadDetails(false), and then clear IsDirty. Commit saves the header and
 * details in one DbTransaction and then invalidates the items cache.
 */
using ValtaTro.Addins;
using Warehouse.Business;
using Warehouse.Business.Operations;
using Warehouse.Data;
using Warehouse.Data.Model;

namespace Warehouse.OperationsMelleNor
{
    [Extension("/Warehouse/Business/Operations")]
    public sealed class ConsignmentReturn : Operation<ConsignmentReturnDetail>, IAdditionalOperation
    {
        public OperationType Type
        {
            get { return operationType; }
        }

        public ConsignmentReturn()
        {
            operationType = OperationType.ConsignmentReturn;
        }
        /// <summary>
        /// Registers GetById as the handler for OperationType.ConsignmentReturn in getByIdHandlers
        /// when the class is first used.
        /// </summary>
        static ConsignmentReturn()
        {
            getByIdHandlers.Add(OperationType.ConsignmentReturn, GetById);
        }

        public Operation GetByOperationId(long returnId)
        {
            return GetById(returnId);
        }

        public Operation GetPendingOperation(long partnerId, long locationId)
        {
            return GetPending(partnerId, locationId);
        }

        public static IManageableListModel<ConsignmentReturn> GetAll(DataQuery querySet, bool someBool)
        {
            return ConfigurationNeo.DataProviderExtender.GetAllConsignmentReturns<ConsignmentReturn>(querySet);
        }

        /// <summary>
        /// Returns null when no return has that id, in which case no details are loaded.
        /// </summary>
        public static ConsignmentReturn GetById(long returnId)
        {
            ConsignmentReturn consignmentReturn = BusinessDomain.DataAccessProvider.GetOperationWithPartnerById<ConsignmentReturn>(OperationType.ConsignmentReturn, returnId);
            if (consignmentReturn != null)
            {
                consignmentReturn.LoadDetails();
                consignmentReturn.IsDirty = false;
            }

            return consignmentReturn;
        }

        public static ConsignmentReturn GetPending(long partnerId, long locationId)
        {
            var consignmentReturn = BusinessDomain.DataAccessProvider.GetPendingOperationWithPartner<ConsignmentReturn>(OperationType.ConsignmentReturn, partnerId, locationId);
            if (consignmentReturn != null)
            {
                consignmentReturn.LoadDetails();
                consignmentReturn.IsDirty = false;
            }

            return consignmentReturn;
        }

        /// <summary>
        /// Always passes false to the base detail loader, whatever caller invokes it.
        /// </summary>
        public override void LoadDetails()
        {
            base.LoadDetails(false);
        }

        public override void Commit()
        {
            using (DbTransaction transaction = new DbTransaction(BusinessDomain.DataAccessProvider))
            {
                transaction.SnapshotObject(this);

                bool editMode = true;

                // Unlike Consignment.Commit, NewAndNotChecked is also treated as new here; only
                // the id is assigned, and the details keep their own ReferenceDocumentId.
                if (State == OperationState.NewNotChecked || State == OperationState.NewAndChecked || State == OperationState.NewAndNotChecked)
                {
                    id = CreateNewId();
                    editMode = false;
                }

                ConfigurationNeo.DataProviderExtender.AddUpdateConsignmentReturn(this, details.ToArray(), BusinessDomain.AppConfiguration.AllowNegativeAvailability, DataField.Operation_WasPostedInNAV);
                // Invalidated right after the save, so later item reads don't rely on cached
                // values from before this return.
                InvalidateItemsCache();

                // Empty details are dropped only for an edited return, after saving; Complete is
                // reached only when every step succeeded.
                if (editMode)
                    RemoveAllEmptyDetails();

                transaction.Complete();
            }
        }
    }
}
