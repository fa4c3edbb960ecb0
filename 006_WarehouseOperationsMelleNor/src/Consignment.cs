/*
 * Loads, saves and reconciles consignment operations. The static GetById and GetPending read the
 * header through BusinessDomain.DataAccessProvider. LoadDetails then fills the details through
 * ConfigurationNeo.DataProviderExtender, using the instance's retrieval mode. IsDirty is cleared
 * last, so the load itself doesn't count as an edit. Commit writes header and details inside one
 * DbTransaction, while RemainingConsignedQtty loads, once each, the consignments referenced by
 * another operation's details in CalculateRemainders mode and passes them to DetailsRemainingQtty,
 * which copies remaining quantities onto the matching details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;
using Warehouse.Data;
using Warehouse.Data.Model;

namespace Warehouse.OperationsMelleNor
{
    public class Consignment : Operation<ConsignmentDetail>, IAdditionalOperation
    {
        public OperationType Type
        {
            get { return OperationType; }
        }

        /// <summary>
        /// LoadDetails passes this mode to GetConsignmentDetails, so it must be set before
        /// LoadDetails runs; changing it afterwards has no effect on details already loaded.
        /// </summary>
        private RetrievalMode retrievalMode;

        public Consignment()
        {
            OperationType = OperationType.Consignment;
        }

        /// <summary>
        /// Registers GetById as the handler for OperationType.Consignment in the shared
        /// getByIdHandlers table when the class is first used.
        /// </summary>
        static Consignment()
        {
            getByIdHandlers.Add(OperationType.Consignment, GetById);
        }


        public RetrievalMode GetRetrievalMode()
        {
            return retrievalMode;
        }

        public void SetRetrievalMode(RetrievalMode retrievalMode)
        {
            this.retrievalMode = retrievalMode;
        }

        public static IManageableListModel<Consignment> GetAll(DataQuery querySet, bool all)
        {
            return ConfigurationNeo.DataProviderExtender.GetAllConsignments<Consignment>(querySet, all);
        }

        /// <summary>
        /// Returns null when no consignment has that id. It never sets the retrieval mode, so
        /// LoadDetails uses whatever retrievalMode holds on the freshly read object.
        /// </summary>
        public static Consignment GetById(long consignmentId)
        {
            var consignment = BusinessDomain.DataAccessProvider.GetOperationWithPartnerById<Consignment>(OperationType.Consignment, consignmentId);
            if (consignment == null)
                return null;

            consignment.LoadDetails();
            consignment.IsDirty = false;

            return consignment;
        }

        /// <summary>
        /// A call such as GetById(id) still binds to the one-parameter overload above, because C#
        /// prefers the candidate that needs no default argument, so this overload is reached only
        /// when a mode is passed explicitly.
        /// </summary>
        public static Consignment GetById(long consignmentId, RetrievalMode retrievalMode = RetrievalMode.Default)
        {
            var consignment = BusinessDomain.DataAccessProvider.GetOperationWithPartnerById<Consignment>(OperationType.Consignment, consignmentId);
            if (consignment == null)
                return null;

            consignment.SetRetrievalMode(retrievalMode);

            consignment.LoadDetails();
            consignment.IsDirty = false;

            return consignment;
        }

        /// <summary>
        /// Returns null when the partner has no pending consignment at that location; otherwise the
        /// details are loaded in Default mode.
        /// </summary>
        public static Consignment GetPending(long partnerId, long locationId)
        {
            var consignment = BusinessDomain.DataAccessProvider.GetPendingOperationWithPartner<Consignment>(OperationType.Consignment, partnerId, locationId);
            if (consignment != null)
            {
                consignment.SetRetrievalMode(RetrievalMode.Default);
                consignment.LoadDetails();
                consignment.IsDirty = false;
            }

            return consignment;
        }

        protected override void LoadDetails(bool usePriceIn)
        {
            // Clearing first makes a repeated load replace the details rather than append to them.
            details.Clear();
            details.AddRange(ConfigurationNeo.DataProviderExtender.GetConsignmentDetails<ConsignmentDetail>(GetRetrievalMode(), Id, PartnerId, LocationId));
            foreach (ConsignmentDetail detail in details)
            {
                // Each pass overwrites referenceDocumentId, so after the loop it holds the last
                // detail's value; with no details it keeps its earlier value.
                referenceDocumentId = detail.ReferenceDocumentId;
                detail.CalculateDiscountValue();
                detail.IsDirty = false;
            }
        }

        public Operation GetByOperationId(long operationId)
        {
            return GetById(operationId, RetrievalMode.Default);
        }

        public Operation GetPendingOperation(long partnerId, long locationId)
        {
            return GetPending(partnerId, locationId);
        }

        public override void Commit()
        {
            using (DbTransaction transaction = new DbTransaction(BusinessDomain.DataAccessProvider))
            {
                bool editMode = true;

                // The snapshot is taken before the id and the details' reference ids are changed
                // below.
                transaction.SnapshotObject(this);
                if (State == OperationState.NewNotChecked || State == OperationState.NewAndChecked)
                {
                    // A new consignment gets one fresh id that serves as both id and
                    // referenceDocumentId; an edited one keeps its existing referenceDocumentId.
                    referenceDocumentId = id = CreateNewId();
                    editMode = false;
                }

                // Every detail is stamped with the header's referenceDocumentId before saving;
                // GetConsignmentByFlowDetail later looks the consignment up by a detail's
                // ReferenceDocumentId.
                foreach (ConsignmentDetail detail in details)
                    detail.ReferenceDocumentId = referenceDocumentId;

                ConfigurationNeo.DataProviderExtender.AddUpdateConsignment(this, details.ToArray(), BusinessDomain.AppConfiguration.AllowNegativeAvailability);

                // Empty details are removed only when an existing consignment is edited, and only
                // after the save.
                if (editMode)
                    RemoveAllEmptyDetails();

                // Reached only if every step above succeeded; an exception leaves the using block
                // without Complete being called.
                transaction.Complete();
            }
        }

        public static void RemainingConsignedQtty<T>(Operation<T> oper, Boolean keepOldQtty)
            where T : OperationDetail
        {
            // The list capacity is an upper bound, since at most one consignment is loaded per
            // detail.
            ConsignmentFlow<T> consignmentFlowObj = new ConsignmentFlow<T>
                {
                    ConsignmentsList = new List<Consignment>(oper.Details.Count)
                };
            // Where runs lazily inside this loop, so the filter sees the consignments added so far
            // and skips details whose consignment is already loaded; for example, two details that
            // both reference consignment 7 load it once.
            foreach (var consignment in oper.Details.Where(consignmentFlowObj.IsDetailFromConsignmentFlow)
                                                    .Select<T, Consignment>(GetConsignmentByFlowDetail))
            {
                // A detail whose referenced consignment can't be loaded aborts the whole call with
                // ArgumentException, before any quantity is changed.
                if (consignment == null)
                    throw new ArgumentException(string.Format("some string {0} {1}", oper.Id, oper.ReferenceDocumentId), string.Empty);

                consignmentFlowObj.ConsignmentsList.Add(consignment);
            }
            DetailsRemainingQtty(oper, consignmentFlowObj.ConsignmentsList, keepOldQtty);
        }

        /// <summary>
        /// For each consignment detail, only the first matching detail of oper, as found by
        /// ConsignmentDetailComparer, is updated; details with no match are left unchanged.
        /// </summary>
        public static void DetailsRemainingQtty<T>(Operation<T> oper, IEnumerable<Consignment> consignments, Boolean keepOldQtty)
            where T : OperationDetail
        {
            foreach (var consignment in consignments)
            {
                foreach (var consignDetail in consignment.Details)
                {
                    var consignmentDetailComparer = new ConsignmentDetailComparer<T> {Detail = consignDetail};
                    T detail = oper.Details.Find(consignmentDetailComparer.ExistsConsignmentDetail);
                    if (detail != null)
                    {
                        // T must implement IConsignable, or this cast throws InvalidCastException.
                        IConsignable consDetail = (IConsignable) detail;
                        if (keepOldQtty)
                        {
                            // The detail's quantity is added back: a remaining quantity of 3 with
                            // a detail quantity of 2 gives 5.
                            consDetail.RemainingConsignedQuantity = consignDetail.RemainingQuantity + detail.Quantity;
                        }
                        else
                        {
                            // Here a remaining quantity of 3 stays 3, and the detail's quantity is
                            // reset to 0.
                            consDetail.RemainingConsignedQuantity = consignDetail.RemainingQuantity;
                            detail.Quantity = 0.0;
                        }
                    }
                }
            }
        }

        public static Dictionary<Int64, Int64> GetAllIdsWithInvoices()
        {
            return ConfigurationNeo.DataProviderExtender.GetConsignmentIDsWithInvoicedSales();
        }

        /// <summary>
        /// Loads in CalculateRemainders mode, the mode whose details supply the RemainingQuantity
        /// read by DetailsRemainingQtty.
        /// </summary>
        private static Consignment GetConsignmentByFlowDetail<T>(T detail)
            where T : OperationDetail
        {
            return GetById(detail.ReferenceDocumentId, RetrievalMode.CalculateRemainders);
        }

        /// <summary>
        /// Puts the -1 "All" entry first, followed by the three consignment types, each keyed by
        /// its OperationType value.
        /// </summary>
        public static KeyValuePair<int, string>[] GetAllConsignmentsTypeFilters()
        {
            var result = new List<KeyValuePair<int, string>>();

            result.Add(new KeyValuePair<int, string>(-1, Translator.GetString("All")));
            result.AddRange(GetAllConsignmentTypes());

            return result.ToArray();
        }

        private static KeyValuePair<int, string>[] GetAllConsignmentTypes()
        {
            KeyValuePair<int, string>[] values = {
                                                     new KeyValuePair<int, string>((int)OperationType.Consignment, Translator.GetOperationTypeGlobalName(OperationType.Consignment)),
                                                     new KeyValuePair<int, string>((int)OperationType.ConsignmentSale, Translator.GetOperationTypeGlobalName(OperationType.ConsignmentSale)),
                                                     new KeyValuePair<int, string>((int)OperationType.ConsignmentReturn, Translator.GetOperationTypeGlobalName(OperationType.ConsignmentReturn))
                                                 };
            return values;            
        }

        private sealed class ConsignmentFlow<OperDetail>
            where OperDetail : OperationDetail
        {

            public List<Consignment> ConsignmentsList;

            /// <summary>
            /// True only while no consignment in ConsignmentsList has an Id equal to the detail's
            /// ReferenceDocumentId.
            /// </summary>
            public bool IsDetailFromConsignmentFlow(OperDetail detail)
            {
                ConsignmentDetailFlow consignmentDetailFlow = new ConsignmentDetailFlow { ConsignmentFlowObj = this, Detail = detail };
                return ConsignmentsList.Find(consignmentDetailFlow.ConsignmentHasFlow) == null;
            }

            private sealed class ConsignmentDetailFlow
            {
                public ConsignmentFlow<OperDetail> ConsignmentFlowObj;
                public OperDetail Detail;


                public bool ConsignmentHasFlow(Consignment consignment)
                {
                    return consignment.Id == Detail.ReferenceDocumentId;
                }
            }

        }


        private sealed class ConsignmentDetailComparer<OperDetail>
            where OperDetail : OperationDetail
        {
            public ConsignmentDetail Detail;

            public bool ExistsConsignmentDetail(OperDetail detail)
            
            {
                // A detail matches only when the item id, lot id, lot and reference document are
                // equal, and PriceIn, PriceOut and Discount all pass Number.IsEqualTo.
                return detail.ItemId == Detail.ItemId
                       && Number.IsEqualTo(detail.PriceIn, Detail.PriceIn)
                       && Number.IsEqualTo(detail.PriceOut, Detail.PriceOut)
                       && Number.IsEqualTo(detail.Discount, Detail.Discount)
                       && detail.LotId == Detail.LotId
                       && (Lot.CompareLots(detail.Lot, Detail.Lot))
                       && detail.ReferenceDocumentId == Detail.ReferenceDocumentId;
            }
        }
    }
}
