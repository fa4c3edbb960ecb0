/*
 * Declares three contracts: a settable remaining consigned quantity, a three-valued retrieval
 * mode, and one large data-access interface for warehouse documents. The interface covers credit
 * and debit notes, returns, write-offs, proformas, transformations, warranty cards, consignments,
 * orders, offers and transfers, along with cost, availability, cleanup, import and reporting
 * routines. Its only declared state is the settable Provider property. Most document kinds share
 * one shape: a generic GetAll method taking a DataQuery and returning a LazyListModel, an
 * AddUpdate method taking a header object and an array of detail objects, and often a Report
 * method returning a DataQueryResult.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Data;
using Warehouse.Data.Model;

namespace Warehouse.OperationsMelleNor
{
    /// <summary>
    /// Lets a type expose how much of a consigned quantity is still outstanding; the property has
    /// both a getter and a setter, so callers can adjust it as well as read it.
    /// </summary>
    public interface IConsignable
    {
        double RemainingConsignedQuantity { get; set; }
    }

    /// <summary>
    /// Passed to GetConsignmentDetails to choose among three ways of retrieving consignment
    /// details.
    /// </summary>
    public enum RetrievalMode
    {
        Default,
        Group,
        CalculateRemainders
    }

    /// <summary>
    /// Every member is generic, untyped (object) or DataQuery-based, so the interface itself fixes
    /// no entity classes for headers or details.
    /// </summary>
    public interface IDataAccessNeo
    {
        /// <summary>
        /// Settable, so the provider can be assigned after the implementing object has been
        /// created.
        /// </summary>
        DataProvider Provider { get; set; }

        /// <summary>
        /// Reads and returns the highest invoice number for a given operation type.
        /// </summary>
        /// <param name="operationNumber">Operation type  code (SIC-number)</param>
        /// <param name="operationType">Operation type</param>
        long? GetDocumentNumberForOperation(long operationNumber, long operationType);
        #region Credit notes CRUD operations
        LazyListModel<T> GetAllCreditNotes<T>(DataQuery dataQuery);
        /// <summary>
        /// Header and details are typed as object, so any entity type can be passed; the
        /// negative-quantity flag and the price field are handed to the implementation unchanged.
        /// </summary>
        void AddUpdateCreditNote(object noteObject, object[] noteDetailObjects, bool allowNegativeQty, DataField priceOutField);
        #endregion Credit notes CRUD operations

        #region Debit notes CRUD operations
        LazyListModel<T> GetAllDebitNotes<T>(DataQuery dataQuery);
        void AddUpdateDebitNote(object noteObject, object[] noteDetailObjects, bool allowNegativeQty, DataField priceOutField);
        /// <summary>
        /// Each result entry holds one long and two doubles, selected by an int operation type and
        /// by whether VAT is included.
        /// </summary>
        List<ObjectsContainer<long,double,double>> GetNoteTotals(int operType, bool vatIncluded);
        #endregion

        /// <summary>
        /// Sale returns use the same list and save signatures as credit and debit notes.
        /// </summary>
        LazyListModel<T> GetAllSaleReturns<T>(DataQuery dataQuery);
        void AddUpdateSaleReturn(object returnObject, object[] returnDetailObjects, bool allowNegativeQty, DataField priceOutField);
        #region Sale returns operations

        DataQueryResult ReportSaleReturns(DataQuery querySet);

        #endregion

        LazyListModel<T> GetAllWriteOff<T>(DataQuery dataQuery);
        void AddUpdateWriteOff(object operation, object[] details, bool allowNegativeQty, DataField priceOutField);
        #region End Return operations
        
        DataQueryResult ReportWriteOff(DataQuery querySet);

        #endregion

        LazyListModel<T> GetAllProformaInvoices<T>(DataQuery dataQuery);
        void AddUpdateProformaInvoice(object document, object[] details, bool allowNegativeQuantity, DataField priceOutField);

        /// <summary>
        /// Unlike most getters, this takes no DataQuery, and transformations have their own by-id
        /// lookup and delete instead of the detail-array save pattern.
        /// </summary>
        LazyListModel<T> GetAllTransformations<T>();
        T GetTransformationById<T>(long transformationId);
        void AddUpdateTransformation(object transformationObject);
        void DeleteTransformation(long transformationId);

        // warranty cards
        LazyListModel<T> GetAllWarrantyCards<T>(DataQuery dataQuery);
        void AddUpdateWarrantyCard(object document, object[] details, bool allowNegativeQuantity, DataField priceOutField);

        #region Consignments CRUD operations

        /// <summary>
        /// Returns IManageableListModel rather than LazyListModel. The all parameter defaults to
        /// false, so callers that omit it get the non-all form.
        /// </summary>
        IManageableListModel<T> GetAllConsignments<T>(DataQuery dataQuery, bool all = false);

        /// <summary>
        /// Unlike most document kinds, the consignment save takes no price-out field.
        /// </summary>
        void AddUpdateConsignment(object consignment, object[] details, bool allowNegativeQuantities);

        /// <summary>
        /// The mode decides how details are retrieved for the given operation, partner and location
        /// ids.
        /// </summary>
        LazyListModel<T> GetConsignmentDetails<T>(RetrievalMode mode,long operationId, long partnerId, long locationId);

        DataQueryResult ReportConsignments(DataQuery querySet);
        DataQueryResult ReportConsigneesDebt(DataQuery querySet);
        DataQueryResult ReportConsignmentsFlow(DataQuery querySet);

        /// <summary>
        /// Returns a plain long, whereas GetDocumentNumberForOperation returns a nullable long.
        /// </summary>
        long GetLastConsignmentInvoiceNumber(long operationNumber);

        /// <summary>
        /// Maps one long id to another; the name ties the keys to consignments that have invoiced
        /// sales.
        /// </summary>
        Dictionary<long, long> GetConsignmentIDsWithInvoicedSales();

        #region Consignment returns public

        IManageableListModel<T> GetAllConsignmentReturns<T>(DataQuery dataQuery);

        void AddUpdateConsignmentReturn(object consignmentReturn, object[] details, bool allowNegativeQuantities, DataField priceOutField);

        /// <summary>
        /// Takes a cutoff date and one location id.
        /// </summary>
        void DeleteSalesOfClosedConsignments(System.DateTime dateTime, long locationId);

        #endregion

        #endregion
       

        #region Purchase Returns crud operations

        LazyListModel<T> GetAllPurchaseReturns<T>(DataQuery dataQuery);

        /// <summary>
        /// Like the sales-order save, this takes no price-out field.
        /// </summary>
        void AddUpdatePurchaseReturn(object purchaseReturn, object[] purchaseReturnDetails, bool allowNegativeQuantities);

        DataQueryResult ReportPurchaseReturns(DataQuery querySet);

        #endregion

        #region Sales orders crud operations

        LazyListModel<T> GetAllSalesOrders<T>(DataQuery dataQuery);

        /// <summary>
        /// Takes only the header and the details, with no negative-quantity flag and no price
        /// field.
        /// </summary>
        void AddUpdateSalesOrder(object orderObject, object[] orderDetailObjects);

        DataQueryResult ReportSalesOrders(DataQuery querySet);

        #endregion

        #region Purchase orders

        LazyListModel<T> GetAllPurchaseOrders<T>(DataQuery dataQuery);

        void AddUpdatePurchaseOrder(object operation, object[] details, bool allowNegativeQuantity, DataField priceOutField);

        DataQueryResult ReportPurchaseOrders(DataQuery querySet);

        #endregion

        #region Offers / Orden de venta

        LazyListModel<T> GetAllOffers<T>(DataQuery dataQuery);

        void AddUpdateOffer(object operation, object[] details, bool allowNegativeQuantity, DataField priceOutField);

        DataQueryResult ReportOffers(DataQuery querySet);

        #endregion

        #region Cashbook

        DataQueryResult ReportCashBook(DataQuery querySet);
        DataQueryResult ReportCashBookIncomeCurrencies(DataQuery querySet);

        #endregion

        #region Cost methods

        /// <summary>
        /// Each entry packs three longs, a date and an OperationType for output details between the
        /// two dates.
        /// </summary>
        List<ObjectsContainer<long,long,System.DateTime,OperationType,long>> GetOutputOperationDetails<T>(System.DateTime fromDate,System.DateTime toDate);

        /// <summary>
        /// One overload derives the new cost from the items management type. The other takes the
        /// old and new price-in and VAT-in values explicitly.
        /// </summary>
        void UpdateOperationDetailPriceIn(long detailId, ItemsManagementType itemsManagementType);

        void UpdateOperationDetailPriceIn(long detailId, double oldPriceIn, double oldVatIn, double priceIn, double vatIn);

        void RecalculateItemPriceIn(long itemId, ItemsManagementType itemsManagementType);

        void RecalculateItemsPriceIn(ItemsManagementType itemsManagementType);

        /// <summary>
        /// Quantity and currency precisions are passed as ints next to the raw availability and
        /// price values.
        /// </summary>
        void SetItemAvailability(long itemId, long locationId, double availability, double priceIn,int quantityPrecision, int currencyPrecision);

        List<ObjectsContainer<long,double,long>> GetListItemForGlobalProduction(System.DateTime date);
        /// <summary>
        /// Both automatic-conversion lookups take a date, a location and a list of group ids, and
        /// return item id and quantity pairs.
        /// </summary>
        List<ObjectsContainer<long,double>> GetListItemForAutomaticTransfer(System.DateTime date, long locationId, List<long> groups);

        List<ObjectsContainer<long,double>> GetListItemForAutomaticMaterialProductionConvertion(System.DateTime date, long locationId, List<long> groups);
        #endregion
        
        #region Clean up
        /// <summary>
        /// Reports progress as a double and messages as strings through the two callbacks, and
        /// returns an int count. The three flags control what the cleanup keeps or recalculates.
        /// </summary>
        int CleanUpData(System.DateTime date, bool keepNPDoc, bool recalculateAveragePrice,bool excludeStockTaking, System.Action<double> callbackProgress, System.Action<string> callbackMessage);
        #endregion

        #region Import from business console
        /// <summary>
        /// Takes a table name and a list of DbParam values. The second overload also takes the id
        /// of the row to update.
        /// </summary>
        void InsertQueryImport(string table, List<DbParam> parameters);
        void InsertUpdateQueryImport(string table, long idUpdate, List<DbParam> parameters);
        #endregion

        #region ConsoleTouch
        Warehouse.Business.Entities.ApplicationLogEntry GetEntryByExportId(string id);
        #endregion

        #region Delete mode operations
        
        void DeleteAllOperationsAfterExportOperations(System.DateTime before);
        /// <summary>
        /// Uses the same progress and message callback pattern as CleanUpData and returns an int.
        /// </summary>
        int DeleteReplaceItem(long deleteItemId, long replacementItemId, Action<double> callbackProgress, Action<string> callbackMessage);
        /// <summary>
        /// Applies a fixed cost to one item at one location within a date range and returns an int.
        /// </summary>
        int RepareCost(System.DateTime from, System.DateTime to, long itemId, long locationId, double cost);

        #endregion

        #region Global production operations

       /// <summary>
       /// Recupera las fechas donde se realizo al menos una produccion desde date-time inicio a date-time end.
       /// </summary>
        List<System.DateTime> GetProductionDatesForGlobalProduction(System.DateTime dateTimeIni, System.DateTime dateTimeEnd);
        /// <summary>
        /// Retrieves a list of dates with raw production operations within the specified range.
        /// </summary>
        List<System.DateTime> GetProductionDatesForConvertToRawMaterial(System.DateTime dateTimeIni, System.DateTime dateTimeEnd, long locationId, List<long> groups);
        /// <summary>
        /// Takes no arguments. The sibling build method is scoped by source location, item groups
        /// and two dates.
        /// </summary>
        void SaveRebuildCostRecipeforGlobalProduction();
        void SaveBuildCostRecipeForGlobalProduction(long fromLocationId,List<long> itemGroups, DateTime date, System.DateTime from);
        #endregion

        #region Availability methods

        /// <summary>
        /// Takes no arguments and returns nothing, so it acts on the whole availability store.
        /// </summary>
        void RebuildAvailabilityStore();
        
        #endregion

        #region Update operation.costLastEntry
        /// <summary>
        /// Update the operations costLastEntry, which is the last entry price for purchase operations prior to 
        /// a given sale operation.  This particular field is used to calculate the cost of the operation for those
        /// operations for which they are specified using LEC method.
        /// </summary>
        void UpdateOperationsSalesLastCost(DateTime from, DateTime to);
        #endregion

        #region Reports
        /// <summary>
        /// Each bound comes with a format string alongside its DateTime value.
        /// </summary>
        DataQueryResult ReportAccountsBalance(DataQuery querySet, System.DateTime datetimeFrom, string datetimeFromFormat, System.DateTime datetimeTo, string datetimeToFormat);
         #endregion

        /// <summary>
        /// Scoped by a source location, a sale location and item groups. The global variant takes
        /// only the date range.
        /// </summary>
        void RebuildCostRecipeAndUpdateOperationsByEntity(long fromLocationId, long saleLocationId, List<long> itemGroups, System.DateTime date, System.DateTime dateTo);
        void RebuildCostRecipeAndUpdateOperationsGlobal(System.DateTime date,System.DateTime dateTo);

        #region Transfers
        #region Transfers Orders CRUD operations

        LazyListModel<T> GetAllTransferOrders<T>(DataQuery dataQuery);

        void AddUpdateTransferOrder(object operation, object[] details, bool allowNegativeQuantity, DataField priceOutField);

        DataQueryResult ReportTransferOrders(DataQuery querySet);

        #endregion
        #endregion

        #region Operators
        /// <summary>
        /// Operation types are passed as a single string. The account filter defaults to null and
        /// the counted-only stock-taking flag defaults to false.
        /// </summary>
        List<Entities.Common.OperationRow> GetAllOperations(System.DateTime from, System.DateTime to, long idFrom, long businessId, string opertypes, IReadOnlyCollection<long> accts = null, bool stockTakingCountedOnly = false);
        List<Entities.Common.PaymentRow> GetAllPayments(System.DateTime from, System.DateTime to, long idFrom, long businessId, string opertypes, IReadOnlyCollection<long> accts = null);
        /// <summary>
        /// Takes one string of operation types to include and another to skip.
        /// </summary>
        List<Entities.Common.CashbookRow> GetAllCashbook(DateTime from, DateTime to, long idFrom, long businessId, string opertypes, string skipOpertypes);
        /// <summary>
        /// Matches an existing entry on object id, source document id, operation type, profit and
        /// user real time.
        /// </summary>
        bool CashbookEntryExists(long objectId, long srcDocId, int operType, double profit, System.DateTime userRealTime);
        /// <summary>
        /// Takes a location code and an hour count named horas. Maximo defaults to 5000 and caps
        /// the returned list.
        /// </summary>
        List<long> GetSaleAcctsSince(string locationCode, int horas, int maximo = 5000);
        #endregion
        List<Location> GetAllLocationCodes();

        /// <summary>
        /// Availability rows are selected by an objects id and a catalog string.
        /// </summary>
        List<Entities.Common.ItemAvailableRow> GetAllAvailability(long objectsId, string catalog);
    }
}
