/*
 * Builds SQL text for reports, document lists, detail saving, history clean-up, cost rebuilding,
 * stock rebuilding and data export, and runs it through a DataProvider. Most methods use the one
 * held in provider; some maintenance methods use DataProviderExtender.Provider or
 * BusinessDomain.DataAccessProvider instead. Result column names come from fieldsTable, which the
 * Provider setter copies from the assigned provider, so Provider must be set before any method
 * that reads provider or fieldsTable. Report methods assemble a SELECT, call SetComplexId or
 * SetSimpleId on the DataQuery and pass both to provider.ExecuteDataQuery; the two cashbook
 * reports also pass the query through FixDataQuery first. Save methods forward each detail object
 * to provider.AddUpdateDetail with shared UPDATE and DELETE templates, and bulk maintenance
 * methods such as CleanUpData run inside a DbTransaction that is completed only after their last
 * statement.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;
using Warehouse.Data;
using Warehouse.Data.Model;
using Warehouse.OperationsMelleNor.Entities.Common;
using static Warehouse.OperationsMelleNor.ConfigurationNeo;
using Warehouse.OperationsMelleNor.Entities.DeleteHistory;



namespace Warehouse.OperationsMelleNor {
    public class DataProviderNeo : IDataAccessNeo {
        /// <summary>
        /// Sums cashbook profit per date, currency, operation type and location name, keeping only
        /// rows whose Opertype equals TurnoverType.IncomeSale. The currency comes from the
        /// location's CurrencyID, not from the cashbook row, so every row of one location falls
        /// under that location's currency.
        /// </summary>
        public virtual DataQueryResult ReportCashBookIncomeCurrencies(DataQuery dataQuery) {
            // The cashbooktypes join takes the type name by OperType when cashbook.Type is 0 and
            // by Type otherwise. GroupID is compared through ABS, so a negative group id still
            // reaches its objectsgroups row.
            string commandText = $@"Select cashbook.Date as {fieldsTable.GetFieldAlias(DataField.CashbookDate)}, 
                            currencies.Currency as {fieldsTable.GetFieldAlias(DataField.CurrencyName)},
                            Sum(cashbook.profit) as {fieldsTable.GetFieldAlias(DataField.Profit)},
                            cashbooktypes.Name as {fieldsTable.GetFieldAlias(DataField.CashbookTypeName)},
                            cashbook.Opertype as {fieldsTable.GetFieldAlias(DataField.CashbookOperType)},
                            objects.Name as {fieldsTable.GetFieldAlias(DataField.LocationName)}
				
				FROM ((((cashbook INNER JOIN objects ON cashbook.ObjectID = objects.ID)
                  LEFT JOIN objectsgroups ON ABS(objects.GroupID) = objectsgroups.ID)
                  LEFT JOIN currencies ON currencies.ID = objects.CurrencyID)
                  LEFT JOIN cashbooktypes ON ((cashbook.Type = 0 AND cashbooktypes.Id = cashbook.OperType) OR cashbooktypes.Id = cashbook.Type ))
				where cashbook.Opertype = {(int)TurnoverType.IncomeSale}
                Group by cashbook.Date, currencies.Currency, cashbook.Opertype, objects.Name 
				ORDER BY cashbook.Date, currencies.Currency";

            // Called with the cashbook table plus the sign and operation-type fields, the same
            // pair ReportCashBook passes.
            dataQuery.SetComplexId(DbTable.CASHBOOK, DataField.CashbookSign, DataField.CashbookOperType);
            // Shifts the CashbookSign filter value down by one before execution, so a filter value
            // of 2 becomes 1 and 0 becomes -1, in line with the 1 and -1 Sign values the cashbook
            // queries test for. The value is changed inside the caller's query, so the same query
            // must not pass through here twice.
            FixDataQuery(ref dataQuery);

            return provider.ExecuteDataQuery(dataQuery, commandText);
        }

        /// <summary>
        /// Lists every cashbook row in date then ID order with its profit multiplied by Sign, so a
        /// row with Profit 50 and Sign -1 shows -50. Users are LEFT JOINed so rows without a
        /// matching user still appear, while the INNER JOIN on objects drops rows whose location is
        /// missing.
        /// </summary>
        public DataQueryResult ReportCashBook(DataQuery querySet) {
            string commandText = $@"SELECT cashbook.ID, cashbook.Date as {fieldsTable.GetFieldAlias(DataField.CashbookDate)},
                            cashbook.`Desc` as {fieldsTable.GetFieldAlias(DataField.Note)},
                            cashbooktypes.Name as {fieldsTable.GetFieldAlias(DataField.CashbookTypeName)},
                            cashbook.Opertype as {fieldsTable.GetFieldAlias(DataField.CashbookOperType)},
                            cashbook.Sign as {fieldsTable.GetFieldAlias(DataField.CashbookSign)},
                            cashbook.Profit * cashbook.Sign as {fieldsTable.GetFieldAlias(DataField.Profit)},
                            objects.Name as {fieldsTable.GetFieldAlias(DataField.LocationName)},
                            users.Name as {fieldsTable.GetFieldAlias(DataField.UserName)}
				FROM ((cashbook INNER JOIN objects ON cashbook.ObjectID = objects.ID)
                  LEFT JOIN users ON cashbook.UserID = users.ID)
                  LEFT JOIN cashbooktypes ON ((cashbook.Type = 0 AND cashbooktypes.Id = cashbook.OperType) OR cashbooktypes.Id = cashbook.Type )
				ORDER BY cashbook.Date, cashbook.ID";

            // Same SetComplexId and FixDataQuery sequence as ReportCashBookIncomeCurrencies. A
            // DataQuery reused for a second call arrives with an already shifted sign value,
            // because FixDataQuery changes the caller's filter.
            querySet.SetComplexId(DbTable.CASHBOOK, DataField.CashbookSign, DataField.CashbookOperType);
            FixDataQuery(ref querySet);

            return provider.ExecuteDataQuery(querySet, commandText);
        }

        /// <summary>
        /// Looks up the newest application log entry whose MessageSource is "SyncApi" followed
        /// directly by id, so id "42" searches for "SyncApi42". ORDER BY ID DESC with LIMIT 1 picks
        /// the highest log ID when several entries share that source.
        /// </summary>
        public ApplicationLogEntry GetEntryByExportId(string id) {
            return provider.ExecuteObject<ApplicationLogEntry>(@"SELECT * FROM applicationlog WHERE MessageSource = @source ORDER BY ID DESC LIMIT 1", new DbParam("source", "SyncApi" + id));
        }

        /// <summary>
        /// Builds a WHERE fragment for the cashbook sign from the first filter whose first field is
        /// CashbookSign, subtracting one from its first value, so a value of 2 yields " WHERE
        /// cashbook.Sign = 1 ". With no such filter, or a null first value, it returns an empty
        /// string. Every filter must have at least one field and the value must be a boxed int,
        /// otherwise the index or the unboxing cast throws.
        /// </summary>
        protected string TurnoverDirectionComparer(DataQuery dataQuery) {
            var commandTextPart = string.Empty;                            
            // FindIndex returns -1 when no filter matches; when several match, only the first one
            // is used.
            var indexOfTurnoverDirection = dataQuery.Filters.FindIndex(f => f.FilteredFields[0].StrongField == DataField.CashbookSign);
            if (indexOfTurnoverDirection >= 0 && dataQuery.Filters[indexOfTurnoverDirection].Values[0] != null) {
                // The filter value itself is left unchanged here, unlike FixDataQuery, which
                // writes the shifted value back.
                commandTextPart = $" WHERE cashbook.Sign = {(int)dataQuery.Filters[indexOfTurnoverDirection].Values[0] - 1} ";
            }
            return commandTextPart;
        }

        /// <summary>
        /// Applies the same minus-one shift as TurnoverDirectionComparer but writes it back into
        /// Values[0] of the first CashbookSign filter, leaving other filters untouched. Running it
        /// twice on one query shifts the value twice, for example from 2 to 1 to 0.
        /// </summary>
        protected void FixDataQuery(ref DataQuery dataQuery) {
            //Extract FixedField TurnoverDirection
            var indexOfTurnoverDirection = dataQuery.Filters.FindIndex(f => f.FilteredFields[0].StrongField == DataField.CashbookSign);
            // A missing filter or a null first value leaves the query unchanged.
            if (indexOfTurnoverDirection >= 0 && dataQuery.Filters[indexOfTurnoverDirection].Values[0] != null) {
                dataQuery.Filters[indexOfTurnoverDirection].Values[0] = (int)dataQuery.Filters[indexOfTurnoverDirection].Values[0] - 1;
            }
        }

        /// <summary>
        /// Returns one row per location whose objects.Type has bit 1 set. Each row carries the
        /// cashbook balance before the period (LastBalance), the in-period totals for Sign 1
        /// (SumFrom) and Sign -1 (SumTo), and their net (CurrentBalance); LastBalance is not added
        /// into CurrentBalance. Example: a before-period total of 40, in-period Sign 1 rows of 300
        /// and Sign -1 rows with Profit 120 give LastBalance 40, SumFrom 300, SumTo -120 and
        /// CurrentBalance 180.
        /// </summary>
        public virtual DataQueryResult ReportAccountsBalance(DataQuery querySet, DateTime datetimeFrom, string datetimeFromFormat, DateTime datetimeTo, string datetimeToFormat) {
            // In 24-hours mode both period conditions compare UserRealTime instead of Date. s1
            // takes rows strictly before DateFrom, and s2 takes rows after DateFrom up to and
            // including DateTo.
            var border1TimeCondition = "cashbook.Date < @DateFrom";
            if (BusinessDomain.AppConfiguration.Mode24Hours) {
                border1TimeCondition = "cashbook.UserRealTime < @DateFrom";
            }
            var border2TimeCondition = "(cashbook.Date > @DateFrom and cashbook.Date<=@DateTo)";
            if (BusinessDomain.AppConfiguration.Mode24Hours) {
                border2TimeCondition = "(cashbook.UserRealTime > @DateFrom and cashbook.UserRealTime <= @DateTo)";
            }
            // The two formatted date strings are placed into the SQL as quoted literals and come
            // back unchanged as the DateFrom and Date columns. s2 is grouped by ObjectID and Sign,
            // giving up to two rows per location that the outer CASE splits into SumFrom and SumTo
            // before rounding to two decimals. The INNER JOIN on objectsgroups drops locations
            // without a group row.
            var commandText = $@"SELECT objects.ID, objectsgroups.Name as {fieldsTable.GetFieldAlias(DataField.GroupName)}, '{datetimeFromFormat}' as {fieldsTable.GetFieldAlias(DataField.DateFrom)}, objects.Name  as {fieldsTable.GetFieldAlias(DataField.LocationName)}, 
                ROUND(IFNULL(s1.Total, 0) , 2) AS {fieldsTable.GetFieldAlias(DataField.LastBalance)},
                ROUND(SUM(CASE s2.Sign WHEN 1 THEN IFNULL(s2.Total, 0) ELSE 0 END), 2) AS {fieldsTable.GetFieldAlias(DataField.SumFrom)},
                ROUND(SUM(CASE s2.Sign WHEN -1 THEN IFNULL(s2.Total, 0) ELSE 0 END), 2) AS {fieldsTable.GetFieldAlias(DataField.SumTo)},
                ROUND(SUM(IFNULL(s2.Total, 0)), 2) AS {fieldsTable.GetFieldAlias(DataField.CurrentBalance)},
                '{datetimeToFormat}' as {fieldsTable.GetFieldAlias(DataField.Date)}
                FROM objects 
                INNER JOIN objectsgroups ON objectsgroups.ID = ABS(objects.GroupID)
                LEFT JOIN (SELECT cashbook.ObjectID, SUM(cashbook.Profit * cashbook.Sign) AS Total FROM cashbook WHERE {border1TimeCondition} GROUP BY cashbook.ObjectID) s1 ON s1.ObjectId = objects.ID
                LEFT JOIN (SELECT cashbook.ObjectID, SUM(cashbook.Profit * cashbook.Sign) AS Total, cashbook.Sign  FROM cashbook WHERE {border2TimeCondition} GROUP BY cashbook.ObjectID, cashbook.Sign) s2 ON s2.ObjectId = objects.ID
                WHERE (objects.`Type` & 1) 
                GROUP BY objects.ID, objects.Name
                ORDER BY objects.Code";
            
            // SetSimpleId receives the location table, the location-type field and 0; DateFrom and
            // DateTo are then bound once and used by both subqueries.
            querySet.SetSimpleId(DbTable.LOCATION, DataField.LocationType, 0);

            return provider.ExecuteDataQuery(querySet, commandText, new DbParam("DateFrom", datetimeFrom), new DbParam("DateTo", datetimeTo));
        }
                
        /// <summary>
        /// Lists consignment headers (OperationType.Consignment rows with a partner), one row per
        /// combination of the GROUP BY columns. With all false, SubQuery1 is inner-joined so only
        /// consignments whose Acct is a SrcDocID with a nonzero net quantity remain. With all true
        /// that join is omitted and an extra SrcDocID is put at the front of the GROUP BY.
        /// </summary>
        public virtual IManageableListModel<T> GetAllConsignments<T>(DataQuery dataQuery, bool all = false) {
            string commandText = $@"
				SELECT {provider.OperationDefaultAliases}, objects.Name AS {fieldsTable.GetFieldAlias(DataField.OperationLocation)}, objects.Name2 AS {fieldsTable.GetFieldAlias(DataField.OperationLocation2)}, 
					partners.Company AS {fieldsTable.GetFieldAlias(DataField.OperationPartner)}, partners.Company2 AS {fieldsTable.GetFieldAlias(DataField.OperationPartner2)},
					us1.Name AS {fieldsTable.GetFieldAlias(DataField.OperatorName)}, us1.Name2 AS {fieldsTable.GetFieldAlias(DataField.OperatorName2)},
					us2.Name AS {fieldsTable.GetFieldAlias(DataField.UserName)}, us2.Name2 AS {fieldsTable.GetFieldAlias(DataField.UserName2)}
				FROM ((((operations INNER JOIN objects ON operations.ObjectID = objects.ID)
					INNER JOIN partners ON operations.PartnerID = partners.ID)
					LEFT JOIN users AS us1 ON operations.OperatorID = us1.ID)
					LEFT JOIN users AS us2 ON operations.UserID = us2.ID) {(all ? string.Empty : SubQuery1())}
				WHERE operations.OperType = {(int)OperationType.Consignment} AND operations.PartnerID <> 0
				GROUP BY {(all ? " operations.SrcDocID, " : string.Empty)} partners.ID, objects.ID, operations.OperType, operations.Acct, operations.ObjectID, operations.PartnerID, operations.OperatorID, operations.SrcDocID, operations.UserID, operations.UserRealTime, operations.Date, objects.Name, objects.Name2, partners.Company, partners.Company2, us1.Name, us1.Name2, us2.Name, us2.Name2";
            return provider.ExecuteDataQuery<T>(dataQuery, commandText);
        }

        public virtual LazyListModel<T> GetConsignmentDetails<T>(RetrievalMode retrievalMode, long operationId, long partnerId, long locationId) {
            // @partnerId and @locationId are always bound, but they are referenced only when
            // SubQuery2's placeholder receives the partner and location filter.
            var param = new[] { new DbParam("@partnerId", partnerId), new DbParam("@locationId", locationId), new DbParam("@acct", operationId) };
            var dataQuery = new DataQuery {
                VATIsIncluded = true,
                CurrencyPrecission = BusinessDomain.AppConfiguration.CurrencyPrecision,
                RoundPrices = BusinessDomain.AppConfiguration.RoundedPrices
            };
            // In non-default modes the default aliases have "operations.Id" replaced by
            // "operations.Acct"; String.Replace is case-sensitive, so only text spelled exactly
            // that way changes. The extra "(" opened after FROM is closed by the final parenthesis
            // of SubQuery2's text. CalculateRemainders fills the placeholder with nothing, so
            // remainders span all partners and locations, while other non-default modes restrict
            // Remaining to @partnerId and @locationId. Group mode also keeps only lines with
            // Remaining.Qtty above 0.
            string commandText = $@"
				SELECT {(retrievalMode == default(RetrievalMode) ? provider.OperationDefaultAliases : provider.OperationDefaultAliases.Replace("operations.Id", "operations.Acct"))},
                       goods.Measure1 AS {fieldsTable.GetFieldAlias(DataField.ItemMeasure)},
                       goods.Name AS {fieldsTable.GetFieldAlias(DataField.ItemName)},
                       goods.Name2 as {fieldsTable.GetFieldAlias(DataField.ItemName2)},
					   lots.SerialNo AS {fieldsTable.GetFieldAlias(DataField.LotSerialNo)},
                       lots.EndDate AS {fieldsTable.GetFieldAlias(DataField.LotEndDate)},
                       lots.ProductionDate AS {fieldsTable.GetFieldAlias(DataField.LotProductionDate)},
                       lots.Location AS {fieldsTable.GetFieldAlias(DataField.LotLocation)},
                       goods.Code AS {fieldsTable.GetFieldAlias(DataField.ItemCode)},
                       {(retrievalMode == default(RetrievalMode) ? string.Empty : "Remaining.Qtty AS " + (retrievalMode == default(RetrievalMode) ? string.Empty : fieldsTable.GetFieldAlias(DataField.PriceOutQty)) + ",")}
					   {provider.GetOperationDetailTotalOut(dataQuery)} AS {fieldsTable.GetFieldAlias(DataField.OperationDetailTotalOut)} 
				FROM {(retrievalMode == default(RetrievalMode) ? string.Empty : "(")}((operations LEFT JOIN goods ON operations.GoodID = goods.ID) LEFT JOIN lots on operations.LotID = lots.ID) {(retrievalMode == default(RetrievalMode) ? string.Empty : string.Format(SubQuery2(), retrievalMode == RetrievalMode.CalculateRemainders ? string.Empty : " AND o.PartnerID = @partnerId AND o.ObjectID = @locationId"))}
				WHERE OperType = {(int)OperationType.Consignment}{(retrievalMode == RetrievalMode.Group ? $"  AND Acct = @acct AND Remaining.Qtty > 0" : " AND Acct = @acct")}";
            return provider.ExecuteLazyModel<T>(commandText, param);
        }

        /// <summary>
        /// Lists ConsignmentReturn headers with a partner, one row per Acct, newest Acct first.
        /// Operator and user are LEFT JOINed, so missing users do not drop a return.
        /// </summary>
        public virtual IManageableListModel<T> GetAllConsignmentReturns<T>(DataQuery dataQuery) {
            string commandText = $@"
				SELECT {provider.OperationDefaultAliases}, objects.Name AS {fieldsTable.GetFieldAlias(DataField.OperationLocation)}, objects.Name2 AS {fieldsTable.GetFieldAlias(DataField.OperationLocation2)}, 
					partners.Company AS {fieldsTable.GetFieldAlias(DataField.OperationPartner)}, partners.Company2 AS {fieldsTable.GetFieldAlias(DataField.OperationPartner2)},
					us1.Name AS {fieldsTable.GetFieldAlias(DataField.OperatorName)}, us1.Name2 AS {fieldsTable.GetFieldAlias(DataField.OperatorName2)},
					us2.Name AS {fieldsTable.GetFieldAlias(DataField.UserName)}, us2.Name2 AS {fieldsTable.GetFieldAlias(DataField.UserName2)}
				FROM ((((operations INNER JOIN objects ON operations.ObjectID = objects.ID)
					INNER JOIN partners ON operations.PartnerID = partners.ID)
					LEFT JOIN users AS us1 ON operations.OperatorID = us1.ID)
					LEFT JOIN users AS us2 ON operations.UserID = us2.ID)
				WHERE operations.OperType = {(int)OperationType.ConsignmentReturn} AND operations.PartnerID <> 0
				GROUP BY operations.Acct
				ORDER BY operations.Acct DESC";
            return provider.ExecuteDataQuery<T>(dataQuery, commandText);
        }

        /// <summary>
        /// Returns the highest all-digit InvoiceNumber among documents with this Acct and OperType
        /// ConsignmentReturnToInvoice; other invoice numbers count as -1 inside MAX. Example: "12",
        /// "A7" and "009" give 12. When no document row matches, MAX yields NULL, IsDBNull is true
        /// and -1 is returned, the same value as when every number is non-numeric.
        /// </summary>
        public long GetLastConsignmentInvoiceNumber(long operationNumber) {
            object result = provider.ExecuteScalar(@"
				SELECT MAX(CASE WHEN InvoiceNumber REGEXP '^[0-9]+$' THEN CAST(InvoiceNumber AS UNSIGNED) ELSE -1 END) as InvNumber
				FROM documents
				WHERE documents.Acct = @operationId AND documents.OperType = @operType",
                new DbParam("@operationId", operationNumber), new DbParam("@operType", OperationType.ConsignmentReturnToInvoice));
            if (!provider.IsDBNull(result)) {
                return Convert.ToInt64(result);
            }
            return -1;
        }
        
        /// <summary>
        /// Maps each Acct of OperType 16 operations that has at least one document of the same type
        /// and Acct to its highest all-digit InvoiceNumber, or to -1 when none is all digits. The
        /// inner join drops operations without documents, and GROUP BY keeps keys unique.
        /// </summary>
        public virtual Dictionary<long, long> GetConsignmentIDsWithInvoicedSales() {
            return provider.ExecuteDictionary<long, long>(@"
                SELECT operations.Acct, MAX(CASE WHEN InvoiceNumber REGEXP '^[0-9]+$' THEN CAST(InvoiceNumber AS UNSIGNED) ELSE -1 END) as InvNumber
                FROM (operations INNER JOIN documents ON documents.OperType = operations.OperType AND documents.Acct = operations.Acct)
                WHERE operations.OperType = 16
                GROUP BY operations.Acct");
        }

        /// <summary>
        /// Reads the items management type once, then saves each detail through AddUpdateDetail.
        /// Each call carries the header object, the PriceOut field, -1 and the operations UPDATE
        /// and DELETE templates, whose {0} is not filled here. An empty details array makes no call
        /// at all.
        /// </summary>
        public void AddUpdateConsignment(object consignment, object[] details, bool allowNegativeQuantity) {
            ItemsManagementType itemsManagementType = provider.GetItemsManagementType();
            foreach (object detail in details) {
                provider.AddUpdateDetail(consignment, detail, allowNegativeQuantity, itemsManagementType, DataField.OperationDetailPriceOut, -1L, "UPDATE operations {0} WHERE ID = @ID", "DELETE FROM operations WHERE ID = @ID");
            }
        }

        /// <summary>
        /// Same loop as AddUpdateConsignment, except that the caller chooses which price field is
        /// passed.
        /// </summary>
        public void AddUpdateConsignmentReturn(object consignmentReturn, object[] details, bool allowNegativeQuantities, DataField priceOutField) {
            ItemsManagementType itemsManagementType = provider.GetItemsManagementType();
            foreach (object detail in details) {
                provider.AddUpdateDetail(consignmentReturn, detail, allowNegativeQuantities, itemsManagementType, priceOutField, -1L, "UPDATE operations {0} WHERE ID = @ID", "DELETE FROM operations WHERE ID = @ID");
            }
        }

        /// <summary>
        /// Deletes OperType 16 rows at one location up to dateTime whose SrcDocID belongs to a
        /// closed group. A group is closed when, among its OperType 15, 16 and 17 rows, the 15
        /// quantity minus the other two, rounded to four decimals, is zero or below; for example 10
        /// - 6 - 4 = 0 qualifies. The select and delete repeat until a select returns nothing. The
        /// group test covers all rows of the SrcDocID regardless of date or location.
        /// </summary>
        public void DeleteSalesOfClosedConsignments(DateTime dateTime, long locationId) {
            // Both parameters are reused on every pass of the loop.
            DbParam[] queryParameters = new DbParam[] { new DbParam("UserRealTime", dateTime), new DbParam("LocationId", locationId)};
            List<ObjectsContainer<OperationType, long>> closedConsignmentSales;
            do {
                closedConsignmentSales = provider.ExecuteList<ObjectsContainer<OperationType, long>>(@"SELECT DISTINCT o.OperType AS Value1, o.Acct AS Value2 FROM operations o
                    WHERE o.OperType = 16 AND o.UserRealTime <= @UserRealTime AND o.ObjectID = @LocationId AND o.SrcDocID IN (
                        SELECT c.SrcDocID FROM operations c WHERE c.OperType IN (15, 16, 17)
                        GROUP BY c.SrcDocID HAVING ROUND(SUM(CASE c.OperType WHEN 15 THEN c.Qtty ELSE -c.Qtty END), 4) <= 0)", queryParameters);
                // Each batch removes the payments, documents, operations and nextacct numbers of
                // the listed Accts, so the next pass no longer sees them.
                ForEachAcctBatch(closedConsignmentSales, DeleteAcctBatch);
            } while (closedConsignmentSales.Count > 0);
        }

        /// <summary>
        /// Reports every line of OperType 15, 16 and 17 that has a partner and an Acct above zero,
        /// with item, partner, location and operator names. The format arguments are positional:
        /// {12} and {13} are the provider's lot select and lot join, {14} is the detail total-out
        /// expression shown under the StockLevel alias, and {16} is the VAT-out sum shown under
        /// StockValue. The lot join is inserted before the last closing parenthesis, inside the
        /// nested joins.
        /// </summary>
        public virtual DataQueryResult ReportConsignments(DataQuery querySet) {
            string commandText = string.Format(@"
				SELECT operations.Acct AS {0}, operations.Date AS {1}, goods.Code AS {2}, goods.Name AS {3},
					goods.BarCode1 AS {18}, goods.BarCode2 AS {19}, goods.BarCode3 AS {20},
					goods.Catalog1 AS {21}, goods.Catalog2 AS {22}, goods.Catalog3 AS {23},
					partners.Company, partnersgroups.Name,
					objects.Name AS {4}, objectsgroups.Name,
					users1.Name AS {5},  usersgroups1.Name, {12}
					operations.Qtty AS {6}, operations.PriceOut AS {7}, operations.VatIn AS {8},
					(operations.Qtty * operations.PriceOut) AS {9}, {14} AS {10}, {16} AS {11}, operations.OperType AS {15}, operations.Note AS {17}
				FROM (((((((((operations INNER JOIN partners ON operations.PartnerID = partners.ID)
					LEFT JOIN partnersgroups ON ABS(partners.GroupID) = partnersgroups.ID)
					INNER JOIN objects ON operations.ObjectID = objects.ID)
					LEFT JOIN objectsgroups ON ABS(objects.GroupID) = objectsgroups.ID)
					LEFT JOIN users as users1 ON operations.OperatorID = users1.ID)
					LEFT JOIN usersgroups as usersgroups1 ON ABS(users1.GroupID) = usersgroups1.ID)
					LEFT JOIN goods ON operations.GoodID = goods.ID)
					LEFT JOIN goodsgroups ON ABS(goods.GroupID) = goodsgroups.ID){13})
				WHERE operations.OperType IN (15, 16, 17) AND operations.PartnerID <> 0 AND operations.Acct > 0",
    fieldsTable.GetFieldAlias(DataField.OperationNumber), fieldsTable.GetFieldAlias(DataField.OperationDate), fieldsTable.GetFieldAlias(DataField.ItemCode), fieldsTable.GetFieldAlias(DataField.ItemName),
    fieldsTable.GetFieldAlias(DataField.LocationName), fieldsTable.GetFieldAlias(DataField.OperatorName), fieldsTable.GetFieldAlias(DataField.Qty), fieldsTable.GetFieldAlias(DataField.PriceOut),
    fieldsTable.GetFieldAlias(DataField.VatIn), fieldsTable.GetFieldAlias(DataField.PriceNet), fieldsTable.GetFieldAlias(DataField.StockLevel), fieldsTable.GetFieldAlias(DataField.StockValue), provider.GetReportLotSelect(querySet), provider.GetReportLotJoin(querySet), // 13
    provider.GetOperationDetailTotalOut(querySet), fieldsTable.GetFieldAlias(DataField.OperationType), provider.GetOperationDetailVatOutSum(querySet), // 16
    fieldsTable.GetFieldAlias(DataField.Note), fieldsTable.GetFieldAlias(DataField.ItemBarCode1), fieldsTable.GetFieldAlias(DataField.ItemBarCode2), fieldsTable.GetFieldAlias(DataField.ItemBarCode3), fieldsTable.GetFieldAlias(DataField.ItemCatalog1), fieldsTable.GetFieldAlias(DataField.ItemCatalog2), fieldsTable.GetFieldAlias(DataField.ItemCatalog3));
            querySet.SetComplexId(DbTable.OPERATIONS, DataField.OperationNumber, DataField.OperationType);
            return provider.ExecuteDataQuery(querySet, commandText);
        }

    /// <summary>
    /// Summarises consignment flow per SrcDocID and item. For OperType 15, 16 and 17 it sums
    /// quantity and PriceOut × Qtty separately, then gives RemainingQty and RemainingSum as 15
    /// minus 16 minus 17. Example: 10 units at 2.00 under 15, 6 under 16 and 1 under 17 at the same
    /// price give a remainder of 3 and 6.00. Because operations.Date and operations.Qtty are in the
    /// GROUP BY, lines that differ in date or quantity land in separate output rows.
    /// </summary>
    public virtual DataQueryResult ReportConsignmentsFlow(DataQuery querySet) {
            string commandText = string.Format(@"
				SELECT operations.SrcDocID AS {0}, partners.Company AS {1}, partnersgroups.Name, objects.Name AS {2}, objectsgroups.Name,
					goods.Code AS {3}, goods.Name AS {4}, goods.BarCode1 AS {5}, goods.BarCode2 AS {6}, goods.BarCode3 AS {7},
					goods.Catalog1 AS {8}, goods.Catalog2 AS {9}, goods.Catalog3 AS {10}, goods.Measure1 AS {11},
					users.Name AS {12}, usersgroups.Name AS {13}, operations.Date AS {15}, operations.Qtty AS {16},
					SUM(CASE operations.OperType WHEN 15 THEN Qtty ELSE 0 END) AS {17},
					SUM(CASE operations.OperType WHEN 15 THEN PriceOut*Qtty ELSE 0 END) AS {18},
					SUM(CASE operations.OperType WHEN 16 THEN Qtty ELSE 0 END) AS {19},
					SUM(CASE operations.OperType WHEN 16 THEN PriceOut*Qtty ELSE 0 END) AS {20},
					SUM(CASE operations.OperType WHEN 17 THEN Qtty ELSE 0 END) AS {21},
					SUM(CASE operations.OperType WHEN 17 THEN PriceOut*Qtty ELSE 0 END) AS {22},
					SUM(CASE operations.OperType WHEN 15 THEN Qtty ELSE 0 END) - 
						SUM(CASE operations.OperType WHEN 16 THEN Qtty ELSE 0 END) - SUM(CASE operations.OperType WHEN 17 THEN Qtty ELSE 0 END) AS {23},
					SUM(CASE operations.OperType WHEN 15 THEN PriceOut*Qtty ELSE 0 END) - 
                    	SUM(CASE operations.OperType WHEN 16 THEN PriceOut*Qtty ELSE 0 END) - 
						SUM(CASE operations.OperType WHEN 17 THEN PriceOut*Qtty ELSE 0 END) AS {24},
                        {14}
					operations.Note AS {26}
				FROM (((((((operations 
					LEFT JOIN partners ON operations.PartnerID = partners.ID) 
					LEFT JOIN partnersgroups ON ABS(partners.GroupID) = partnersgroups.ID)
					LEFT JOIN goods ON operations.GoodID = goods.ID) 
					LEFT JOIN goodsgroups ON ABS(goods.GroupID) = goodsgroups.ID) 
					LEFT JOIN users ON operations.OperatorID = users.ID) 
					LEFT JOIN usersgroups ON ABS(users.GroupID) = usersgroups.ID)
					LEFT JOIN objects ON operations.ObjectID = objects.ID)
					LEFT JOIN objectsgroups ON ABS(objects.GroupID) = objectsgroups.ID {25}
				WHERE operations.PartnerID <> 0 AND operations.OperType IN (15,16,17) AND operations.Acct > 0
				GROUP BY operations.SrcDocID, goods.Measure1, goods.Code, goods.Name, operations.GoodID, operations.Note, partners.Company, partnersgroups.Name, objects.Name, objectsgroups.Name, goods.BarCode1, goods.BarCode2, goods.BarCode3, goods.Catalog1, goods.Catalog2, goods.Catalog3, users.Name, usersgroups.Name, operations.Date, operations.Qtty",
fieldsTable.GetFieldAlias(DataField.OperationNumber), fieldsTable.GetFieldAlias(DataField.PartnerName), fieldsTable.GetFieldAlias(DataField.LocationName), fieldsTable.GetFieldAlias(DataField.ItemCode), fieldsTable.GetFieldAlias(DataField.ItemName), fieldsTable.GetFieldAlias(DataField.ItemBarCode1), fieldsTable.GetFieldAlias(DataField.ItemBarCode2), fieldsTable.GetFieldAlias(DataField.ItemBarCode3), fieldsTable.GetFieldAlias(DataField.ItemCatalog1), fieldsTable.GetFieldAlias(DataField.ItemCatalog2), fieldsTable.GetFieldAlias(DataField.ItemCatalog3), fieldsTable.GetFieldAlias(DataField.ItemMeasure), fieldsTable.GetFieldAlias(DataField.OperatorName), fieldsTable.GetFieldAlias(DataField.OperatorGroup), provider.GetReportLotSelect(querySet), fieldsTable.GetFieldAlias(DataField.OperationDate), fieldsTable.GetFieldAlias(DataField.Qty), fieldsTable.GetFieldAlias(DataField.ReceiptQty), fieldsTable.GetFieldAlias(DataField.ReceiptPriceNet), fieldsTable.GetFieldAlias(DataField.InvoiceQty), fieldsTable.GetFieldAlias(DataField.InvoicePriceNet), fieldsTable.GetFieldAlias(DataField.ReturnedQty), fieldsTable.GetFieldAlias(DataField.ReturnedPriceNet), fieldsTable.GetFieldAlias(DataField.RemainingQty), fieldsTable.GetFieldAlias(DataField.RemainingSum), provider.GetReportLotJoin(querySet), fieldsTable.GetFieldAlias(DataField.Note));
            // SetComplexId here also receives the Consignment type value, unlike
            // ReportConsignments, which passes none.
            querySet.SetComplexId(DbTable.OPERATIONS, DataField.OperationNumber, DataField.OperationType, (int)OperationType.Consignment);
            return provider.ExecuteDataQuery(querySet, commandText);
        }

        /// <summary>
        /// Per partner, returns the Consignment value minus the ConsignmentReturnToInvoice value
        /// minus the ConsignmentReturn value, each computed as PriceOut × Qtty; for example 1000 -
        /// 600 - 150 = 250. Only rows of OperType 15, 16 and 17 with a partner and an Acct above
        /// zero enter the sums.
        /// </summary>
        public virtual DataQueryResult ReportConsigneesDebt(DataQuery querySet) {
            string commandText = $@"
				SELECT partners.ID, partners.Company AS {fieldsTable.GetFieldAlias(DataField.PartnerName)}, partnersgroups.Name,
					objects.Name AS {fieldsTable.GetFieldAlias(DataField.LocationName)}, objectsgroups.Name,
					users.Name AS {fieldsTable.GetFieldAlias(DataField.OperatorName)}, usersgroups.Name AS {fieldsTable.GetFieldAlias(DataField.OperatorGroup)},
					SUM(CASE operations.OperType WHEN {(int)OperationType.Consignment} THEN PriceOut*Qtty ELSE 0 END) - 
                  		SUM(CASE operations.OperType WHEN {(int)OperationType.ConsignmentReturnToInvoice} THEN PriceOut*Qtty ELSE 0 END) - 
                  		SUM(CASE operations.OperType WHEN {(int)OperationType.ConsignmentReturn} THEN PriceOut*Qtty ELSE 0 END) AS {fieldsTable.GetFieldAlias(DataField.SumPriceOut)}
				FROM (((((operations 
					LEFT JOIN partners ON operations.PartnerID = partners.ID) 
					LEFT JOIN partnersgroups ON ABS(partners.GroupID) = partnersgroups.ID)
					LEFT JOIN users ON operations.OperatorID = users.ID) 
					LEFT JOIN usersgroups ON ABS(users.GroupID) = usersgroups.ID)
					LEFT JOIN objects ON operations.ObjectID = objects.ID)
					LEFT JOIN objectsgroups ON ABS(objects.GroupID) = objectsgroups.ID 
				WHERE operations.PartnerID <> 0 AND operations.OperType IN (15,16,17) AND operations.Acct > 0
				GROUP BY partners.ID, partners.Company";

            querySet.SetSimpleId(DbTable.PARTNER, DataField.PartnerType, 0);
            return provider.ExecuteDataQuery(querySet, commandText);
        }

        /// <summary>
        /// Returns an INNER JOIN fragment that keeps only operations whose Acct equals a SrcDocID
        /// with open quantity. Consignment rows count +Qtty, the two return types count -Qtty, and
        /// the group survives when the absolute sum exceeds 0.0000001. Example: 10 - 4 - 6 = 0
        /// drops the consignment, while 10 - 4 = 6 keeps it. Only rows with a partner and an Acct
        /// above zero are counted.
        /// </summary>
        protected string SubQuery1() {
            return $@"
				INNER JOIN (
                  SELECT SrcDocID FROM operations AS ops
                  WHERE ops.OperType IN ({(int)OperationType.Consignment}, {(int)OperationType.ConsignmentReturnToInvoice}, {(int)OperationType.ConsignmentReturn}) AND ops.PartnerID <> 0 AND ops.Acct > 0
                  GROUP BY SrcDocID
                  HAVING ABS(SUM(CASE ops.OperType WHEN {(int)OperationType.Consignment} THEN 1 WHEN {(int)OperationType.ConsignmentReturnToInvoice} THEN -1 WHEN {(int)OperationType.ConsignmentReturn} THEN -1 END * Qtty)) > 0.0000001) AS c 
					ON operations.Acct = c.SrcDocID
			";
        }

        /// <summary>
        /// Returns a RIGHT JOIN to Remaining, the net quantity per SrcDocID, item, prices, discount
        /// and lot, with Consignment rows positive and both return types negative. The doubled
        /// braces leave a literal {0} for string.Format in GetConsignmentDetails, so any brace
        /// added to this text must be written four times to survive both the interpolation and that
        /// format call. The closing "))" ends the ON clause and also the parenthesis that
        /// GetConsignmentDetails opens after FROM.
        /// </summary>
        protected virtual string SubQuery2() {
            // Because Remaining.SrcDocID is matched to both operations.Acct and
            // operations.SrcDocID, a line joins only when its own SrcDocID equals its Acct.
            // Remaining groups with no matching line come back with NULL operation columns, and
            // the outer WHERE on OperType and Acct removes them.
            return $@"RIGHT JOIN (SELECT (SUM(CASE o.OperType WHEN {(int)OperationType.Consignment} THEN 1 WHEN {(int)OperationType.ConsignmentReturnToInvoice} THEN - 1 WHEN {(int)OperationType.ConsignmentReturn} THEN - 1 END * o.Qtty)) AS Qtty,
						                 SrcDocID,
						                 GoodID,
						                 PriceIn,
						                 PriceOut,
						                 Discount,
						                 Lot,
						                 LotID
                                 FROM operations AS o
                                 WHERE     o.OperType IN ({(int)OperationType.Consignment}, {(int)OperationType.ConsignmentReturnToInvoice}, {(int)OperationType.ConsignmentReturn}){{0}} 
		                         GROUP BY SrcDocID,
		                         		GoodID,
		                         		PriceIn,
		                         		PriceOut,
		                         		Discount,
		                         		Lot,
		                         		LotID) AS Remaining ON (    Remaining.SrcDocID = operations.Acct 
                                                                    AND Remaining.GoodID = operations.GoodID
                                                                    AND Remaining.PriceIn = operations.PriceIn
                                                                    AND Remaining.PriceOut = operations.PriceOut
                                                                    AND Remaining.Discount = operations.Discount
                                                                    AND Remaining.Lot = operations.Lot
                                                                    AND Remaining.LotID = operations.LotID
                                                                    AND Remaining.SrcDocID = operations.SrcDocID))";
    }

    /// <summary>
    /// Tolerance for price comparisons: cost rebuilding and UpdateOperationsSalesLastCost write a
    /// new price only when it differs from the stored one by more than this. For example, 2.0000004
    /// against 2.0 is left alone.
    /// </summary>
    public const double MIN_NUMBERS_DIFFERENCE = 0.000001;

    protected static string stringWithNoName;
    /// <summary>
    /// Set through Provider and null until then; any method that dereferences it before the setter
    /// runs throws NullReferenceException.
    /// </summary>
    protected DataProvider provider = null;
    /// <summary>
    /// Copied from provider.FieldsTable by the Provider setter and used to turn DataField values
    /// into column aliases.
    /// </summary>
    protected FieldTranslationCollection fieldsTable;

    #region private non interface methods
    protected void DeleteAcctBatch(string acctList, DbParam[] acctParams, string numberList, DbParam[] numberParams) {
        provider.ExecuteNonQuery($"DELETE FROM payments WHERE OperType = @operType AND Acct IN ({acctList})", acctParams);
        provider.ExecuteNonQuery($"DELETE FROM documents WHERE OperType = @operType AND Acct IN ({acctList})", acctParams);
        provider.ExecuteNonQuery($"DELETE FROM operations WHERE OperType = @operType AND Acct IN ({acctList})", acctParams);
        provider.ExecuteNonQuery($"DELETE FROM nextacct WHERE NextAcct IN ({numberList})", numberParams);
    }

    protected void ForEachAcctBatch(List<ObjectsContainer<OperationType, long>> accts, Action<string, DbParam[], string, DbParam[]> batchAction) {
        var byType = accts.GroupBy(acct => acct.Value1);
        foreach(var typeGroup in byType) {
            int elementIndex = 0;
            List<ObjectsContainer<OperationType, long>> typeAccts = typeGroup.ToList();
            while(elementIndex < typeAccts.Count) {
                List<DbParam> acctParams = new List<DbParam> {
                    new DbParam("operType", typeGroup.Key)
                };
                StringBuilder acctList = new StringBuilder();
                StringBuilder numberList = new StringBuilder();
                List<DbParam> numberParams = new List<DbParam>();
                // MaxInsertedRows must be at least 1; otherwise this loop adds nothing,
                // elementIndex never advances and the enclosing while loop does not end.
                for(; elementIndex < typeAccts.Count && numberParams.Count < provider.MaxInsertedRows; elementIndex++) {
                    string parameterName = "acct" + elementIndex.ToString(CultureInfo.InvariantCulture);
                    acctParams.Add(new DbParam(parameterName, typeAccts[elementIndex].Value2));
                    if(acctList.Length > 0) {
                        acctList.Append(',');
                    }
                    acctList.Append("@" + parameterName);

                    parameterName = "number" + elementIndex.ToString(CultureInfo.InvariantCulture);
                    // Each number value is the type's entry in DataProvider.OperationAbbreviations
                    // followed by the Acct in invariant digits, the form that DeleteAcctBatch
                    // compares with nextacct.NextAcct.
                    numberParams.Add(new DbParam(parameterName,DataProvider.OperationAbbreviations[typeAccts[elementIndex].Value1] + typeAccts[elementIndex].Value2.ToString(CultureInfo.InvariantCulture)));
                    if(numberList.Length > 0) {
                        numberList.Append(',');
                    }
                    numberList.Append("@" + parameterName);
                }
                // Each batch is built from fresh builders and lists, so no parameter carries over
                // from one batch into the next.
                batchAction(acctList.ToString(), acctParams.ToArray(), numberList.ToString(), numberParams.ToArray());
            }
        }
    }

    /// <summary>
    /// Splits on commas, trims each piece and keeps only those that parse as a long under
    /// NumberStyles.Integer with the invariant culture, then joins them back with commas. Example:
    /// " 2, x,16 ,-3" becomes "2,16,-3", and a string with no valid number becomes empty.
    /// </summary>
    private static string ToIdList(string ids) {
        return string.Join(",", ids.Split(',').Select(id => id.Trim()).Where(id => long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)));
    }
    #endregion

    #region Sales orders
    /// <summary>
    /// Lists SalesOrder headers with a partner, one row per Acct. Operator and user are INNER
    /// JOINed here, so an order whose OperatorID or UserID has no users row is left out.
    /// </summary>
    public virtual LazyListModel<T> GetAllSalesOrders<T>(DataQuery dataQuery) {
            string commandText = $@"
				SELECT {provider.OperationDefaultAliases}, objects.Name AS {fieldsTable.GetFieldAlias(DataField.OperationLocation)}, objects.Name2 AS {fieldsTable.GetFieldAlias(DataField.OperationLocation2)}, objects.Code AS {fieldsTable.GetFieldAlias(DataField.LocationCode)},
					partners.Company AS {fieldsTable.GetFieldAlias(DataField.OperationPartner)}, partners.Company2 AS {fieldsTable.GetFieldAlias(DataField.OperationPartner2)}, partners.Code AS {fieldsTable.GetFieldAlias(DataField.PartnerCode)},
					us1.Name AS {fieldsTable.GetFieldAlias(DataField.OperatorName)}, us1.Name2 AS {fieldsTable.GetFieldAlias(DataField.OperatorName2)}, us2.Name AS {fieldsTable.GetFieldAlias(DataField.UserName)}, us2.Name2 AS {fieldsTable.GetFieldAlias(DataField.UserName2)}
				FROM ((((operations INNER JOIN objects ON operations.ObjectID = objects.ID)
						INNER JOIN partners ON operations.PartnerID = partners.ID)
					INNER JOIN users AS us1 ON operations.OperatorID = us1.ID)
					INNER JOIN users AS us2 ON operations.UserID = us2.ID)
				WHERE operations.OperType = {(int)OperationType.SalesOrder} AND operations.PartnerID <> 0
                GROUP BY operations.Acct";

            return provider.ExecuteDataQuery<T>(dataQuery, commandText);
        }
        /// <summary>
        /// Saves each order line with false for negative quantities and
        /// ItemsManagementType.HistoryPriceOut, whatever the configured items management type.
        /// </summary>
        public void AddUpdateSalesOrder(object orderObject, object[] orderDetailObjects) {
            foreach (object detailObject in orderDetailObjects) {
                provider.AddUpdateDetail(orderObject, detailObject, false, ItemsManagementType.HistoryPriceOut, DataField.OperationDetailPriceOut, -1L, "UPDATE operations {0} WHERE ID = @ID", "DELETE FROM operations WHERE ID = @ID");
            }
        }
        /// <summary>
        /// Reports OperType 19 lines in the layout shared with the purchase, return, offer and
        /// transfer-order reports. {12} and {13} are the provider's lot select and lot join. The
        /// VAT-out sum ({15}) is shown under the StockLevel alias and the total-out expression
        /// ({14}) under StockValue, the reverse of ReportConsignments.
        /// </summary>
        public DataQueryResult ReportSalesOrders(DataQuery querySet) {
            string commandText = string.Format(@"
				SELECT operations.Acct AS {0}, operations.Date AS {1}, 
                  goods.Code AS {2}, goods.Name AS {3}, goods.BarCode1, goods.BarCode2, goods.BarCode3,
                  goods.Catalog1, goods.Catalog2, goods.Catalog3, goodsgroups.Name, 
                  partners.Company, partnersgroups.Name, objects.Name AS {4}, objectsgroups.Name, 
                  users1.Name AS {5}, usersgroups1.Name,{12}
                  operations.Qtty AS {6}, operations.PriceOut AS {7}, operations.VATOut AS {8},
                  (operations.Qtty * operations.PriceOut) AS {9},
                  ({15}) AS {10},
                  ({14}) AS {11},
                  operations.Note AS {16}
                FROM (((((((((operations INNER JOIN partners ON operations.PartnerID = partners.ID)
                  LEFT JOIN partnersgroups ON ABS(partners.GroupID) = partnersgroups.ID)
                  INNER JOIN objects ON operations.ObjectID = objects.ID)
                  LEFT JOIN objectsgroups ON ABS(objects.GroupID) = objectsgroups.ID)
                  LEFT JOIN users AS users1 ON operations.OperatorID = users1.ID)
                  LEFT JOIN usersgroups AS usersgroups1 ON ABS(users1.GroupID) = usersgroups1.ID)
                  LEFT JOIN goods ON operations.GoodID = goods.ID)
                  LEFT JOIN goodsgroups ON ABS(goods.GroupID) = goodsgroups.ID)
                  {13})
                WHERE operations.OperType = 19 AND operations.PartnerID <> 0 AND operations.Acct > 0",
                fieldsTable.GetFieldAlias(DataField.OperationNumber),
                fieldsTable.GetFieldAlias(DataField.OperationDate),
                fieldsTable.GetFieldAlias(DataField.ItemCode),
                fieldsTable.GetFieldAlias(DataField.ItemName),
                fieldsTable.GetFieldAlias(DataField.LocationName),
                fieldsTable.GetFieldAlias(DataField.OperatorName),
                fieldsTable.GetFieldAlias(DataField.Qty),
                fieldsTable.GetFieldAlias(DataField.PriceOut),
                fieldsTable.GetFieldAlias(DataField.VatOut),
                fieldsTable.GetFieldAlias(DataField.PriceNet),
                fieldsTable.GetFieldAlias(DataField.StockLevel),
                fieldsTable.GetFieldAlias(DataField.StockValue),
                provider.GetReportLotSelect(querySet),
                provider.GetReportLotJoin(querySet),
                provider.GetOperationDetailTotalOut(querySet),
                provider.GetOperationDetailVatOutSum(querySet),
                fieldsTable.GetFieldAlias(DataField.Note));
            querySet.SetComplexId(DbTable.OPERATIONS, DataField.OperationNumber, DataField.OperationType, OperationType.SalesOrder);
            return provider.ExecuteDataQuery(querySet, commandText);
        }
    #endregion

    #region Purchase orders
        /// <summary>
        /// Lists PurchaseOrder headers with a partner, one row per Acct, with the same INNER JOINs
        /// on both users as the sales-order list.
        /// </summary>
        public virtual LazyListModel<T> GetAllPurchaseOrders<T>(DataQuery dataQuery) {
            string commandText = $@"
				SELECT {provider.OperationDefaultAliases}, objects.Name AS {fieldsTable.GetFieldAlias(DataField.OperationLocation)}, objects.Name2 AS {fieldsTable.GetFieldAlias(DataField.OperationLocation2)}, objects.Code AS {fieldsTable.GetFieldAlias(DataField.LocationCode)},
					partners.Company AS {fieldsTable.GetFieldAlias(DataField.OperationPartner)}, partners.Company2 AS {fieldsTable.GetFieldAlias(DataField.OperationPartner2)}, partners.Code AS {fieldsTable.GetFieldAlias(DataField.PartnerCode)},
					us1.Name AS {fieldsTable.GetFieldAlias(DataField.OperatorName)}, us1.Name2 AS {fieldsTable.GetFieldAlias(DataField.OperatorName2)}, us2.Name AS {fieldsTable.GetFieldAlias(DataField.UserName)}, us2.Name2 AS {fieldsTable.GetFieldAlias(DataField.UserName2)}
				FROM ((((operations INNER JOIN objects ON operations.ObjectID = objects.ID)
						INNER JOIN partners ON operations.PartnerID = partners.ID)
					INNER JOIN users AS us1 ON operations.OperatorID = us1.ID)
					INNER JOIN users AS us2 ON operations.UserID = us2.ID)
				WHERE operations.OperType = {(int)OperationType.PurchaseOrder} AND operations.PartnerID <> 0
                GROUP BY operations.Acct";

            return provider.ExecuteDataQuery<T>(dataQuery, commandText);
        }
        /// <summary>
        /// Saves each purchase-order line with the configured items management type and the price
        /// field chosen by the caller.
        /// </summary>
        public void AddUpdatePurchaseOrder(object operation, object[] details, bool allowNegativeQuantity, DataField priceInField) {
            ItemsManagementType itemsManagementType = provider.GetItemsManagementType();
            for(int detailIndex = 0; detailIndex < details.Length; detailIndex++) {
                object detail = details[detailIndex];
                provider.AddUpdateDetail(operation, detail, allowNegativeQuantity, itemsManagementType, priceInField, -1L, "UPDATE operations {0} WHERE ID = @ID", "DELETE FROM operations WHERE ID = @ID");
            }
        }
        /// <summary>
        /// Reports OperType 12 lines; the columns shown are PriceOut, VATOut and Qtty × PriceOut,
        /// with the same {12} to {15} layout as ReportSalesOrders.
        /// </summary>
        public DataQueryResult ReportPurchaseOrders(DataQuery querySet) {
            string commandText = string.Format(@"
				SELECT operations.Acct AS {0}, operations.Date AS {1}, 
                  goods.Code AS {2}, goods.Name AS {3}, goods.BarCode1, goods.BarCode2, goods.BarCode3,
                  goods.Catalog1, goods.Catalog2, goods.Catalog3, goodsgroups.Name, 
                  partners.Company, partnersgroups.Name, objects.Name AS {4}, objectsgroups.Name, 
                  users1.Name AS {5}, usersgroups1.Name,{12}
                  operations.Qtty AS {6}, operations.PriceOut AS {7}, operations.VATOut AS {8},
                  (operations.Qtty * operations.PriceOut) AS {9},
                  ({15}) AS {10},
                  ({14}) AS {11},
                  operations.Note AS {16}
                FROM (((((((((operations INNER JOIN partners ON operations.PartnerID = partners.ID)
                  LEFT JOIN partnersgroups ON ABS(partners.GroupID) = partnersgroups.ID)
                  INNER JOIN objects ON operations.ObjectID = objects.ID)
                  LEFT JOIN objectsgroups ON ABS(objects.GroupID) = objectsgroups.ID)
                  LEFT JOIN users AS users1 ON operations.OperatorID = users1.ID)
                  LEFT JOIN usersgroups AS usersgroups1 ON ABS(users1.GroupID) = usersgroups1.ID)
                  LEFT JOIN goods ON operations.GoodID = goods.ID)
                  LEFT JOIN goodsgroups ON ABS(goods.GroupID) = goodsgroups.ID)
                  {13})
                WHERE operations.OperType = 12 AND operations.PartnerID <> 0 AND operations.Acct > 0",
                fieldsTable.GetFieldAlias(DataField.OperationNumber),
                fieldsTable.GetFieldAlias(DataField.OperationDate),
                fieldsTable.GetFieldAlias(DataField.ItemCode),
                fieldsTable.GetFieldAlias(DataField.ItemName),
                fieldsTable.GetFieldAlias(DataField.LocationName),
                fieldsTable.GetFieldAlias(DataField.OperatorName),
                fieldsTable.GetFieldAlias(DataField.Qty),
                fieldsTable.GetFieldAlias(DataField.PriceOut),
                fieldsTable.GetFieldAlias(DataField.VatOut),
                fieldsTable.GetFieldAlias(DataField.PriceNet),
                fieldsTable.GetFieldAlias(DataField.StockLevel),
                fieldsTable.GetFieldAlias(DataField.StockValue),
                provider.GetReportLotSelect(querySet),
                provider.GetReportLotJoin(querySet),
                provider.GetOperationDetailTotalOut(querySet),
                provider.GetOperationDetailVatOutSum(querySet),
                fieldsTable.GetFieldAlias(DataField.Note));
            querySet.SetComplexId(DbTable.OPERATIONS, DataField.OperationNumber, DataField.OperationType, OperationType.PurchaseOrder);
            return provider.ExecuteDataQuery(querySet, commandText);
        }
    #endregion

    #region Purchase returns
        /// <summary>
        /// Lists PurchaseReturn headers with a partner, one row per Acct, with operator and user
        /// INNER JOINed.
        /// </summary>
        public virtual LazyListModel<T> GetAllPurchaseReturns<T>(DataQuery dataQuery) {
            string commandText = $@"
				SELECT {provider.OperationDefaultAliases}, objects.Name AS {fieldsTable.GetFieldAlias(DataField.OperationLocation)}, objects.Name2 AS {fieldsTable.GetFieldAlias(DataField.OperationLocation2)}, objects.Code AS {fieldsTable.GetFieldAlias(DataField.LocationCode)},
					partners.Company AS {fieldsTable.GetFieldAlias(DataField.OperationPartner)}, partners.Company2 AS {fieldsTable.GetFieldAlias(DataField.OperationPartner2)}, partners.Code AS {fieldsTable.GetFieldAlias(DataField.PartnerCode)},
					us1.Name AS {fieldsTable.GetFieldAlias(DataField.OperatorName)}, us1.Name2 AS {fieldsTable.GetFieldAlias(DataField.OperatorName2)}, us2.Name AS {fieldsTable.GetFieldAlias(DataField.UserName)}, us2.Name2 AS {fieldsTable.GetFieldAlias(DataField.UserName2)}
				FROM ((((operations INNER JOIN objects ON operations.ObjectID = objects.ID)
						INNER JOIN partners ON operations.PartnerID = partners.ID)
					INNER JOIN users AS us1 ON operations.OperatorID = us1.ID)
					INNER JOIN users AS us2 ON operations.UserID = us2.ID)
				WHERE operations.OperType = {(int)OperationType.PurchaseReturn} AND operations.PartnerID <> 0
                GROUP BY operations.Acct";

            return provider.ExecuteDataQuery<T>(dataQuery, commandText);
        }
        /// <summary>
        /// Saves purchase-return lines with the configured items management type and always the
        /// OperationDetailPriceOut field.
        /// </summary>
        public void AddUpdatePurchaseReturn(object purchaseReturn, object[] purchaseReturnDetails, bool allowNegativeQuantities) {
            ItemsManagementType itemsManagementType = provider.GetItemsManagementType();
            for(int detailIndex = 0; detailIndex < purchaseReturnDetails.Length; detailIndex++) {
                object detail = purchaseReturnDetails[detailIndex];
                provider.AddUpdateDetail(purchaseReturn, detail, allowNegativeQuantities, itemsManagementType, DataField.OperationDetailPriceOut, -1L, "UPDATE operations {0} WHERE ID = @ID", "DELETE FROM operations WHERE ID = @ID");
            }
        }
        /// <summary>
        /// Reports OperType 39 lines in the shared layout of ReportSalesOrders, including the
        /// provider's lot columns and the VAT-out and total-out expressions.
        /// </summary>
        public DataQueryResult ReportPurchaseReturns(DataQuery querySet) {
            string commandText = string.Format(@"
				SELECT operations.Acct AS {0}, operations.Date AS {1}, 
                  goods.Code AS {2}, goods.Name AS {3}, goods.BarCode1, goods.BarCode2, goods.BarCode3,
                  goods.Catalog1, goods.Catalog2, goods.Catalog3, goodsgroups.Name, 
                  partners.Company, partnersgroups.Name, objects.Name AS {4}, objectsgroups.Name, 
                  users1.Name AS {5}, usersgroups1.Name,{12}
                  operations.Qtty AS {6}, operations.PriceOut AS {7}, operations.VATOut AS {8},
                  (operations.Qtty * operations.PriceOut) AS {9},
                  ({15}) AS {10},
                  ({14}) AS {11},
                  operations.Note AS {16}
                FROM (((((((((operations INNER JOIN partners ON operations.PartnerID = partners.ID)
                  LEFT JOIN partnersgroups ON ABS(partners.GroupID) = partnersgroups.ID)
                  INNER JOIN objects ON operations.ObjectID = objects.ID)
                  LEFT JOIN objectsgroups ON ABS(objects.GroupID) = objectsgroups.ID)
                  LEFT JOIN users AS users1 ON operations.OperatorID = users1.ID)
                  LEFT JOIN usersgroups AS usersgroups1 ON ABS(users1.GroupID) = usersgroups1.ID)
                  LEFT JOIN goods ON operations.GoodID = goods.ID)
                  LEFT JOIN goodsgroups ON ABS(goods.GroupID) = goodsgroups.ID)
                  {13})
                WHERE operations.OperType = 39 AND operations.PartnerID <> 0 AND operations.Acct > 0",
                fieldsTable.GetFieldAlias(DataField.OperationNumber),
                fieldsTable.GetFieldAlias(DataField.OperationDate),
                fieldsTable.GetFieldAlias(DataField.ItemCode),
                fieldsTable.GetFieldAlias(DataField.ItemName),
                fieldsTable.GetFieldAlias(DataField.LocationName),
                fieldsTable.GetFieldAlias(DataField.OperatorName),
                fieldsTable.GetFieldAlias(DataField.Qty),
                fieldsTable.GetFieldAlias(DataField.PriceOut),
                fieldsTable.GetFieldAlias(DataField.VatOut),
                fieldsTable.GetFieldAlias(DataField.PriceNet),
                fieldsTable.GetFieldAlias(DataField.StockLevel),
                fieldsTable.GetFieldAlias(DataField.StockValue),
                provider.GetReportLotSelect(querySet),
                provider.GetReportLotJoin(querySet),
                provider.GetOperationDetailTotalOut(querySet),
                provider.GetOperationDetailVatOutSum(querySet),
                fieldsTable.GetFieldAlias(DataField.Note));
                querySet.SetComplexId(DbTable.OPERATIONS, DataField.OperationNumber, DataField.OperationType, OperationType.PurchaseReturn);
            return provider.ExecuteDataQuery(querySet, commandText);
        }
    #endregion

    #region Sale returns
        /// <summary>
        /// Lists SaleReturn headers with a partner, one row per Acct.
        /// </summary>
        public virtual LazyListModel<T> GetAllSaleReturns<T>(DataQuery dataQuery) {
            string commandText = $@"
				SELECT {provider.OperationDefaultAliases}, objects.Name AS {fieldsTable.GetFieldAlias(DataField.OperationLocation)}, objects.Name2 AS {fieldsTable.GetFieldAlias(DataField.OperationLocation2)}, objects.Code AS {fieldsTable.GetFieldAlias(DataField.LocationCode)},
					partners.Company AS {fieldsTable.GetFieldAlias(DataField.OperationPartner)}, partners.Company2 AS {fieldsTable.GetFieldAlias(DataField.OperationPartner2)}, partners.Code AS {fieldsTable.GetFieldAlias(DataField.PartnerCode)},
					us1.Name AS {fieldsTable.GetFieldAlias(DataField.OperatorName)}, us1.Name2 AS {fieldsTable.GetFieldAlias(DataField.OperatorName2)}, us2.Name AS {fieldsTable.GetFieldAlias(DataField.UserName)}, us2.Name2 AS {fieldsTable.GetFieldAlias(DataField.UserName2)}
				FROM ((((operations INNER JOIN objects ON operations.ObjectID = objects.ID)
						INNER JOIN partners ON operations.PartnerID = partners.ID)
					INNER JOIN users AS us1 ON operations.OperatorID = us1.ID)
					INNER JOIN users AS us2 ON operations.UserID = us2.ID)
				WHERE operations.OperType = {(int)OperationType.SaleReturn} AND operations.PartnerID <> 0
                GROUP BY operations.Acct";

            return provider.ExecuteDataQuery<T>(dataQuery, commandText);
        }
        /// <summary>
        /// Saves sale-return lines with the configured items management type and the caller's price
        /// field.
        /// </summary>
        public void AddUpdateSaleReturn(object saleReturn, object[] details, bool allowNegativeQuantity, DataField priceOutField) {
            ItemsManagementType itemsManagementType = provider.GetItemsManagementType();
            for(int detailIndex = 0; detailIndex < details.Length; detailIndex++) {
                object detail = details[detailIndex];
                provider.AddUpdateDetail(saleReturn, detail, allowNegativeQuantity, itemsManagementType, priceOutField, -1L, "UPDATE operations {0} WHERE ID = @ID", "DELETE FROM operations WHERE ID = @ID");
            }
        }
        /// <summary>
        /// Reports OperType 34 lines; unlike the order reports, the second column depends on
        /// DataHelper.Is24HoursMode.
        /// </summary>
        public DataQueryResult ReportSaleReturns(DataQuery dataQuery) {
            string operationDateString = "operations.Date as " + fieldsTable.GetFieldAlias(DataField.OperationDate);
            // In 24-hours mode the column is UserRealTime under the OperationDateTime alias, so
            // consumers see a different alias than in date mode, not just a different value.
            if(DataHelper.Is24HoursMode) {
                operationDateString = "operations.UserRealTime as " + fieldsTable.GetFieldAlias(DataField.OperationDateTime);
            }
            string commandText = string.Format(@"
				SELECT operations.Acct AS {0}, {1}, 
                  goods.Code AS {2}, goods.Name AS {3}, goods.BarCode1, goods.BarCode2, goods.BarCode3,
                  goods.Catalog1, goods.Catalog2, goods.Catalog3, goodsgroups.Name, 
                  partners.Company, partnersgroups.Name, objects.Name AS {4}, objectsgroups.Name, 
                  users1.Name AS {5}, usersgroups1.Name,{12}
                  operations.Qtty AS {6}, operations.PriceOut AS {7}, operations.VATOut AS {8},
                  (operations.Qtty * operations.PriceOut) AS {9},
                  ({15}) AS {10},
                  ({14}) AS {11},
                  operations.Note AS {16}
                FROM (((((((((operations INNER JOIN partners ON operations.PartnerID = partners.ID)
                  LEFT JOIN partnersgroups ON ABS(partners.GroupID) = partnersgroups.ID)
                  INNER JOIN objects ON operations.ObjectID = objects.ID)
                  LEFT JOIN objectsgroups ON ABS(objects.GroupID) = objectsgroups.ID)
                  LEFT JOIN users AS users1 ON operations.OperatorID = users1.ID)
                  LEFT JOIN usersgroups AS usersgroups1 ON ABS(users1.GroupID) = usersgroups1.ID)
                  LEFT JOIN goods ON operations.GoodID = goods.ID)
                  LEFT JOIN goodsgroups ON ABS(goods.GroupID) = goodsgroups.ID)
                  {13})
                WHERE operations.OperType = 34 AND operations.PartnerID <> 0 AND operations.Acct > 0",
                fieldsTable.GetFieldAlias(DataField.OperationNumber),
                operationDateString,
                fieldsTable.GetFieldAlias(DataField.ItemCode),
                fieldsTable.GetFieldAlias(DataField.ItemName),
                fieldsTable.GetFieldAlias(DataField.LocationName),
                fieldsTable.GetFieldAlias(DataField.OperatorName),
                fieldsTable.GetFieldAlias(DataField.Qty),
                fieldsTable.GetFieldAlias(DataField.PriceOut),
                fieldsTable.GetFieldAlias(DataField.VatOut),
                fieldsTable.GetFieldAlias(DataField.PriceNet),
                fieldsTable.GetFieldAlias(DataField.StockLevel),
                fieldsTable.GetFieldAlias(DataField.StockValue),
                provider.GetReportLotSelect(dataQuery),
                provider.GetReportLotJoin(dataQuery),
                provider.GetOperationDetailTotalOut(dataQuery),
                provider.GetOperationDetailVatOutSum(dataQuery),
                fieldsTable.GetFieldAlias(DataField.Note));
            dataQuery.SetComplexId(DbTable.OPERATIONS, DataField.OperationNumber, DataField.OperationType, OperationType.SaleReturn);
            return provider.ExecuteDataQuery(dataQuery, commandText);
        }
    #endregion

    /// <summary>
    /// Credit notes share NotesQuery with debit notes, proforma invoices and warranty cards; only
    /// the operation type differs.
    /// </summary>
    public LazyListModel<T> GetAllCreditNotes<T>(DataQuery dataQuery) {
        return provider.ExecuteDataQuery<T>(dataQuery, NotesQuery((int)OperationType.CreditNoteToClient));
    }

    /// <summary>
    /// Delegates to AddUpdateNote, the save loop shared by the note-like documents.
    /// </summary>
    public void AddUpdateCreditNote(object noteObject, object[] noteDetailObjects, bool allowNegativeQuantity, DataField priceOutField) {
        AddUpdateNote(noteObject, noteDetailObjects, allowNegativeQuantity, priceOutField);
    }

    /// <summary>
    /// Setting the same instance again does nothing; any other value is stored and its FieldsTable
    /// is copied into fieldsTable, so aliases follow the current provider. Assigning null stores
    /// null and then throws when FieldsTable is read.
    /// </summary>
    public DataProvider Provider {
        get {
            return provider;
        }
        set {
            if(provider == value) {
                return;
            }
            provider = value;
            fieldsTable = provider.FieldsTable;
        }
    }

public List<ObjectsContainer<long, long, DateTime, OperationType, long>> GetOutputOperationDetails<T>(DateTime fromDate, DateTime toDate) {
    return null;
}

public void UpdateOperationDetailPriceIn(long detailId, ItemsManagementType itemsManagementType) {

}

public void UpdateOperationDetailPriceIn(long detailId, double oldPriceIn, double oldVatIn, double priceIn, double vatIn) {
    
}

public void RecalculateItemPriceIn(long itemId, ItemsManagementType itemsManagementType) {
}

public void RecalculateItemsPriceIn(ItemsManagementType itemsManagementType) {
}

public void SetItemAvailability(long itemId, long locationId, double availability, double priceIn, int quantityPrecision, int currencyPrecision) {}


/// <summary>
/// Debit notes use the same header query as credit notes, with OperationType.DebitNoteToClient.
/// </summary>
public LazyListModel<T> GetAllDebitNotes<T>(DataQuery dataQuery) {
        return provider.ExecuteDataQuery<T>(dataQuery, NotesQuery((int)OperationType.DebitNoteToClient));
    }

    public void AddUpdateDebitNote(object noteObject, object[] noteDetailObjects, bool allowNegativeQuantity, DataField priceOutField) {
        AddUpdateNote(noteObject, noteDetailObjects, allowNegativeQuantity, priceOutField);
    }

    /// <summary>
    /// Shared header list for note-like documents: one row per Acct of the given type with a
    /// partner, with location, partner, operator and user names. All four joins are INNER, so
    /// headers missing any of them are omitted.
    /// </summary>
    private string NotesQuery(int operType) {
        return $@"
                SELECT {provider.OperationDefaultAliases},
                    objects.Name AS {fieldsTable.GetFieldAlias(DataField.OperationLocation)},
                    objects.Name2 AS {fieldsTable.GetFieldAlias(DataField.OperationLocation2)},
                    objects.Code AS {fieldsTable.GetFieldAlias(DataField.LocationCode)},
                    partners.Company AS {fieldsTable.GetFieldAlias(DataField.OperationPartner)},
                    partners.Company2 AS {fieldsTable.GetFieldAlias(DataField.OperationPartner2)},
                    partners.Code AS {fieldsTable.GetFieldAlias(DataField.PartnerCode)},
                    us1.Name AS {fieldsTable.GetFieldAlias(DataField.OperatorName)},
                    us1.Name2 AS {fieldsTable.GetFieldAlias(DataField.OperatorName2)},
                    us2.Name AS {fieldsTable.GetFieldAlias(DataField.UserName)},
                    us2.Name2 AS {fieldsTable.GetFieldAlias(DataField.UserName2)}
                FROM ((((operations INNER JOIN objects ON operations.ObjectID = objects.ID)
                        INNER JOIN partners ON operations.PartnerID = partners.ID)
                    INNER JOIN users AS us1 ON operations.OperatorID = us1.ID)
                    INNER JOIN users AS us2 ON operations.UserID = us2.ID)
                WHERE operations.OperType = {operType} AND operations.PartnerID <> 0
                GROUP BY operations.Acct";
    }

    /// <summary>
    /// Returns, per Acct of the given type, the PriceOut total and the VAT total. The local
    /// function is called with vatIncluded, so when VAT is included VATOut is first subtracted from
    /// PriceOut. Example: PriceOut 12, VATOut 2 and Qtty 3 give Value2 30 with vatIncluded true and
    /// 36 with false, and Value3 6 either way.
    /// </summary>
    public List<ObjectsContainer<long, double, double>> GetNoteTotals(int operType, bool vatIncluded) {
        string GetPriceOutTotal(bool excludeVat) {
            string totalStringPart = excludeVat ? @"operations.PriceOut - operations.VATOut" : @"operations.PriceOut";
            return $"({totalStringPart}) * operations.Qtty";
        }
        
        var priceOutClause = GetPriceOutTotal(vatIncluded);
        return provider.ExecuteList<ObjectsContainer<long, double, double>>(@"
                SELECT operations.Acct AS Value1,
                       SUM(" + priceOutClause + @") AS Value2,
                       SUM(operations.VATOut * operations.Qtty) AS Value3
                FROM operations
                WHERE operations.OperType = @operType AND operations.PartnerID <> 0 AND operations.Acct > 0
                GROUP BY operations.Acct", new DbParam("operType", operType));
    }

    /// <summary>
    /// Save loop shared by credit notes, debit notes, proforma invoices and warranty cards; each
    /// detail goes to AddUpdateDetail with the configured items management type.
    /// </summary>
    private void AddUpdateNote(object noteObject, object[] noteDetailObjects, bool allowNegativeQuantity, DataField priceOutField) {
        ItemsManagementType itemsManagementType = provider.GetItemsManagementType();
        foreach (object detail in noteDetailObjects) {
            provider.AddUpdateDetail(noteObject, detail, allowNegativeQuantity, itemsManagementType, priceOutField, -1L, "UPDATE operations {0} WHERE ID = @ID", "DELETE FROM operations WHERE ID = @ID");
        }
    }

    /// <summary>
    /// Lists Offers headers with a partner, one row per Acct.
    /// </summary>
    public virtual LazyListModel<T> GetAllOffers<T>(DataQuery dataQuery) {
            string commandText = $@"
				SELECT {provider.OperationDefaultAliases}, objects.Name AS {fieldsTable.GetFieldAlias(DataField.OperationLocation)}, objects.Name2 AS {fieldsTable.GetFieldAlias(DataField.OperationLocation2)}, objects.Code AS {fieldsTable.GetFieldAlias(DataField.LocationCode)},
					partners.Company AS {fieldsTable.GetFieldAlias(DataField.OperationPartner)}, partners.Company2 AS {fieldsTable.GetFieldAlias(DataField.OperationPartner2)}, partners.Code AS {fieldsTable.GetFieldAlias(DataField.PartnerCode)},
					us1.Name AS {fieldsTable.GetFieldAlias(DataField.OperatorName)}, us1.Name2 AS {fieldsTable.GetFieldAlias(DataField.OperatorName2)}, us2.Name AS {fieldsTable.GetFieldAlias(DataField.UserName)}, us2.Name2 AS {fieldsTable.GetFieldAlias(DataField.UserName2)}
				FROM ((((operations INNER JOIN objects ON operations.ObjectID = objects.ID)
						INNER JOIN partners ON operations.PartnerID = partners.ID)
					INNER JOIN users AS us1 ON operations.OperatorID = us1.ID)
					INNER JOIN users AS us2 ON operations.UserID = us2.ID)
				WHERE operations.OperType = {(int)OperationType.Offers} AND operations.PartnerID <> 0
                GROUP BY operations.Acct";

            return provider.ExecuteDataQuery<T>(dataQuery, commandText);
        }
        /// <summary>
        /// Saves offer lines with the configured items management type and the caller's price
        /// field.
        /// </summary>
        public void AddUpdateOffer(object operation, object[] details, bool allowNegativeQuantity, DataField priceOutField) {
            ItemsManagementType itemsManagementType = provider.GetItemsManagementType();
            for(int detailIndex = 0; detailIndex < details.Length; detailIndex++) {
                object detail = details[detailIndex];
                provider.AddUpdateDetail(operation, detail, allowNegativeQuantity, itemsManagementType, priceOutField, -1L, "UPDATE operations {0} WHERE ID = @ID", "DELETE FROM operations WHERE ID = @ID");
            }
        }
        /// <summary>
        /// Reports OperType 13 lines. Insert(0, ...) prepends the column expression to the alias,
        /// giving the same text that ReportSaleReturns builds by concatenation.
        /// </summary>
        public DataQueryResult ReportOffers(DataQuery dataQuery) {
            string operationDateString = $@"{fieldsTable.GetFieldAlias(DataField.OperationDate)}".Insert(0, "operations.Date as ");
            if(DataHelper.Is24HoursMode) {
                operationDateString = $@"{fieldsTable.GetFieldAlias(DataField.OperationDateTime)}".Insert(0, "operations.UserRealTime as ");
            }
            string commandText = string.Format(@"
				SELECT operations.Acct AS {0}, {1}, 
                  goods.Code AS {2}, goods.Name AS {3}, goods.BarCode1, goods.BarCode2, goods.BarCode3,
                  goods.Catalog1, goods.Catalog2, goods.Catalog3, goodsgroups.Name, 
                  partners.Company, partnersgroups.Name, objects.Name AS {4}, objectsgroups.Name, 
                  users1.Name AS {5}, usersgroups1.Name,{12}
                  operations.Qtty AS {6}, operations.PriceOut AS {7}, operations.VATOut AS {8},
                  (operations.Qtty * operations.PriceOut) AS {9},
                  ({15}) AS {10},
                  ({14}) AS {11},
                  operations.Note AS {16}
                FROM (((((((((operations INNER JOIN partners ON operations.PartnerID = partners.ID)
                  LEFT JOIN partnersgroups ON ABS(partners.GroupID) = partnersgroups.ID)
                  INNER JOIN objects ON operations.ObjectID = objects.ID)
                  LEFT JOIN objectsgroups ON ABS(objects.GroupID) = objectsgroups.ID)
                  LEFT JOIN users AS users1 ON operations.OperatorID = users1.ID)
                  LEFT JOIN usersgroups AS usersgroups1 ON ABS(users1.GroupID) = usersgroups1.ID)
                  LEFT JOIN goods ON operations.GoodID = goods.ID)
                  LEFT JOIN goodsgroups ON ABS(goods.GroupID) = goodsgroups.ID)
                  {13})
                WHERE operations.OperType = 13 AND operations.PartnerID <> 0 AND operations.Acct > 0",
                fieldsTable.GetFieldAlias(DataField.OperationNumber),
                operationDateString,
                fieldsTable.GetFieldAlias(DataField.ItemCode),
                fieldsTable.GetFieldAlias(DataField.ItemName),
                fieldsTable.GetFieldAlias(DataField.LocationName),
                fieldsTable.GetFieldAlias(DataField.OperatorName),
                fieldsTable.GetFieldAlias(DataField.Qty),
                fieldsTable.GetFieldAlias(DataField.PriceOut),
                fieldsTable.GetFieldAlias(DataField.VatOut),
                fieldsTable.GetFieldAlias(DataField.PriceNet),
                fieldsTable.GetFieldAlias(DataField.StockLevel),
                fieldsTable.GetFieldAlias(DataField.StockValue),
                provider.GetReportLotSelect(dataQuery),
                provider.GetReportLotJoin(dataQuery),
                provider.GetOperationDetailTotalOut(dataQuery),
                provider.GetOperationDetailVatOutSum(dataQuery),
                fieldsTable.GetFieldAlias(DataField.Note));
            dataQuery.SetComplexId(DbTable.OPERATIONS, DataField.OperationNumber, DataField.OperationType, OperationType.Offers);
            return provider.ExecuteDataQuery(dataQuery, commandText);
        }

        #region PLU	
	        /// <summary>
	        /// Per location and item, returns the net signed quantity up to date for recipe items
	        /// (isrecipe 1) with GoodID above 1 and Type bits 4 and 64 clear. Only pairs whose
	        /// total, rounded to three decimals, is negative are kept; for example +5 and -8 give
	        /// -3. Value1 is the item, Value2 the negative total and Value3 the location, ordered
	        /// by location.
	        /// </summary>
	        public virtual List<ObjectsContainer<long, double, long>> GetListItemForGlobalProduction(DateTime date) {
	            // In 24-hours mode the cut-off compares UserRealTime, otherwise Date.
	            string queryText = "SELECT o.GoodID AS Value1, SUM(IFNULL(o.Qtty * o.Sign,0)) AS Value2, o.objectid as Value3\n                     FROM operations o\n                     inner join goods g on g.id = o.goodid\n                     WHERE " + (DataHelper.Is24HoursMode ? "o.UserRealTime" : "o.Date") + " <= @Date and o.GoodID > 1 and Not(g.`Type` & 4) and Not(g.`Type` & 64) and g.isrecipe = 1                     \n                     GROUP BY o.objectid, o.GoodID  having round(SUM(IFNULL(o.Qtty * o.Sign,0)), 3) < 0 order by o.objectid";
	            return provider.ExecuteList<ObjectsContainer<long, double, long>>(queryText, new DbParam("Date", date));
	        }
	      
	        /// <summary>
	        /// For one location, returns items from the listed groups whose net signed quantity up
	        /// to date, rounded to three decimals, is negative, reported as a positive amount: a
	        /// net of -3 comes back as 3. Group IDs are compared to goods.groupId directly, without
	        /// ABS.
	        /// </summary>
	        public virtual List<ObjectsContainer<long, double>> GetListItemForAutomaticTransfer(DateTime date, long locationId, List<long> groups) {
	            // An empty group list becomes '' so the IN list is never empty.
	            string lgGroups = groups.Count == 0 ? "''" : string.Join(", ", groups.ToArray());
                string queryText = $@"SELECT operations.GoodID AS Value1,  abs(SUM(IFNULL(operations.Qtty * operations.Sign,0))) AS Value2
                     FROM operations
                    inner join goods on goods.id = operations.goodid    
                    where operations.objectId = {locationId} and {(DataHelper.Is24HoursMode ? "operations.UserRealTime" : "operations.Date")} <= @Date  and goods.groupId in ({lgGroups}) 
                     GROUP BY operations.GoodID having round(SUM(IFNULL(operations.Qtty * operations.Sign,0)),3) < 0";
                return provider.ExecuteList<ObjectsContainer<long, double>>(queryText, new DbParam("Date", date));
            }

	        /// <summary>
	        /// For one location, returns recipe items with Type bit 64 set from the listed groups
	        /// whose net signed quantity up to date is positive, with ABS applied to that already
	        /// positive amount.
	        /// </summary>
	        public virtual List<ObjectsContainer<long, double>> GetListItemForAutomaticMaterialProductionConvertion(DateTime date, long locationId, List<long> groups) {
	            // Prepend puts 0 in front, so [4, 9] becomes "0, 4, 9" and an empty list still
	            // gives "0".
	            string lgGroups = string.Join(", ", groups.Prepend(0));
                string queryText = $@"SELECT operations.GoodID AS Value1, abs(SUM(IFNULL(operations.Qtty * operations.Sign,0))) AS Value2
                     FROM operations
                    inner join goods on goods.id = operations.goodid    
                    where operations.objectId = {locationId} and {(DataHelper.Is24HoursMode ? "operations.UserRealTime" : "operations.Date")} <= @Date  and goods.groupId in ({lgGroups}) and goods.isrecipe = 1 and (goods.`Type` & 64)
                     GROUP BY operations.GoodID having SUM(IFNULL(operations.Qtty * operations.Sign,0)) > 0";
                return provider.ExecuteList<ObjectsContainer<long, double>>(queryText, new DbParam("Date", date));
            }
	#endregion

    #region CleanUp
	        /// <summary>
	        /// Removes history up to date. It returns 0 on success, 1 when no operation is dated on
	        /// or before date, and 2 when any step inside the try fails. Unless excludeStockTaking
	        /// is set, it first records the quantity and prices per location and item as of date.
	        /// Inside one transaction it deletes settled documents and old data, replaces deleted
	        /// cashbook rows with one balance row per location, rebuilds nextacct, and posts a
	        /// stock-taking operation holding the quantity the deletions removed. Both callbacks
	        /// are invoked unconditionally and must not be null.
	        /// </summary>
	        public virtual int CleanUpData(DateTime date, bool keepNPDoc, bool recalculateAveragePrice, bool excludeStockTaking, Action<double> callbackPercent, Action<string> callbackMessage) {
	            // Locations are the distinct ObjectIDs with operations on or before date; the same
	            // array drives the quantity snapshot, the later remaining-quantity pass and
	            // CommitStockTaking.
	            var locations = provider.ExecuteArray<int>("SELECT ObjectID FROM operations WHERE Date <= @Date GROUP BY ObjectID", new DbParam("Date", date));
	            if(locations.Length == 0) {
	                return 1;
	            }
	            callbackPercent(2);
	            callbackMessage(Translator.GetString("Calculating quantities to update"));
	
	            string commandText = "";
	            // Holds the per-location quantities taken before deletion; the stock-taking step
	            // later subtracts from them what is left after deletion.
	            List<OperationsMelleNor.Entities.DeleteHistory.QttyByLocation> listQttysLocation = new List<OperationsMelleNor.Entities.DeleteHistory.QttyByLocation>();
	            // Caches one average purchase price per item, so later locations reuse the value
	            // computed for the first location that held the item.
	            Dictionary<long, double> dicLastPricesAverage = new Dictionary<long, double>();
	            if(!excludeStockTaking) {
	                string addToExistingQuery = "";
	                // Without 24-hours mode several goodsobjectspricein rows can share a DateTime,
	                // so the higher Id breaks the tie.
	                if(!DataHelper.Is24HoursMode) {
	                    addToExistingQuery = ", goodsobjectspricein.Id desc";
	                }
	
	                var priceInColumn = "g.PriceIn";
	                var priceInGroupBy = ", g.PriceIn";
	                // With prices per location, PriceIn comes from the latest goodsobjectspricein
	                // row for this location and item at or before date. g.PriceIn is then dropped
	                // from the GROUP BY because it is no longer selected.
	                if(BusinessDomain.AppConfiguration.ItemsManagementType == ItemsManagementType.PriceInByLocation) {
	                    priceInColumn = "(SELECT goodsobjectspricein.PriceIn " +
	                        "FROM goodsobjectspricein " +
	                        "WHERE goodsobjectspricein.ObjectID = @Location and goodsobjectspricein.GoodId = o.GoodID " +
	                        " and goodsobjectspricein.DateTime <= @Date" +
	                        " ORDER BY goodsobjectspricein.DateTime DESC " + addToExistingQuery + " LIMIT 1)";
	                    priceInGroupBy = "";
	                }
	                // With lots, quantities are split by purchase price, lot and lot ID from the
	                // operations themselves. A NULL lot becomes ' ' and a NULL LotID becomes 1,
	                // the same defaults the later remaining-quantity query uses, so the two sets
	                // of rows can be matched.
	                if(BusinessDomain.AppConfiguration.ItemsManagementUseLots) {
	                    commandText = $@"SELECT o.GoodID AS GoodID, g.PriceOut2 AS PriceOut, IFNULL(o.PriceIn, 0) AS PriceIn,
                     IFNULL(o.Lot, ' ') AS Lot, IFNULL(o.LotID, 1) AS LotID, vg.VATValue AS VATValue,
                     SUM(IFNULL(o.Qtty * o.Sign, 0)) AS QttyToDate
                     FROM operations o, goods g, vatgroups vg
                     WHERE o.GoodID = g.ID AND g.TaxGroup = vg.ID AND o.Date <= @Date AND o.ObjectID = @Location
                     GROUP BY o.GoodID, g.PriceOut2, o.PriceIn, o.Lot, o.LotID, vg.VATValue";
	                } else {
	                    commandText = $@"SELECT o.GoodID AS GoodID, g.PriceOut2 AS PriceOut, {priceInColumn } AS PriceIn,
                     vg.VATValue AS VATValue, SUM(IFNULL(o.Qtty * o.Sign,0)) AS QttyToDate
                     FROM operations o, goods g, vatgroups vg
                     WHERE o.GoodID = g.ID AND g.TaxGroup = vg.ID AND o.Date <= @Date AND o.ObjectID = @Location
                     GROUP BY o.GoodID, g.PriceOut2 {priceInGroupBy}, vg.VATValue";
	                }
	                foreach(int location in locations) {
	                    callbackMessage(Translator.GetString("Calculating quantities to update"));
	                    callbackPercent(2);
	                    // The query does not return the location, so Location is filled in below
	                    // before the rows are merged into listQttysLocation.
	                    var listQttys = provider.ExecuteArray<OperationsMelleNor.Entities.DeleteHistory.QttyByLocation>(commandText, new DbParam("Date", date), new DbParam("Location", location));
	
	                    foreach(OperationsMelleNor.Entities.DeleteHistory.QttyByLocation q in listQttys) {
	                        q.Location = location;
	
	                        // The average is Σ(qtty × pricein) / Σ(qtty) over opertype 1 rows and
	                        // opertype 4 rows with srcdocid 2 up to date, rounded to two decimals;
	                        // for example 10 at 2.00 and 5 at 3.50 give 37.5 / 15 = 2.50. It is
	                        // computed once per GoodID and then read from dicLastPricesAverage.
	                        if(recalculateAveragePrice) {
	                            if(dicLastPricesAverage.ContainsKey(q.GoodID)) {
	                                q.PriceIn = dicLastPricesAverage[q.GoodID];
	                            } else {
	                                double averagePrice = provider.ExecuteScalar<double>("select round(sum(qtty*pricein)/sum(qtty),2) as average from operations " +
	                                    $"where goodid = {q.GoodID} and(opertype = 1 or(opertype = 4 and srcdocid = 2)) and Date <= @Date group by goodid", new DbParam("Date", date));
	                                q.PriceIn = averagePrice;
	                                dicLastPricesAverage.Add(q.GoodID, q.PriceIn);
	                            }
	                        }
	                        callbackPercent(2);
	                    }
	                    listQttysLocation.AddRange(listQttys);
	                }
	            }
	            
	            callbackPercent(10);
	            callbackMessage(Translator.GetString("Find document to delete"));
	            commandText = "";
	            // With keepNPDoc, an (OperType, Acct) pair is selected only when its earliest
	            // payment is on or before date and Σ(Qtty × Mode) rounds to zero, for example 100
	            // with Mode 1 and 100 with Mode -1. Without it, every Mode -1 payment row dated up
	            // to date is selected, possibly the same pair more than once.
	            // GetSplitAcctCondition requires the ordering by OperType then Acct that both
	            // queries use.
	            if(keepNPDoc) {
	                commandText = @"SELECT OperType, Acct FROM payments
                    WHERE OperType not in (@OperType, @OperType2)
                    GROUP BY OperType, Acct
                    HAVING MIN(Date) <= @Date AND ROUND(SUM(Qtty * Mode), 2) = 0
                    ORDER BY OperType, Acct";
	            } else {
	                commandText = @"SELECT OperType, Acct FROM payments
                     WHERE Mode = -1 AND OperType not in (@OperType, @OperType2) AND Date <= @Date
                     ORDER BY OperType, Acct";
	            }
	            // ConsignmentReturnToInvoice and PartialPaymentAmountToRetain payments are
	            // excluded here; the consignment step below handles ConsignmentReturnToInvoice
	            // payments.
	            OperationsMelleNor.Entities.DeleteHistory.PaymentDelete[] payments = provider.ExecuteArray<OperationsMelleNor.Entities.DeleteHistory.PaymentDelete>(commandText, new DbParam("OperType", (int)OperationType.ConsignmentReturnToInvoice), new DbParam("OperType2", (int)OperationType.PartialPaymentAmountToRetain), new DbParam("Date", date));
	
	            try {
	                // Every statement from here on runs while this transaction is open. Complete
	                // is reached only after the last step; any exception jumps to the catch, which
	                // logs it and returns 2.
	                using(DbTransaction transaction = new DbTransaction(BusinessDomain.DataAccessProvider)) {
	                    // Groups the payment pairs into OperType-and-Acct conditions, so runs of
	                    // consecutive Accts are deleted with BETWEEN instead of one statement per
	                    // document.
	                    List<string> acctConditions = GetSplitAcctCondition(payments);
	                    foreach(var acctCondition in acctConditions) {
	                        callbackPercent(10);
	                        // Each condition removes the payments, operations and documents of the
	                        // same OperType and Acct range, in that order.
	                        provider.ExecuteNonQuery("DELETE FROM payments WHERE " + acctCondition);
	                        callbackPercent(10);
	                        provider.ExecuteNonQuery("DELETE FROM operations WHERE " + acctCondition);
	                        callbackPercent(10);
	                        provider.ExecuteNonQuery("DELETE FROM documents WHERE " + acctCondition);
	                    }
	                    callbackPercent(30);
	                    callbackMessage(Translator.GetString("Delete documents"));
	
                    // Deletes outright the operations with a partner, dated up to date, whose
                    // OperType is one of the listed types. OperType 2, 1, 4 and 34 rows are
                    // removed only when their Acct has no payment of the same type dated up to
                    // date.
                    provider.ExecuteNonQuery(@"Delete from operations 
                    where operations.PartnerID <> 0 AND operations.Date <= @Date 
                    and (operations.OperType in (13,33,14,12,5,6,25,24,7,8,28,3,11) 
                        or (operations.Opertype = 2 and operations.Acct not in (select payments.Acct from payments where payments.Opertype = 2 and payments.Date <= @Date)) 
                        or (operations.Opertype = 1 and operations.Acct not in (select payments.Acct from payments where payments.Opertype = 1 and payments.Date <= @Date))
                        or (operations.Opertype = 4 and operations.Acct not in (select payments.Acct from payments where payments.Opertype = 4 and payments.Date <= @Date))
                        or (operations.Opertype = 34 and operations.Acct not in (select payments.Acct from payments where payments.Opertype = 34 and payments.Date <= @Date)) )
                    ", new DbParam("Date", date));
	                    callbackPercent(50);
	                    callbackMessage(Translator.GetString("Delete consignments"));
	                    // Finds consignments whose net quantity up to date is zero. Subtracting
	                    // Consignment - 1 maps Consignment to 1 and the next two type values to 2
	                    // and 3, so the CASE gives the intended signs only while
	                    // ConsignmentReturnToInvoice and ConsignmentReturn are the two values
	                    // right after Consignment. Example: 10 under Consignment, 7 under
	                    // ConsignmentReturnToInvoice and 3 under ConsignmentReturn give 0, and the
	                    // SrcDocID is selected.
	                    commandText = $"SELECT SrcDocID FROM operations " +
	                    $" WHERE Date <= @Date" +
	                    $" AND OperType IN ({(int)OperationType.Consignment}, {(int)OperationType.ConsignmentReturnToInvoice}, {(int)OperationType.ConsignmentReturn})" +
	                    $" GROUP BY SrcDocID" +
	                    $" HAVING ROUND(SUM(CASE OperType-({(int)OperationType.Consignment}-1) WHEN 1 THEN 1 WHEN 2 THEN -1 WHEN 3 THEN -1 END * Qtty), 2) = 0";
	
	
	                    List<int> documentsToDelete = provider.ExecuteList<int>(commandText, new DbParam("Date", date));
	                    foreach(int idDocumentToDelete in documentsToDelete) {
	                        callbackPercent(50);
	                        callbackMessage(Translator.GetString("Delete consignments"));
	                        // For each such consignment, the ConsignmentReturnToInvoice documents
	                        // linked through SrcDocID first lose their payments and documents
	                        // rows.
	                        List<long> listAccts = provider.ExecuteList<long>($"SELECT Acct FROM operations WHERE OperType = {(int)OperationType.ConsignmentReturnToInvoice} AND SrcDocID = {idDocumentToDelete}");
	                        foreach(long acct in listAccts) {
	                            callbackPercent(50);
	                            provider.ExecuteNonQuery($"DELETE FROM payments WHERE OperType = {(int)OperationType.ConsignmentReturnToInvoice} AND Acct = {acct}");
	                            callbackPercent(50);
	                            provider.ExecuteNonQuery($"DELETE FROM documents WHERE OperType = {(int)OperationType.ConsignmentReturnToInvoice} AND Acct = {acct}");
	                        }
	                        // The consignment's operations are deleted only when at least one
	                        // ConsignmentReturnToInvoice Acct was found, so a closed consignment
	                        // without such rows keeps its operations.
	                        if(listAccts.Count > 0) {
	                            provider.ExecuteNonQuery($"DELETE FROM operations WHERE OperType IN ({(int)OperationType.Consignment}, {(int)OperationType.ConsignmentReturnToInvoice}, {(int)OperationType.ConsignmentReturn}) AND SrcDocID = {idDocumentToDelete}");
	                        }
	                    }
	                    callbackPercent(60);
	                    callbackMessage(Translator.GetString("Delete Application logs"));
	                    // Application log rows are cut by UserRealTime and receipt rows by
	                    // ReceiptDate.
	                    provider.ExecuteNonQuery($"DELETE FROM applicationlog WHERE UserRealTime <= @Date", new DbParam("Date", date));
	                    callbackPercent(62);
	                    callbackMessage(Translator.GetString("Delete receipts"));
	                    provider.ExecuteNonQuery($"DELETE FROM ecrreceipts WHERE ReceiptDate <= @Date", new DbParam("Date", date));
	                    callbackPercent(65);
	                    callbackMessage(Translator.GetString("Delete cashbook"));
	                    // Unless excludeStockTaking is set, each location's deleted cashbook rows
	                    // are replaced by one row holding their net amount; otherwise all cashbook
	                    // rows up to date are simply deleted.
	                    if(!excludeStockTaking) {
	                        var locationList = provider.ExecuteList<int>("SELECT ObjectID FROM cashbook WHERE Date <= @Date GROUP BY ObjectID", new DbParam("Date", date));
	                        // The new row's description is the translated "Cashbook balance", a
	                        // dash, and date formatted as yyyy-MM-dd.
	                        string desc = Translator.GetString("Cashbook balance") + "-" + date.ToString("yyyy-MM-dd");
	                        
	                        foreach(int loc in locationList) {
	                            double amountSign1BeforeDelete = 0.0, amountSignMinus1BeforeDelete = 0.0, amountSign1AfterDelete = 0.0, amountSignMinus1AfterDelete = 0.0, finalAmount = 0.0;
	                            callbackPercent(65);
	                            // Totals per Sign over all of the location's cashbook rows, taken
	                            // before and after the delete; signs other than 1 and -1 are
	                            // ignored by the switch.
	                            foreach(var signTotal in provider.ExecuteList<ObjectsContainer<int, double>>($"SELECT Sign as Value1, SUM(Profit) AS Value2 FROM cashbook WHERE ObjectID = {loc} GROUP BY Sign")) {
	                                switch(signTotal.Value1) {
	                                    case -1:
	                                    amountSignMinus1BeforeDelete = signTotal.Value2;
	                                    break;
	                                    case 1:
	                                    amountSign1BeforeDelete = signTotal.Value2;
	                                    break;
	                                }
	                            }
	                            
	                            provider.ExecuteNonQuery($"DELETE FROM cashbook WHERE ObjectID = {loc} AND Date <= @Date", new DbParam("Date", date));
	
	                            foreach(var signTotal in provider.ExecuteList<ObjectsContainer<int, double>>($"SELECT Sign as Value1, SUM(Profit) AS Value2 FROM cashbook WHERE ObjectID = {loc} GROUP BY Sign")) {
	                                switch(signTotal.Value1) {
	                                    case -1:
	                                    amountSignMinus1AfterDelete = signTotal.Value2;
	                                    break;
	                                    case 1:
	                                    amountSign1AfterDelete = signTotal.Value2;
	                                    break;
	                                }
	                            }
	                            // The difference between the two snapshots is what was deleted:
	                            // Sign 1 at 500 before and 100 after, with Sign -1 at 200 before
	                            // and 50 after, gives 400 - 150 = 250.
	                            finalAmount = amountSign1BeforeDelete - amountSign1AfterDelete - (amountSignMinus1BeforeDelete - amountSignMinus1AfterDelete);
	                            
	                            // A positive net is written with Sign 1 and OperType 7. Zero or a
	                            // negative net takes OperType 5 with Sign 0 or -1. Profit holds
	                            // the absolute amount, so 250 becomes Sign 1 and Profit 250.
	                            int balanceSign = Math.Sign(finalAmount);
	                            int balanceOperType = 0;
	                            if(balanceSign == 1) {
	                                balanceOperType = 7;
	                            } else {
	                                balanceOperType = 5;
	                            }
	                            
	                            // The placeholders fill OperType, Sign, user ID 1, the location
	                            // and the SQL helper's current-date-time function for
	                            // UserRealTime; Date, description and profit go in as parameters.
	                            string commandTextToUse = @"INSERT INTO cashbook
                         (Date, `Desc`, OperType, Sign, Profit, UserID, ObjectID, UserRealTime)
                         VALUES
                         (@Date,@Desc,{0},{1},@Profit,{2},{3}, {4})";
                            provider.ExecuteNonQuery(string.Format(commandTextToUse, balanceOperType, balanceSign, 1, loc, provider.GetSqlHelper().CurrentDateTimeFunction), new DbParam("Date", date), new DbParam("Desc", desc), new DbParam("Profit", Math.Abs(finalAmount)));
                            }
	                        } else {
	                            provider.ExecuteNonQuery("DELETE FROM cashbook WHERE Date <= @Date", new DbParam("Date", date));
	                        }
	
	                        callbackPercent(80);
	                        callbackMessage(Translator.GetString("Clean document numbers"));
	                        // nextacct is emptied completely and rebuilt below from the operations
	                        // that remain.
	                        provider.ExecuteNonQuery(string.Format("DELETE FROM nextacct"));
	                        string commandString = "";
	                    // With per-location numbering the maximum Acct is taken per type and
	                    // location, otherwise per type; the listed types are left out of nextacct
	                    // in both cases.
	                    if(BusinessDomain.AppConfiguration.DocumentNumbersPerLocation) {
		                    commandString = @"SELECT OperType as Value1, MAX(Acct) AS Value2, ObjectID
	                     FROM operations
	                     WHERE OperType NOT IN (6, 24, 20, 21, 22, 25, 7, 33)
	                     GROUP BY OperType, ObjectID";
	                    } else {
                        commandString = @"SELECT OperType as Value1, MAX(Acct) AS Value2
                     FROM operations
                     WHERE OperType NOT IN (6, 24, 20, 21, 22, 25, 7, 33)
                     GROUP BY OperType";
	                 	}
	                    // Each row becomes one nextacct entry: the type's abbreviation from
	                    // DataProvider.OperationAbbreviations followed by the maximum Acct, for
	                    // example the abbreviation then 1532.
	                    foreach(var container in provider.ExecuteList<ObjectsContainer<int, long>>(commandString)) {
	                        string typeStr = "";
	                        DataProvider.OperationAbbreviations.TryGetValue((OperationType)container.Value1, out typeStr);
	                        provider.ExecuteNonQuery($"INSERT INTO nextacct (NextAcct) VALUES ('{typeStr}{container.Value2}')");
	                    }
	
	                    callbackPercent(85);
	                    callbackMessage(Translator.GetString("Clear item average location..."));
	
	                    callbackPercent(90);
	                    callbackMessage(Translator.GetString("Prepare stocktaking..."));
	                    // The quantities remaining after the deletes are subtracted from the
	                    // snapshot, leaving per item the net quantity held by the deleted history.
	                    // For example, 40 before and 15 after leave 25 for the stock-taking entry.
	                    if(!excludeStockTaking) {
	                        commandText = "";
	
	                        // The location is inserted through string.Format; the doubled braces
	                        // in the interpolated text leave a literal {0} for it.
	                        if(BusinessDomain.AppConfiguration.ItemsManagementUseLots) {
	                            commandText = $@"SELECT o.GoodID AS GoodID, IFNULL(o.PriceIn, 0) AS PriceIn,
                         IFNULL(o.Lot, ' ') AS Lot, IFNULL(o.LotID, 1) AS LotID, vg.VATValue AS VATValue,
                         SUM(IFNULL(o.Qtty * o.Sign, 0)) AS QttyToDate
                         FROM operations o, goods g, vatgroups vg
                         WHERE o.GoodID = g.ID AND g.TaxGroup = vg.ID AND o.Date <= @Date AND o.ObjectID = {{0}}
                         GROUP BY o.GoodID, o.PriceIn, o.Lot, o.LotID, vg.VATValue";
	                        } else {
	                            commandText = $@"SELECT o.GoodID AS GoodID, SUM(IFNULL(o.Qtty * o.Sign, 0)) AS QttyToDate
                         FROM operations o, goods g, vatgroups vg
                         WHERE o.GoodID = g.ID AND g.TaxGroup = vg.ID AND o.Date <= @Date AND o.ObjectID = {{0}}
                         GROUP BY o.GoodID";
	                        }
	
	                        foreach(int loc in locations) {
	                            callbackPercent(85);
	                            foreach(OperationsMelleNor.Entities.DeleteHistory.QttyByLocation remainingQuantity in provider.ExecuteList<OperationsMelleNor.Entities.DeleteHistory.QttyByLocation>(string.Format(commandText, loc), new DbParam("Date", date))) {
	                                OperationsMelleNor.Entities.DeleteHistory.QttyByLocation matchingQuantity = null;
	                                // With lots, a snapshot row matches only on the same location,
	                                // item, lot ID, lot and an exactly equal PriceIn; without
	                                // lots, location and item are enough. Find returns the first
	                                // match, and remaining rows with no match change nothing.
	                                if(BusinessDomain.AppConfiguration.ItemsManagementUseLots) {
	                                    matchingQuantity =
	                                    listQttysLocation.Find(
	                                        (q) => (q.Location == loc && q.GoodID == remainingQuantity.GoodID && q.LotId == remainingQuantity.LotId &&
	                                        q.Lot == remainingQuantity.Lot && q.PriceIn == remainingQuantity.PriceIn));
	                                } else {
	                                    matchingQuantity =
	                                    listQttysLocation.Find(
	                                        (q) => (q.Location == loc && q.GoodID == remainingQuantity.GoodID));
	                                }
	
	
	                                if(matchingQuantity != null) {
	                                    matchingQuantity.QttyToDate -= remainingQuantity.QttyToDate;
	                                }
	                            }
	
	                        }
	
	                        callbackPercent(90);
	                        callbackMessage(Translator.GetString("Stocktaking..."));
	                        // Receives the adjusted snapshot; rows whose quantity ended at zero
	                        // are skipped there.
	                        CommitStockTaking(date, listQttysLocation, locations, callbackPercent, callbackMessage);
	
	                    } else {
	                        callbackPercent(95);
	                        callbackMessage(Translator.GetString("Finishing..."));
	                    }
	                    // Shifts are compared by the date part of DateTimeClose.
	                    provider.ExecuteNonQuery("DELETE FROM shift WHERE Date(shift.DateTimeClose) <= @Date", new DbParam("Date", date));
	                    transaction.Complete();
	                }
	
	            } catch(Exception ex) {
	                // Errors are logged as SystemError and reported through the return value 2
	                // instead of being rethrown.
	                ErrorHandling.LogException(ex, ErrorSeverity.SystemError);
	                return 2;
	            }
	            return 0;
	        }
	
	        /// <summary>
	        /// For each location with at least one nonzero quantity, creates and commits a
	        /// stock-taking operation dated date and owned by user 1. Its details enter the
	        /// snapshot quantities against an expected quantity of 0. When the summed value is
	        /// positive, an Input payment of that amount is committed with the stock-taking
	        /// operation as its parent.
	        /// </summary>
	        protected void CommitStockTaking(DateTime date, List<OperationsMelleNor.Entities.DeleteHistory.QttyByLocation> listQttysLocation, int[] locations, Action<double> callbackPercent, Action<string> callbackMessage) {
	            foreach(int loc in locations) {
	                callbackPercent(90);
	                double totalAmount = 0;
	                // Rows with QttyToDate exactly 0 are skipped, and a location left with none
	                // gets no operation.
	                List<OperationsMelleNor.Entities.DeleteHistory.QttyByLocation> listQttyLocal = listQttysLocation.FindAll((q) => (q.Location == loc && q.QttyToDate != 0));
	                if(listQttyLocal.Count == 0) {
	                    continue;
	                }
	
	                //StockTakingOperation
	                StockTakingOperation operation = new StockTakingOperation();
	                operation.LocationId = loc;
	                operation.UserId = 1;
	                operation.LoggedUserId = operation.UserId;
	                operation.Date = date;
	
	                foreach(OperationsMelleNor.Entities.DeleteHistory.QttyByLocation q in listQttyLocal) {
	                    // Each GoodID must be found in Item.Cache, since the name, VAT group and
	                    // group ID are read directly from the result.
	                    Item itemToUse = Item.Cache.GetById(q.GoodID);
	                    var stockTakingOperationDetail = operation.AddNewDetail();
	                    stockTakingOperationDetail.Item = itemToUse;
	                    stockTakingOperationDetail.ItemId = q.GoodID;
	                    stockTakingOperationDetail.ItemName = itemToUse.Name;
	                    stockTakingOperationDetail.VatGroup = itemToUse.GetVATGroup();
	                    stockTakingOperationDetail.ItemGroupId = itemToUse.GroupId;
	                    stockTakingOperationDetail.EnteredQuantity = q.QttyToDate;
	                    stockTakingOperationDetail.ExpectedQuantity = 0;
	                    stockTakingOperationDetail.PriceOut = q.PriceOut;
	                    stockTakingOperationDetail.PriceIn = q.PriceIn;
	                    stockTakingOperationDetail.OldPriceIn = stockTakingOperationDetail.PriceIn;
	                    stockTakingOperationDetail.OldPriceOut = stockTakingOperationDetail.PriceOut;
                    
	                    // Lot ID and lot are copied only when lots are enabled, matching the lot
	                    // split of the snapshot query.
	                    if(BusinessDomain.AppConfiguration.ItemsManagementUseLots) {
	                        stockTakingOperationDetail.LotId = q.LotId;
	                        stockTakingOperationDetail.Lot = q.Lot;
	                    }
	                    stockTakingOperationDetail.SetUsePriceIn(true);
	                    stockTakingOperationDetail.VATEvaluate();
	                    // The value is price × quantity, using PriceIn when StockTakingPriceType
	                    // is 0 and PriceOut otherwise, multiplied by (1 + VAT/100) when VAT is
	                    // included. Example: PriceIn 2, quantity 25 and VAT 20 give 2 × 25 × 1.2 =
	                    // 60.
	                    if(BusinessDomain.AppConfiguration.VATIncluded) {
	                        if(BusinessDomain.AppConfiguration.StockTakingPriceType == 0) {
	                            totalAmount += q.PriceIn * q.QttyToDate * (1 + q.VATValue / 100);
	                        } else {
	                            totalAmount += q.PriceOut * q.QttyToDate * (1 + q.VATValue / 100);
	                        }
	                    } else {
	                        if(BusinessDomain.AppConfiguration.StockTakingPriceType == 0) {
	                            totalAmount += q.PriceIn * q.QttyToDate;
	                        } else {
	                            totalAmount += q.PriceOut * q.QttyToDate;
	                        }
	                    }
	                }
	                operation.Commit();
	
	                //Payment
	                if(totalAmount > 0) {
	                    // Negative quantities lower the total, so a location whose total ends at
	                    // zero or below gets no payment.
	                    Payment payment = new Payment();
	                    payment.Date = date;
	                    payment.EndDate = date;
	                    payment.UserId = 1;
	                    payment.LocationId = loc;
	                    payment.Quantity = totalAmount;
	                    payment.Mode = PaymentMode.Input;
	                    payment.OperationType = (int)OperationType.StockTakingOperation;
	                    payment.ParentOperation = operation;
	                    payment.CommitChanges(false);
	                }
	            }
	        }
	
	        /// <summary>
	        /// Turns (OperType, Acct) pairs, sorted by type then Acct, into WHERE fragments. A run
	        /// of consecutive Accts of one type becomes a BETWEEN range, and single Accts are
	        /// collected into an IN list. lastAcct is the run start, lastAcctFinal is its end, and
	        /// index is the offset the next Acct must have to extend the run. Example: type 2 with
	        /// 5, 6, 7 and 9 plus type 3 with 4 give "BETWEEN 5 and 7" and "in(9)" for type 2, and
	        /// "BETWEEN 4 and 4" for type 3.
	        /// </summary>
	        protected List<string> GetSplitAcctCondition(OperationsMelleNor.Entities.DeleteHistory.PaymentDelete[] payments) {
	            if(payments.Length == 0) {
	                return new List<string>();
	            }
	            List<string> listString = new List<string>();
	            long lastOpertype = payments[0].OperType;
	            long lastAcct = payments[0].Acct;
	            long lastAcctFinal = payments[0].Acct;
	            List<long> listNumbers = new List<long>();
	            int index = 0;
	            for(int i = 0; i < payments.Length ; i ++) {
	                // Extends the run while the type is unchanged and the Acct is exactly the run
	                // start plus index; the first pair matches itself at index 0.
	                if(lastOpertype == payments[i].OperType && (lastAcct + index) == payments[i].Acct) {
	                    lastAcctFinal = payments[i].Acct;
	                } else {
	                    index = 0;
	                    // A run longer than one becomes a BETWEEN, and pending singles of the same
	                    // type are flushed with it. A run of one is added to the singles, which
	                    // are flushed when the type changes.
	                    if(lastAcct < lastAcctFinal) {
	                        listString.Add($"OperType = {lastOpertype} and Acct BETWEEN {lastAcct} and {lastAcctFinal}");
	                        if(listNumbers.Count > 0) {
	                            listString.Add($"OperType = {lastOpertype} and Acct in({string.Join(",", listNumbers)})");
	                            listNumbers.Clear();
	                        }
	                    } else {
	                        // A repeated Acct breaks the run and produces a second condition
	                        // naming the same Acct, which deletes nothing extra.
	                        listNumbers.Add(lastAcct);
	                        if(lastOpertype != payments[i].OperType && listNumbers.Count > 0) {
	                            listString.Add($"OperType = {lastOpertype} and Acct in({string.Join(",", listNumbers)})");
	                            listNumbers.Clear();
	                        }
	                    }
	                    lastOpertype = payments[i].OperType;
	                    lastAcct = payments[i].Acct;
	                    lastAcctFinal = payments[i].Acct;
	                }
	                index ++;
	            }
	            // After the loop, pending singles are flushed and the open run is written as a
	            // BETWEEN, even when it holds a single Acct.
	            if(listNumbers.Count > 0) {
	                listString.Add($"OperType = {lastOpertype} and Acct in({string.Join(",", listNumbers)})");
	            }
	            if(lastAcct <= lastAcctFinal) {
	                listString.Add($"OperType = {lastOpertype} and Acct BETWEEN {lastAcct} and {lastAcctFinal}");
	            }
	
	            return listString;
	        }
	#endregion

    #region Export Audit Data V2.0
        public virtual void InsertQueryImport(string table, List<DbParam> parameters) {
            StringBuilder columns = new StringBuilder();            
            StringBuilder values = new StringBuilder();
            foreach(var param in parameters) {
                columns.Append("`").Append(param.ParameterName).Append("`,");
                values.Append("@").Append(param.ParameterName).Append(",");
            }
            columns = columns.Remove(columns.Length - 1, 1);
            values = values.Remove(values.Length - 1, 1);
            var query = "INSERT INTO " + table + " (" + columns.ToString() + ") VALUES (" + values.ToString() + ");";  
            provider.ExecuteNonQuery(query, parameters.ToArray());
        }

        /// <summary>
        /// With idUpdate above zero, it updates each parameter's column in the row with that ID;
        /// otherwise it inserts. An update whose ID matches no row changes nothing and does not
        /// fall back to an insert. The same non-empty parameter list rule as InsertQueryImport
        /// applies.
        /// </summary>
        public virtual void InsertUpdateQueryImport(string table, long idUpdate, List<DbParam> parameters) {
            if(idUpdate > 0) {
                StringBuilder query = new StringBuilder();            
                foreach(var param in parameters) {
                    query.Append("`").Append(param.ParameterName).Append("` = ").Append("@").Append(param.ParameterName).Append(",");
                }
                query = query.Remove(query.Length - 1, 1);
                var sql = "UPDATE " + table + " SET " + query.ToString() + " where ID = " + idUpdate.ToString();
                provider.ExecuteNonQuery(sql, parameters.ToArray());
            } else {
                InsertQueryImport(table, parameters);
            }
        }
    #endregion

    #region DeleteHistory of the all registries since a datetime given
        /// <summary>
        /// Inside one transaction, deletes operations (except types 20 to 23), payments (except
        /// type 36) and cashbook rows with UserRealTime up to before, and empties nextacct. It
        /// first reads the highest Acct of type 2 per location. Afterwards it inserts one row per
        /// location with that type and Acct, item, partner and operator 1, and a fixed early Date
        /// and UserRealTime, so those Acct values remain present in operations. Errors are logged
        /// and rethrown.
        /// </summary>
        public virtual void DeleteAllOperationsAfterExportOperations(DateTime before) {
            string getOperTypeGroups = @"select operations.OperType as Value1, operations.ObjectId as Value2, max(operations.acct) as Value3 from operations 
                                        where operations.OperType in (2) group by operations.OperType, operations.ObjectId";
            // Read before the transaction opens; the values come back as strings and are written
            // into the INSERT text unchanged.
            var lastAccts = provider.ExecuteList<ObjectsContainer<string, string /*locationId*/, string /*accumulatedAcct*/>>(getOperTypeGroups);
            try {
                using(var transaction = new DbTransaction(BusinessDomain.DataAccessProvider)) {
                    DataProviderExtender.Provider.ExecuteNonQuery("delete from operations where opertype not in(20,21,22,23) and userrealtime <= @datetime", new DbParam("datetime", before));
                    DataProviderExtender.Provider.ExecuteNonQuery("delete from payments where opertype not in(36) and userrealtime <= @datetime", new DbParam("datetime", before));
                    DataProviderExtender.Provider.ExecuteNonQuery("delete from cashbook where userrealtime <= @datetime", new DbParam("datetime", before));
                    DataProviderExtender.Provider.ExecuteNonQuery("delete from nextacct");
                    foreach(var lastAcct in lastAccts) {
                        DataProviderExtender.Provider.ExecuteNonQuery($"INSERT INTO operations (OperType, Acct, GoodID, PartnerID, ObjectID, OperatorID, Discount, Date, Note, UserRealTime) VALUES ({lastAcct.Value1}, {lastAcct.Value3}, 1, 1, {lastAcct.Value2}, 1, 0, '0001-01-01', ' ', '0001-01-01 00:00:00');");
                    }
                    transaction.Complete();
                }
            } catch(Exception e) {
                ErrorHandling.LogException(e, ErrorSeverity.SystemError);
                throw;
            }
        }
    #endregion

    #region DeleteItem
        /// <summary>
        /// Within one transaction, moves every operations and store row from deleteItemId to
        /// replacementItemId, and every goodsobjectspricein row too in price-in-by-location mode,
        /// then deletes the old goods row. It returns 0 when the work completes; there is no catch
        /// here, so any exception leaves the method before Complete.
        /// </summary>
        public virtual int DeleteReplaceItem(long deleteItemId, long replacementItemId, Action<double> callbackProgress, Action<string> callbackMessage) {
            using(DbTransaction transaction = new DbTransaction(BusinessDomain.DataAccessProvider)) {
                callbackProgress(40);
                callbackMessage(Translator.GetString("Replacing item in operations"));
                DataProviderExtender.Provider.ExecuteNonQuery($"update operations set operations.goodid = {replacementItemId} where operations.goodid = {deleteItemId}");
                callbackProgress(60);
                DataProviderExtender.Provider.ExecuteNonQuery($"update store set store.goodid = {replacementItemId} where store.goodid = {deleteItemId}");
                // goodsobjectspricein is touched only in PriceInByLocation mode.
                if(BusinessDomain.AppConfiguration.ItemsManagementType == ItemsManagementType.PriceInByLocation) {
                    DataProviderExtender.Provider.ExecuteNonQuery($"update goodsobjectspricein set goodsobjectspricein.goodid = {replacementItemId} where goodsobjectspricein.goodid = {deleteItemId}");
                }
                callbackProgress(90);
                callbackMessage(Translator.GetString("Deleting item"));
                DataProviderExtender.Provider.ExecuteNonQuery($"delete from goods where goods.id = {deleteItemId}");
                transaction.Complete();
            }
            return 0;
        }
    #endregion

    #region Cost default location
	        /// <summary>
	        /// Sets the cost of itemId to cost for the period from to, for one location or, with
	        /// locationId 0 or below, for all locations. It updates goodsobjectspricein rows in the
	        /// period, operations other than OperType 1, and goods.PriceIn when now falls inside
	        /// the period. In 24-hours mode UserRealTime is compared, otherwise Date, and now is
	        /// cut to midnight before the range test. When now lies after the period, only the
	        /// dated rows change. A log entry records the change and 0 is returned.
	        /// </summary>
	        public virtual int RepareCost(DateTime from, DateTime to, long itemId, long locationId, double cost) {
	            string condition = "date >= @dateini AND date <= @dateend";
	            if(BusinessDomain.AppConfiguration.Mode24Hours) {
	                condition = "UserRealTime >= @dateini AND UserRealTime <= @dateend";
	            }
	            var locationCondition = @"true";
	            if(locationId > 0) {
	                locationCondition = "objectid = " + locationId;
	            }
	            DateTime currentDateTime = BusinessDomain.Now;
	            if(!BusinessDomain.AppConfiguration.Mode24Hours) {
	                currentDateTime = currentDateTime.Date;
	            }
	            // A new history row at from is written only in price-in-by-location mode, for a
	            // specific location, and when now lies within the period.
	            if(BusinessDomain.AppConfiguration.ItemsManagementType == ItemsManagementType.PriceInByLocation
	                    && locationId > 0 && currentDateTime >= from && currentDateTime <= to) {
	                provider.SavePriceInItemHistory(locationId, itemId, from, cost);
	            }
	
	            UpdatePriceAverageEntity(from, to, itemId, cost, locationId);
	
	            var query = $@"UPDATE operations SET PriceIn = @price
                                WHERE opertype not in (1) and goodid = {itemId} and {condition} and {locationCondition}";
	            DataProviderExtender.Provider.ExecuteNonQuery(query,
	                new DbParam("price", cost),
	                new DbParam("dateini", from),
	                new DbParam("dateend", to));
	            if(currentDateTime >= from && currentDateTime <= to) {
	                DataProviderExtender.Provider.ExecuteNonQuery($"update goods set PriceIn = @price where Id = {itemId}", new DbParam("price", cost));
	            }
	
	            string prettyDateFrom = BusinessDomain.GetFormattedDate(from);
	            string prettyDateTo = BusinessDomain.GetFormattedDate(to);
	            if(BusinessDomain.AppConfiguration.Mode24Hours) {
	                prettyDateFrom = BusinessDomain.GetFormattedDateTime(from);
	                prettyDateTo = BusinessDomain.GetFormattedDateTime(to);
	            }
	
	            var locationName = "-";
	            if(locationId > 0) {
	                // With a location, the log uses its cached name, otherwise "-". The item name
	                // is read from Item.Cache, so both IDs must exist there.
	                locationName = Location.Cache.GetById(locationId).Name;
	            }
	            var message = string.Format(Translator.GetString("Update item {0}, cost {1}, from {2} to {3}, location {4}"),
	                Item.Cache.GetById(itemId).Name, cost, prettyDateFrom, prettyDateTo, locationName);
	
	            ApplicationLogEntry.AddNewDetailedMessage(message);
	            return 0;
	        }

        /// <summary>
        /// Special update of GoodsObjectsPriceIn if exists and based on datetime of the intervalo desde-hasta will be updated.
        /// Update price average of item and locations if exist.
        /// </summary>
        private static void UpdatePriceAverageEntity(DateTime from, DateTime to, long itemId, double cost, long locationId) {
            // A locationId of 0 or below leaves the location open, so rows of every location in
            // the range are updated.
            string locationCondition = @"true";
            if (locationId > 0) {
                locationCondition = "objectid = " + locationId;
            }

            var query = $@"UPDATE goodsobjectspricein SET PriceIn = @price
                                WHERE goodid = {itemId} and {locationCondition} and Datetime >= @dateini AND Datetime <= @dateend";
            DataProviderExtender.Provider.ExecuteNonQuery(query,
                new DbParam("price", cost),
                new DbParam("dateini", from),
                new DbParam("dateend", to));
        }
    #endregion

#region Cost Global, Production and Recipe
        /// <summary>
        /// Returns the distinct timestamps, in ascending order, of Sign -1 operations after
        /// dateTimeIni up to and including dateTimeEnd, excluding operator 1; UserRealTime is used
        /// in 24-hours mode, otherwise Date. The goods join drops rows whose item no longer exists.
        /// </summary>
        public virtual List<DateTime> GetProductionDatesForGlobalProduction(DateTime dateTimeIni, DateTime dateTimeEnd) {
            if(BusinessDomain.AppConfiguration.Mode24Hours) {
                return BusinessDomain.DataAccessProvider.ExecuteList<DateTime>(@"SELECT o.UserRealTime FROM operations o 
                    INNER JOIN goods g ON g.ID = o.GoodID
                    WHERE o.sign = -1 and o.UserRealTime > @dateini AND o.UserRealTime <= @dateend and o.operatorId <> 1
                    GROUP BY o.UserRealTime
                     ORDER BY o.UserRealTime",
                    new DbParam("dateini", dateTimeIni),
                    new DbParam("dateend", dateTimeEnd));
            }
            return BusinessDomain.DataAccessProvider.ExecuteList<DateTime>(@"SELECT o.Date FROM operations o 
                    INNER JOIN goods g ON g.ID = o.GoodID
                    WHERE o.sign = -1 AND o.date > @dateini AND o.date <= @dateend and o.operatorId <> 1
                    GROUP BY o.date
                     ORDER BY o.date",
                new DbParam("dateini", dateTimeIni),
                new DbParam("dateend", dateTimeEnd));
        }

        /// <summary>
        /// Special query for recuperate all dates (ordered) of productions with the condition of date ini and date end
        /// </summary>
        public List<DateTime> GetProductionDatesForConvertToRawMaterial(DateTime dateTimeIni, DateTime dateTimeEnd, long locationId, List<long> groups) {
            // An empty group list becomes '' so the IN list stays valid; rows are limited to Sign
            // 1, the given location and operators other than 1.
            string groupsList = groups.Count == 0 ? "''" : string.Join(",", groups);
            if(BusinessDomain.AppConfiguration.Mode24Hours) {
                return BusinessDomain.DataAccessProvider.ExecuteList<DateTime>($@"SELECT o.UserRealTime FROM operations o 
                    INNER JOIN goods g ON g.ID = o.GoodID
                    WHERE o.sign = 1 and o.objectId = @locationId and o.UserRealTime > @dateini 
                    AND o.UserRealTime <= @dateend and o.operatorID <> 1 and g.groupId in ({groupsList})
                    GROUP BY o.UserRealTime
                     ORDER BY o.UserRealTime",
                    new DbParam("dateini", dateTimeIni),
                    new DbParam("dateend", dateTimeEnd),
                    new DbParam("locationId", locationId));
            }
            return BusinessDomain.DataAccessProvider.ExecuteList<DateTime>($@"SELECT o.Date FROM operations o 
                    INNER JOIN goods g ON g.ID = o.GoodID
                    WHERE o.sign = 1 and o.objectId = @locationId AND o.date > @dateini 
                    AND o.date <= @dateend and o.operatorId <> 1 and g.groupId in ({groupsList})
                    GROUP BY o.date
                     ORDER BY o.date",
                new DbParam("dateini", dateTimeIni),
                new DbParam("dateend", dateTimeEnd),
                new DbParam("locationId", locationId));
        }

        /// <summary>
        /// Updates the price of recipe items when the cost is rebuilt.
        /// </summary>
        public void SaveRebuildCostRecipeforGlobalProduction() {
            // Visits non-deleted recipe items with Type bit 64 clear. For those with a
            // RecipeProduct row, it stores the ingredient-based average from
            // CalculateRecipeCostAverageGlobal as goods.PriceIn.
            foreach(long idRecord in DataProviderExtender.Provider.ExecuteList<long>(@"SELECT id FROM goods where isrecipe = 1 and deleted = 0 and not(type & 64)")){
                if(ItemHasRecipe(idRecord)) {
                    double costAverage = CalculateRecipeCostAverageGlobal(idRecord);                    
                    DataProviderExtender.Provider.ExecuteNonQuery($"update goods set PriceIn = @price where Id = {idRecord}", new DbParam("price", costAverage));
                }
            }
        }

        /// <summary>
        /// Takes each distinct timestamp at the production location, from from to date inclusive,
        /// that has an operation of type 1, 8 or 25 not made by operator 1, in ascending order. At
        /// each one it recomputes every recipe item of the given groups for that location and time.
        /// A history row and the item price are written only when the new cost differs from
        /// GetAvailabilityAndPriceInAtDate's price by more than MIN_NUMBERS_DIFFERENCE.
        /// </summary>
        public virtual void SaveBuildCostRecipeForGlobalProduction(long productionLocationId, List<long> itemGroups, DateTime date, DateTime from) {
            // An empty group list becomes '' so the IN list is never empty; the item list is read
            // once and reused for every date.
            List<long> idRecords = DataProviderExtender.Provider.ExecuteList<long>(@"SELECT id FROM goods where isrecipe = 1 and deleted = 0 and Not(`Type` & 64) and groupid in (" + (itemGroups.Count == 0 ? "''" : string.Join(",", itemGroups)) + ")");
            DateTime toDate = date;
            var dateCondition = "o.date";
            if(BusinessDomain.AppConfiguration.Mode24Hours) {
                dateCondition = "o.userrealtime";
            }
            foreach(DateTime dt in DataProviderExtender.Provider.ExecuteList<DateTime>($"SELECT {dateCondition} as date FROM operations o where o.objectid = {productionLocationId} and {dateCondition} >= @from and {dateCondition} <= @to \n                and o.opertype in (1,8,25) and operatorid <> 1 group by {dateCondition} order by {dateCondition}", new DbParam("from", from), new DbParam("to", toDate))) {
                foreach(long idRecord in idRecords) {
                    if(ItemHasRecipe(idRecord)) {
                        //Update of availabilty and price in average globally
                        double costAverage = CalculateRecipeCostAverageEntity(idRecord, productionLocationId, dt);
                        if(Math.Abs(BusinessDomain.DataAccessProvider.GetAvailabilityAndPriceInAtDate(idRecord, productionLocationId, dt, false, -1L).Value2 - costAverage) > MIN_NUMBERS_DIFFERENCE) {
                            provider.SavePriceInItemHistory(productionLocationId, idRecord, dt, costAverage);
                            provider.SavePriceInItem(idRecord, costAverage);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds recipe items of the given groups sold at saleLocationId within the period
        /// (OperType 2, Sign below 0, Acct above 0). For each, it computes the cost at
        /// locationProductionId as of from. It then writes that cost into operations PriceIn at
        /// both locations for the period, into goodsobjectspricein for every location in the
        /// period, and as the item price.
        /// </summary>
        public virtual void RebuildCostRecipeAndUpdateOperationsByEntity(long locationProductionId, long saleLocationId, List<long> itemGroups, DateTime from, DateTime to) {
            // In 24-hours mode UserRealTime is compared, otherwise Date; the same condition text
            // and parameters serve both the select and the update.
            string condition = "operations.date >= @dateini AND operations.date <= @dateend";
            if(BusinessDomain.AppConfiguration.Mode24Hours) {
                condition = "operations.UserRealTime >= @dateini AND operations.UserRealTime <= @dateend";
            }
            foreach(long idItem in DataProviderExtender.Provider.ExecuteList<long>(
                $@"SELECT goods.Id AS GoodID
                        FROM goods 
                        INNER JOIN operations ON goods.ID = operations.GoodId 
                        WHERE goods.Deleted <> -1 AND goods.IsRecipe =1 and Not(goods.`Type` & 64) and goods.GroupId in ({ (itemGroups.Count == 0 ? "''" : string.Join(",", itemGroups)) })
                        AND operations.Sign < 0 AND operations.Acct > 0 AND {condition } and operations.objectid = {saleLocationId} and operations.opertype in (2)
                        GROUP BY goods.Id
                        ORDER BY goods.GroupID",
                new DbParam("dateini", from),
                new DbParam("dateend", to))) {
                if(ItemHasRecipe(idItem)) {
                    double costAverage = CalculateRecipeCostAverageEntity(idItem, locationProductionId, from);
                    DataProviderExtender.Provider.ExecuteNonQuery($"update operations set operations.PriceIn = @price where operations.goodId = {idItem} and {condition} and operations.objectid in ({locationProductionId},{saleLocationId})", new DbParam("price", costAverage), new DbParam("dateini", from), new DbParam("dateend", to));

                    UpdatePriceAverageEntity(from, to, idItem, costAverage, 0);

                    provider.SavePriceInItem(idItem, costAverage);
                }
            }
        }

        /// <summary>
        /// Recomputes each non-deleted recipe item (Type bit 64 clear) that has a RecipeProduct
        /// row, using current ingredient goods prices. The cost is then written to operations in
        /// the period, to goods.PriceIn and to goodsobjectspricein rows of all locations. A history
        /// row at location 0 dated from is added only when the price at from differs by more than
        /// MIN_NUMBERS_DIFFERENCE.
        /// </summary>
        public virtual void RebuildCostRecipeAndUpdateOperationsGlobal(DateTime from, DateTime to) {
            string condition = "operations.date >= @dateini AND operations.date <= @dateend";
            if(BusinessDomain.AppConfiguration.Mode24Hours) {
                condition = "operations.UserRealTime >= @dateini AND operations.UserRealTime <= @dateend";
            }
            foreach(long idItem in DataProviderExtender.Provider.ExecuteList<long>(
                $@"SELECT goods.Id AS GoodID
                        FROM goods                         
                        WHERE goods.Deleted <> -1 AND goods.IsRecipe = 1 AND Not(`Type` & 64)                     
                        GROUP BY goods.Id
                        ORDER BY goods.GroupID")) {
                if(ItemHasRecipe(idItem)) {
                    double costAverage = CalculateRecipeCostAverageGlobal(idItem);
                    DataProviderExtender.Provider.ExecuteNonQuery($"update operations set operations.PriceIn = @price where operations.goodId = {idItem} and {condition}", new DbParam("price", costAverage), new DbParam("dateini", from), new DbParam("dateend", to));
                    DataProviderExtender.Provider.ExecuteNonQuery($"update goods set PriceIn = @price where Id = {idItem}", new DbParam("price", costAverage));
                    if(Math.Abs(BusinessDomain.DataAccessProvider.GetAvailabilityAndPriceInAtDate(idItem, 0, from, false, -1L).Value2 - costAverage) > MIN_NUMBERS_DIFFERENCE) {
                        provider.SavePriceInItemHistory(0, idItem, from, costAverage);
                        provider.SavePriceInItem(idItem, costAverage);
                    }
                    UpdatePriceAverageEntity(from, to, idItem, costAverage, 0);
                }
            }
        }

        /// <summary>
        /// Check if item is recipe type, return true if has recipe, else false
        /// </summary>
        private bool ItemHasRecipe(long itemId) {
            // Any RecipeProduct operation row for the item counts.
            long result = DataProviderExtender.Provider.ExecuteScalar<long>($@"SELECT COUNT(*) FROM operations
                WHERE operations.OperType = {(int)OperationType.RecipeProduct} AND operations.GoodID = {itemId}");
            return result > 0;
        }

        /// <summary>
        /// Return the cost average of recipeproduction for specific date and location, with main part of goods and ingredients
        /// </summary>
        public double CalculateRecipeCostAverageEntity(long itemId, long locationId, DateTime date) {
            // The recipe is the Acct of one RecipeProduct row for the item; LIMIT 1 has no ORDER
            // BY, so any one is taken when several exist. Ingredient rows get the latest
            // goodsobjectspricein price at this location at or before date. Rows are ordered by
            // OperType and the loop returns at the first non-ingredient row, so ingredients are
            // summed only if RecipeIngredient has the lower value. Example: 2 × 1.50 plus 0.5 ×
            // 4.00 = 5.00 over a product quantity of 10 gives 0.50. With no product row, the plain
            // ingredient sum is returned.
            List<ObjectsContainer<long, double, int, double>> list = DataProviderExtender.Provider.ExecuteList<ObjectsContainer<long, double, int, double>>(
                $@"SELECT o.GoodID AS Value1, o.Qtty AS Value2, o.OperType AS Value3, (SELECT goodsobjectspricein.PriceIn FROM goodsobjectspricein 
                WHERE goodsobjectspricein.ObjectId = {locationId} AND goodsobjectspricein.GoodId = o.goodId
                AND goodsobjectspricein.DateTime <= @date 
                ORDER BY goodsobjectspricein.DateTime DESC
                LIMIT 1) as Value4  
                FROM operations o 
                WHERE o.OperType IN ({(int)OperationType.RecipeProduct}, {(int)OperationType.RecipeIngredient}) AND o.Acct = (SELECT operations.Acct FROM operations WHERE operations.OperType = {(int)OperationType.RecipeProduct} AND operations.GoodID = {itemId} LIMIT 1)
                ORDER BY o.OperType",
            new DbParam("date", date));
            double sum = 0;
            foreach(var container in list) {
                if(container.Value3 == (int)OperationType.RecipeIngredient) {
                    sum += container.Value2 * container.Value4;
                } else {
                    return sum / container.Value2;
                }
            }
            return sum;
        }
        

        /// <summary>
        /// Return the cost average of recipeproduction with main part of goods and ingredients
        /// </summary>
        protected double CalculateRecipeCostAverageGlobal(long itemId) {
            // Same recipe lookup and ordering as CalculateRecipeCostAverageEntity, but prices come
            // from goods.PriceIn. Instead of returning at a product row, each product row divides
            // the running sum by its quantity; 5.00 over a quantity of 10 again gives 0.50.
            List<ObjectsContainer<long, double, int, double>> list = DataProviderExtender.Provider.ExecuteList<ObjectsContainer<long, double, int, double>>(
                $@"SELECT o.GoodID AS Value1, o.Qtty AS Value2, o.OperType AS Value3, g.PriceIn AS Value4  
                FROM operations o 
                inner join goods g on g.id = o.goodid
                WHERE o.OperType IN ({(int)OperationType.RecipeProduct}, {(int)OperationType.RecipeIngredient}) AND o.Acct = (SELECT operations.Acct FROM operations WHERE operations.OperType = {(int)OperationType.RecipeProduct} AND operations.GoodID = {itemId} LIMIT 1)
                ORDER BY o.OperType");
            double sum = 0;
            foreach(var container in list) {
                if(container.Value3 == (int)OperationType.RecipeIngredient) {
                    sum += container.Value2 * container.Value4;
                } else {
                    sum /= container.Value2;
                }
            }
            return sum;
        }
    #endregion

    #region Availability and Priceinglobally
        /// <summary>
        /// Rebuilds the store table from operations: all rows are deleted, AUTO_INCREMENT is reset
        /// to 1 when the provider is the MySQL DataProvider, the net quantities are inserted, and
        /// LotOrder is set to each row's ID. The lot and non-lot forms below produce different sets
        /// of rows.
        /// </summary>
        public virtual void RebuildAvailabilityStore() {
            string commandText = @"DELETE FROM store";
            BusinessDomain.DataAccessProvider.ExecuteNonQuery(commandText);
            if(BusinessDomain.DataAccessProvider.GetType() == typeof(Warehouse.Data.MySQL.DataProvider)) {
                commandText = @"ALTER TABLE store AUTO_INCREMENT = 1";
                BusinessDomain.DataAccessProvider.ExecuteNonQuery(commandText);
            }
            if(BusinessDomain.AppConfiguration.ItemsManagementUseLots) {
                // With lots, items under lot control (all items, or those with ExpiryControl not
                // 0) are grouped by purchase price, lot and lot ID. Other items collapse to one
                // row per location with goods.PriceIn, lot ' ' and LotID 1, because their CASE
                // expressions give NULL for every row. Rows whose rounded quantity is 0 are
                // skipped, and ORDER BY MIN(o.ID) makes new IDs follow first-operation order.
                // Example: +10 and -3.5 at precision 2 insert 6.5.
                string lotsCondition = BusinessDomain.AppConfiguration.ItemsManagementUseLotsForAllItems ? "1 = 1" :
                        "g.ExpiryControl <> 0";
                var clauseRound = "ROUND(SUM(o.Qtty * o.Sign)," + BusinessDomain.AppConfiguration.QuantityPrecision + ")";
                commandText = "INSERT INTO store (ObjectID, GoodID, Qtty, Price, Lot, LotID) " +
                    "SELECT o.ObjectID, o.GoodID, " + clauseRound +
                        " AS Qtty, MAX(CASE WHEN " + lotsCondition + " THEN o.PriceIn ELSE ROUND(g.PriceIn," + BusinessDomain.AppConfiguration.PurchaseCurrencyPrecision + ") END) " +
                        "AS Price, MAX(CASE WHEN " + lotsCondition + " THEN o.Lot ELSE ' ' END) AS Lot, " +
                        "MAX(CASE WHEN " + lotsCondition + " THEN o.LotID ELSE 1 END) AS LotID " +
                        "FROM operations o " +
                        "INNER JOIN goods g ON g.ID = o.GoodID " +
                        "GROUP BY o.ObjectID, o.GoodID, CASE WHEN " + lotsCondition + " THEN o.PriceIn ELSE NULL END, CASE WHEN " + lotsCondition + " THEN o.Lot ELSE NULL END, " +
                            "CASE WHEN " + lotsCondition + " THEN o.LotID ELSE NULL END " +
                        "HAVING " + clauseRound + " <> 0 " +
                        "ORDER BY MIN(o.ID)";
            } else {
                // Without lots, every item is paired with every location whose Type has bit 2 set,
                // including pairs with zero quantity, and each quantity comes from a correlated
                // sum over operations.
                commandText = "INSERT INTO store (ObjectID, GoodID, Qtty, Price, Lot, LotID) " +
                    "SELECT objects.ID AS ObjectID, goods.ID AS GoodID, " +
                        "ROUND((SELECT IFNULL(SUM(Qtty * Sign), 0) FROM operations " +
                                "WHERE objectID = objects.ID AND goodID = goods.ID)," + BusinessDomain.AppConfiguration.QuantityPrecision + ") AS Qtty, " +
                        "ROUND(goods.PriceIn," + BusinessDomain.AppConfiguration.PurchaseCurrencyPrecision + ") AS Price, ' ' AS Lot, 1 AS LotID " +
                        " FROM goods, objects " +
                        "  where (objects.type & 2)";
            }
            BusinessDomain.DataAccessProvider.ExecuteNonQuery(commandText);
            // Runs after the insert so LotOrder copies the IDs just assigned.
            commandText = "UPDATE store SET LotOrder=ID";
            BusinessDomain.DataAccessProvider.ExecuteNonQuery(commandText);
        }
    #endregion

    #region UpdateLastCost
        /// <summary>
        /// Refreshes PriceIn of OperType 2 operations in the period. With price-in-by-location,
        /// each row is compared with the price from GetAvailabilityAndPriceInAtDate at its location
        /// and its Date or UserRealTime, and updated only when they differ by more than
        /// MIN_NUMBERS_DIFFERENCE. Otherwise every row gets the item's current goods.PriceIn, one
        /// UPDATE per row.
        /// </summary>
        public virtual void UpdateOperationsSalesLastCost(DateTime from, DateTime to) {
            string condition = "o.date >= @dateini AND o.date <= @dateend";
            if(BusinessDomain.AppConfiguration.Mode24Hours) {
                condition = "o.UserRealTime >= @dateini AND o.UserRealTime <= @dateend";
            }
            if(BusinessDomain.AppConfiguration.ItemsManagementType == ItemsManagementType.PriceInByLocation) {
                List<OperationsMelleNor.Entities.Common.OperationRow> operations = ConfigurationNeo.DataProviderExtender.Provider.ExecuteList<OperationsMelleNor.Entities.Common.OperationRow>(@"SELECT o.ID, o.GoodID, o.ObjectID, o.Date,o.UserRealTime, o.OperType, o.PriceIn
                FROM operations o 
                WHERE o.OperType IN (2)  and " + condition + @"
                ORDER BY o.date, o.userrealtime",
                                                  new DbParam("dateini", from), new DbParam("dateend", to));
                foreach(var operation in operations) {
                    DateTime dateTimeRef = operation.Date;
                    if(BusinessDomain.AppConfiguration.Mode24Hours) {
                        dateTimeRef = operation.UserRealTime;
                    }
                    var availAndpriceInAtDate = BusinessDomain.DataAccessProvider.GetAvailabilityAndPriceInAtDate(operation.GoodID, operation.ObjectID, dateTimeRef, false, -1L);
                    if(Math.Abs(availAndpriceInAtDate.Value2 - operation.PriceIn) > MIN_NUMBERS_DIFFERENCE) {
                        ConfigurationNeo.DataProviderExtender.Provider.ExecuteNonQuery($"update operations set PriceIn = @price where Id = {operation.ID}", new DbParam("price", availAndpriceInAtDate.Value2));
                    }
                }
            } else {
                List<OperationsMelleNor.Entities.Common.OperationRow> operations = DataProviderExtender.Provider.ExecuteList<OperationsMelleNor.Entities.Common.OperationRow>(@"SELECT o.ID, o.GoodID 
                FROM operations o 
                WHERE o.OperType IN (2)  and " + condition + @" 
                ORDER BY o.date",
                new DbParam("dateini", from), new DbParam("dateend", to));
                foreach(var operation in operations) {
                    DataProviderExtender.Provider.ExecuteNonQuery($"update operations set PriceIn = (select Pricein from goods where ID = {operation.GoodID}) where Id = {operation.ID}");
                }
            }
        }
    #endregion

    #region Acct accumulated
        /// <summary>
        /// Returns distinct positive Sale Accts at the location with this code whose UserRealTime
        /// is later than horas hours ago, highest first and at most maximo of them. A blank code
        /// returns an empty list without running a query.
        /// </summary>
        public virtual List<long> GetSaleAcctsSince(string locationCode, int horas, int maximo = 5000) {
            if(string.IsNullOrWhiteSpace(locationCode)) {
                return new List<long>();
            }

            // Equivalente a NOW() - INTERVAL N HOUR segun motor.
            string ahoraMenosN;
            // SQL providers supply their own hours-ago expression through SqlHoursAgo; any other
            // provider gets the NOW() - INTERVAL form.
            var sqlProvider = provider as Warehouse.Data.SQL.DataProvider;
            if(sqlProvider != null) {
                ahoraMenosN = sqlProvider.SqlHoursAgo(horas);
            } else {
                ahoraMenosN = $"(NOW() - INTERVAL {horas} HOUR)";
            }

            string commandText = $@"SELECT DISTINCT operations.Acct FROM operations
                         INNER JOIN objects ON objects.Id = operations.ObjectID
                         WHERE objects.Code = @locationCode AND operations.OperType = {(int)OperationType.Sale}
                           AND operations.Acct > 0
                           AND operations.UserRealTime > {ahoraMenosN}
                         ORDER BY operations.Acct DESC
                         LIMIT {maximo}";
            return provider.ExecuteList<long>(commandText, new DbParam("locationCode", locationCode));
        }

        /// <summary>
        /// Builds an IN condition on the given table's Acct column; for example ("ot", [5, 9])
        /// gives "ot.Acct IN (5,9)". Null or empty input returns an empty string, and the callers
        /// here check the list before calling.
        /// </summary>
        public static string FiltroDeAccts(string tabla, IReadOnlyCollection<long> accts) {
            if(accts == null || accts.Count == 0) {
                return string.Empty;
            }
            return $@"{tabla}.Acct IN ({string.Join(",", accts)})";
        }

        /// <summary>
        /// Returns export rows for operations, one row per operations.ID since the ID leads the
        /// GROUP BY, with Qtty summed over whatever rows the joins produce for it. The row window
        /// is chosen in this order: a non-empty accts list, then idFrom 0 or above as ID greater
        /// than idFrom, then UserRealTime after from up to and including to. The date parameters
        /// are bound in every case.
        /// </summary>
        public virtual List<OperationsMelleNor.Entities.Common.OperationRow> GetAllOperations(DateTime from, DateTime to, long idFrom, long businessId, string opertypes, IReadOnlyCollection<long> accts = null, bool stockTakingCountedOnly = false) {
            string locationFilter = string.Empty;
            if (businessId > 0)
                locationFilter = $"and operations.objectId = {businessId}";
            // Types 7, 22 and 23 are always excluded. With stockTakingCountedOnly, type 4 rows
            // with SrcDocID 1 are dropped too, and opertypes narrows the set further after
            // ToIdList cleans it.
            var operTypeFilter = " and operations.opertype <> 7 and operations.Opertype not in (22,23) ";
            if (stockTakingCountedOnly) {
                operTypeFilter += " and not(operations.opertype = 4 and operations.SrcDocID = 1) ";
            }
            if (!string.IsNullOrEmpty(opertypes))
                operTypeFilter += " and operations.opertype in (" + ToIdList(opertypes) + ") ";

            // The transfer subquery (alias ot) gets the same window as the main rows, so
            // TransferToObjectCode is found only when the type 7 rows of that Acct also fall
            // inside it.
            string filtroFechas = "ot.UserRealTime > @from AND ot.UserRealTime <= @to";
            string filtroOperaciones = "operations.UserRealTime > @from AND operations.UserRealTime <= @to";
            if (accts != null && accts.Count > 0) {
                filtroFechas = FiltroDeAccts("ot", accts);
                filtroOperaciones = FiltroDeAccts("operations", accts);
            } else if (idFrom >= 0) {
                filtroFechas = $"ot.ID > {idFrom}";
                filtroOperaciones = $"operations.ID > {idFrom}";
            }

            // GroupBy is "ObjectID-OperType-Acct", with Acct passed through AcctAsInteger. The
            // root group is the goodsgroups row whose code equals the first three characters of
            // the item group's code. The INNER JOINs drop rows missing an item, group, partner,
            // location, operator or currency. Only type 8 rows pick up TransferToObjectCode, from
            // type 7 rows with the same Acct, and Sign 0 rows and type 4 rows noted 'SyncApi' are
            // excluded.
            string commandText = $@"SELECT operations.ID, operations.ObjectID, operations.OperType, operations.Acct, operations.Date, operations.UserRealTime, operations.Discount,
                    sum(operations.Qtty) as Qtty, operations.PriceIn, operations.PriceOut, operations.VATIn, operations.VATOut, goods.Code as GoodCode, goodsgroups.Name as ItemGroup, goodsgroupsroot.Name as ItemGroupRoot, goods.Name as GoodName, currencies.Currency, 
                    operations.Note, documents.InvoiceNumber, documents.InvoiceDate, operations.PriceOut * operations.Qtty as Total, operations.Pricein * operations.Qtty as TotalIn,
                    objects.Code as ObjectCode, objects.Name as ObjectName, partners.Code as PartnerCode, users.Code as UserCode,
                    CONCAT(operations.ObjectID, '-' , operations.OperType, '-' , {AcctAsInteger("operations.Acct")}) AS GroupBy,
                    tto.TransferToObjectCode
                     FROM operations
                    inner join goods on goods.id = operations.goodid  
                    inner join goodsgroups on  goodsgroups.ID = abs(goods.GroupId)  
                    inner join goodsgroups as goodsgroupsroot on  goodsgroupsroot.code = SUBSTRING(goodsgroups.Code,1,3) 
                    inner join partners on partners.Id = abs(operations.partnerID)
                    inner join objects on objects.Id = operations.objectID
                    inner join users on users.Id = operations.operatorID
                    inner join currencies on currencies.Id = operations.currencyID  
                    left join documents on documents.acct = operations.acct and documents.opertype = operations.opertype
                    left JOIN (SELECT ot.objectId, ot.acct, ot.opertype, ob.Code AS TransferToObjectCode 
						   FROM operations ot INNER JOIN objects ob ON ot.ObjectId = ob.Id
							 WHERE {filtroFechas} AND ot.opertype = 7 GROUP by ot.objectId, ot.acct, ot.opertype, ob.Code) AS tto ON operations.Opertype = 8 AND tto.acct = operations.Acct                    
                    where {filtroOperaciones} {locationFilter} {operTypeFilter} and operations.sign <> 0 and not(operations.opertype = 4 and operations.note = 'SyncApi')
                    GROUP BY operations.ID, operations.ObjectId, operations.opertype, operations.acct, operations.GoodId ORDER BY operations.ObjectId, operations.opertype, operations.acct ";
            return provider.ExecuteList<OperationsMelleNor.Entities.Common.OperationRow>(commandText,
                 new DbParam("from", from),
                 new DbParam("to", to));
        }

        /// <summary>
        /// For SQL providers the column is wrapped by SqlToInteger; other providers get the column
        /// text unchanged.
        /// </summary>
        private string AcctAsInteger(string column) {
            var sqlProvider = provider as Warehouse.Data.SQL.DataProvider;
            return sqlProvider != null ? sqlProvider.SqlToInteger(column) : column;
        }

        /// <summary>
        /// Returns export rows for Mode 1 payments other than type 4, one per location, operation
        /// type, Acct, payment type, currency and rate. Each row sums Qtty into Amount and keeps
        /// the highest payment ID, so two payments of 30 and 20 on one document with the same type
        /// and currency give one row of 50. The window rule matches GetAllOperations: accts first,
        /// then idFrom, then the date range.
        /// </summary>
        public virtual List<OperationsMelleNor.Entities.Common.PaymentRow> GetAllPayments(DateTime from, DateTime to, long idFrom, long businessId, string opertypes, IReadOnlyCollection<long> accts = null) {
            string locationFilter = string.Empty;
            if (businessId > 0)
                locationFilter = $"and payments.objectId = {businessId}";

            string operTypeFilter = "";
            if (!string.IsNullOrEmpty(opertypes))
                operTypeFilter += " and payments.opertype in (" + ToIdList(opertypes) + ") ";

            string filtroPagos = "payments.UserRealTime > @from and payments.UserRealTime <= @to";
            if (accts != null && accts.Count > 0) {
                filtroPagos = FiltroDeAccts("payments", accts);
            } else if (idFrom >= 0) {
                filtroPagos = $"payments.ID > {idFrom}";
            }

            string commandText = $@"SELECT MAX(payments.ID) as ID, paymenttypes.Name as PaymentTypeName, paymenttypes.PaymentMethod as PaymentMethod,  Sum(payments.Qtty) as Amount,
                    MIN(currencies.Currency) as CurrencyName, payments.CurrencyRate as CurrencyRate,
                    CONCAT(payments.ObjectID, '-' , payments.OperType, '-' , {AcctAsInteger("payments.Acct")}) AS GroupBy,
                    objects.Code as ObjectCode, payments.Acct as Acct, payments.OperType as OperType,
                    MIN(payments.Date) as Date, MIN(payments.UserRealTime) as UserRealTime,
                    MIN(partners.Code) as PartnerCode, MIN(users.Code) as UserCode
                    FROM payments
                    inner join paymenttypes on paymenttypes.ID = payments.Type
                    inner join objects on objects.Id = payments.ObjectID
                    left join partners on partners.Id = abs(payments.PartnerID)
                    left join users on users.Id = payments.UserID
                    left join currencies on currencies.ID = payments.CurrencyID
                    where {filtroPagos} and payments.Mode = 1 {locationFilter} {operTypeFilter} and payments.opertype <> 4
                    GROUP BY payments.ObjectId, payments.opertype, payments.acct, payments.`Type`, payments.CurrencyID, payments.CurrencyRate ORDER BY payments.ObjectId, payments.opertype, payments.acct";
            return provider.ExecuteList<OperationsMelleNor.Entities.Common.PaymentRow>(commandText,
                 new DbParam("from", from),
                 new DbParam("to", to));
        }

        /// <summary>
        /// Returns export rows for cashbook entries ordered by ID. There is no Acct list here, so
        /// idFrom 0 or above replaces the date window. skipOpertypes, after ToIdList cleans it,
        /// removes rows whose OperType or Type is in the list.
        /// </summary>
        public List<CashbookRow> GetAllCashbook(DateTime from, DateTime to, long idFrom, long businessId, string opertypes, string skipOpertypes) {
            string locationFilter = string.Empty;
            if (businessId > 0)
                locationFilter = $"and cashbook.objectId = {businessId}";

            string operTypeFilter = "";
            if (!string.IsNullOrEmpty(opertypes))
                operTypeFilter += " and cashbook.opertype in (" + ToIdList(opertypes) + ") ";
            if (!string.IsNullOrEmpty(skipOpertypes)) {
                string skipList = ToIdList(skipOpertypes);
                operTypeFilter += $" and cashbook.opertype not in ({skipList})  and cashbook.`Type` not in ({skipList}) ";
            }
            string filtroCaja = "cashbook.UserRealTime > @from AND cashbook.UserRealTime <= @to";
            if (idFrom >= 0) {
                filtroCaja = $"cashbook.ID > {idFrom}";
            }

            // partners, objects and users are INNER JOINed, so rows without a matching partner,
            // location or user are left out; cashbooktypes is LEFT JOINed by Type.
            string commandText = $@"SELECT cashbook.ID, cashbook.Date, cashbook.`Desc` Description, cashbook.OperType, cashbook.`Type`, cashbook.`Sign`, cashbook.Profit,  cashbook.Profit, 
                     objects.Code as ObjectCode, partners.Code as PartnerCode, users.Code as UserCode, cashbooktypes.Name as SubTypeName, cashbook.UserRealTime as UserRealTime
                     FROM cashbook
                    inner join partners on partners.Id = abs(cashbook.partnerID)
                    inner join objects on objects.Id = cashbook.objectID
                    inner join users on users.Id = cashbook.UserID
                    left join cashbooktypes on cashbooktypes.ID = cashbook.Type
                    where {filtroCaja} {locationFilter} {operTypeFilter} ORDER BY cashbook.ID";
            return provider.ExecuteList<CashbookRow>(commandText,
                 new DbParam("from", from),
                 new DbParam("to", to));
        }

        /// <summary>
        /// Reports whether a cashbook row already exists for this location, source document and
        /// type whose profit is within 0.005 and whose UserRealTime lies within one second either
        /// side, both ends included. Example: a stored 10.00 matches 10.004 but not 10.006.
        /// srcDocId is bound as its decimal string.
        /// </summary>
        public bool CashbookEntryExists(long objectId, long srcDocId, int operType, double profit, DateTime userRealTime) {
            return provider.ExecuteScalar<long>(@"SELECT COUNT(*) FROM cashbook
                  WHERE ObjectID = @objectId AND SrcDocID = @srcDocId AND OperType = @operType
                    AND ABS(Profit - @profit) < 0.005
                    AND UserRealTime BETWEEN @from AND @to",
                  new DbParam("objectId", objectId),
                  new DbParam("srcDocId", srcDocId.ToString()),
                  new DbParam("operType", operType),
                  new DbParam("profit", profit),
                  new DbParam("from", userRealTime.AddSeconds(-1)),
                  new DbParam("to", userRealTime.AddSeconds(1))) > 0;
        }

        /// <summary>
        /// Returns the distinct codes of non-deleted locations that have at least one operation on
        /// a non-deleted item, not of type 22 or 23 and with a nonzero Sign; only the LocationCode
        /// alias is selected.
        /// </summary>
        public virtual List<Location> GetAllLocationCodes() {
            string commandText = "SELECT objects.Code as " + fieldsTable.GetFieldAlias(DataField.LocationCode) +
                                "\n                     FROM operations " +
                                "\n                     inner join objects on objects.Id = operations.objectID" +
                                "\n                     inner join goods on goods.Id = operations.goodID" +
                                "\n                    where objects.deleted <> -1 and goods.deleted <> -1 and operations.opertype not in (22,23) and operations.sign <> 0  group by objects.Code";
            return provider.ExecuteList<Location>(commandText);
        }

        /// <summary>
        /// Returns the store quantity and purchase price of non-deleted items at one location whose
        /// Catalog1, 2 or 3 contains catalog. NULL catalogs are compared as empty text, so an empty
        /// catalog matches every item, and % or _ inside catalog act as LIKE wildcards. GROUP BY
        /// store.GoodID gives one row per item even when several store rows exist for it.
        /// </summary>
        public virtual List<ItemAvailableRow> GetAllAvailability(long objectsId, string catalog) {
            string commandText =
                $@"SELECT goods.Code as GoodCode, goods.Name as GoodName, store.Qtty, goods.PriceIn 
                    FROM store
                    inner join goods on goods.ID = store.GoodID
                    where store.ObjectId = {objectsId} and goods.Deleted = 0 and (COALESCE(goods.Catalog1,'') like @catalog or COALESCE(goods.Catalog2,'') like @catalog or COALESCE(goods.Catalog3,'') like @catalog)
                    GROUP BY store.GoodID ORDER BY goods.GroupId, goods.Name";
            return provider.ExecuteList<ItemAvailableRow>(commandText, 
                                                            new DbParam("catalog", "%" + catalog + "%"));
        }
#endregion

        /// <summary>
        /// Proforma invoices use the shared note header query and save loop, with
        /// OperationType.ProformaInvoice.
        /// </summary>
        public LazyListModel<T> GetAllProformaInvoices<T>(DataQuery dataQuery) {
            return provider.ExecuteDataQuery<T>(dataQuery, NotesQuery((int)OperationType.ProformaInvoice));
        }

        public void AddUpdateProformaInvoice(object document, object[] details, bool allowNegativeQuantity, DataField priceOutField) {
            AddUpdateNote(document, details, allowNegativeQuantity, priceOutField);
        }

        #region Warranty cards
        /// <summary>
        /// Warranty cards use the shared note header query, with OperationType.WarrantyCard.
        /// </summary>
        public LazyListModel<T> GetAllWarrantyCards<T>(DataQuery dataQuery) {
            return provider.ExecuteDataQuery<T>(dataQuery, NotesQuery((int)OperationType.WarrantyCard));
        }

        public void AddUpdateWarrantyCard(object document, object[] details, bool allowNegativeQuantity, DataField priceOutField) {
            AddUpdateNote(document, details, allowNegativeQuantity, priceOutField);
        }
        #endregion

        #region write off 
        /// <summary>
        /// Lists WriteOff headers with a partner, one row per Acct.
        /// </summary>
        public virtual LazyListModel<T> GetAllWriteOff<T>(DataQuery dataQuery) {
            string commandText = $@"
				SELECT {provider.OperationDefaultAliases}, objects.Name AS {fieldsTable.GetFieldAlias(DataField.OperationLocation)}, objects.Name2 AS {fieldsTable.GetFieldAlias(DataField.OperationLocation2)}, objects.Code AS {fieldsTable.GetFieldAlias(DataField.LocationCode)},
					partners.Company AS {fieldsTable.GetFieldAlias(DataField.OperationPartner)}, partners.Company2 AS {fieldsTable.GetFieldAlias(DataField.OperationPartner2)}, partners.Code AS {fieldsTable.GetFieldAlias(DataField.PartnerCode)},
					us1.Name AS {fieldsTable.GetFieldAlias(DataField.OperatorName)}, us1.Name2 AS {fieldsTable.GetFieldAlias(DataField.OperatorName2)}, us2.Name AS {fieldsTable.GetFieldAlias(DataField.UserName)}, us2.Name2 AS {fieldsTable.GetFieldAlias(DataField.UserName2)}
				FROM ((((operations INNER JOIN objects ON operations.ObjectID = objects.ID)
						INNER JOIN partners ON operations.PartnerID = partners.ID)
					INNER JOIN users AS us1 ON operations.OperatorID = us1.ID)
					INNER JOIN users AS us2 ON operations.UserID = us2.ID)
				WHERE operations.OperType = {(int)OperationType.WriteOff} AND operations.PartnerID <> 0
                GROUP BY operations.Acct";

            return provider.ExecuteDataQuery<T>(dataQuery, commandText);
        }

        /// <summary>
        /// Saves write-off lines with the configured items management type and the caller's price
        /// field.
        /// </summary>
        public void AddUpdateWriteOff(object operation, object[] details, bool allowNegativeQuantity, DataField priceOutField) {
            ItemsManagementType itemsManagementType = provider.GetItemsManagementType();
            for(int detailIndex = 0; detailIndex < details.Length; detailIndex++) {
                object detail = details[detailIndex];
                provider.AddUpdateDetail(operation, detail, allowNegativeQuantity, itemsManagementType, priceOutField, -1L, "UPDATE operations {0} WHERE ID = @ID", "DELETE FROM operations WHERE ID = @ID");
            }
        }

        /// <summary>
        /// Reports OperType 11 lines. Besides the shared layout, it adds PriceIn, VATIn and Qtty ×
        /// PriceIn as arguments {17}, {18} and {19}, the last under the PriceTotal alias. The date
        /// column follows DataHelper.Is24HoursMode, as in ReportSaleReturns.
        /// </summary>
        public DataQueryResult ReportWriteOff(DataQuery dataQuery) {
            string operationDateString = $@"{fieldsTable.GetFieldAlias(DataField.OperationDate)}".Insert(0, "operations.Date as ");
            if(DataHelper.Is24HoursMode) {
                operationDateString = $@"{fieldsTable.GetFieldAlias(DataField.OperationDateTime)}".Insert(0, "operations.UserRealTime as ");
            }
            string commandText = string.Format(@"
				SELECT operations.Acct AS {0}, {1}, 
                  goods.Code AS {2}, goods.Name AS {3}, goods.BarCode1, goods.BarCode2, goods.BarCode3,
                  goods.Catalog1, goods.Catalog2, goods.Catalog3, goodsgroups.Name, 
                  partners.Company, partnersgroups.Name, objects.Name AS {4}, objectsgroups.Name, 
                  users1.Name AS {5}, usersgroups1.Name,{12}
                  operations.Qtty AS {6},
                  operations.PriceIn AS {17},
                  operations.VATIn AS {18},
                  (operations.Qtty * operations.PriceIn) AS {19},
                   operations.PriceOut AS {7}, operations.VATOut AS {8},
                  (operations.Qtty * operations.PriceOut) AS {9},
                  ({15}) AS {10},
                  ({14}) AS {11},
                  operations.Note AS {16}
                  
                FROM (((((((((operations INNER JOIN partners ON operations.PartnerID = partners.ID)
                  LEFT JOIN partnersgroups ON ABS(partners.GroupID) = partnersgroups.ID)
                  INNER JOIN objects ON operations.ObjectID = objects.ID)
                  LEFT JOIN objectsgroups ON ABS(objects.GroupID) = objectsgroups.ID)
                  LEFT JOIN users AS users1 ON operations.OperatorID = users1.ID)
                  LEFT JOIN usersgroups AS usersgroups1 ON ABS(users1.GroupID) = usersgroups1.ID)
                  LEFT JOIN goods ON operations.GoodID = goods.ID)
                  LEFT JOIN goodsgroups ON ABS(goods.GroupID) = goodsgroups.ID)
                  {13})
                WHERE operations.OperType = 11 AND operations.PartnerID <> 0 AND operations.Acct > 0",
                fieldsTable.GetFieldAlias(DataField.OperationNumber),
                operationDateString,
                fieldsTable.GetFieldAlias(DataField.ItemCode),
                fieldsTable.GetFieldAlias(DataField.ItemName),
                fieldsTable.GetFieldAlias(DataField.LocationName),
                fieldsTable.GetFieldAlias(DataField.OperatorName),
                fieldsTable.GetFieldAlias(DataField.Qty),
                fieldsTable.GetFieldAlias(DataField.PriceOut),
                fieldsTable.GetFieldAlias(DataField.VatOut),
                fieldsTable.GetFieldAlias(DataField.PriceNet),
                fieldsTable.GetFieldAlias(DataField.StockLevel),
                fieldsTable.GetFieldAlias(DataField.StockValue),
                provider.GetReportLotSelect(dataQuery),
                provider.GetReportLotJoin(dataQuery),
                provider.GetOperationDetailTotalOut(dataQuery),
                provider.GetOperationDetailVatOutSum(dataQuery),
                fieldsTable.GetFieldAlias(DataField.Note),
                fieldsTable.GetFieldAlias(DataField.PriceIn),
                fieldsTable.GetFieldAlias(DataField.VatIn),
                fieldsTable.GetFieldAlias(DataField.PriceTotal));
            dataQuery.SetComplexId(DbTable.OPERATIONS, DataField.OperationNumber, DataField.OperationType, OperationType.WriteOff);
            return provider.ExecuteDataQuery(dataQuery, commandText);
        }

        #endregion

        #region Transfer Order

        /// <summary>
        /// Lists TransferOrder headers with a partner, one row per Acct.
        /// </summary>
        public virtual LazyListModel<T> GetAllTransferOrders<T>(DataQuery dataQuery) {
            string commandText = $@"
				SELECT {provider.OperationDefaultAliases}, objects.Name AS {fieldsTable.GetFieldAlias(DataField.OperationLocation)}, objects.Name2 AS {fieldsTable.GetFieldAlias(DataField.OperationLocation2)}, objects.Code AS {fieldsTable.GetFieldAlias(DataField.LocationCode)},
					partners.Company AS {fieldsTable.GetFieldAlias(DataField.OperationPartner)}, partners.Company2 AS {fieldsTable.GetFieldAlias(DataField.OperationPartner2)}, partners.Code AS {fieldsTable.GetFieldAlias(DataField.PartnerCode)},
					us1.Name AS {fieldsTable.GetFieldAlias(DataField.OperatorName)}, us1.Name2 AS {fieldsTable.GetFieldAlias(DataField.OperatorName2)}, us2.Name AS {fieldsTable.GetFieldAlias(DataField.UserName)}, us2.Name2 AS {fieldsTable.GetFieldAlias(DataField.UserName2)}
				FROM ((((operations INNER JOIN objects ON operations.ObjectID = objects.ID)
						INNER JOIN partners ON operations.PartnerID = partners.ID)
					INNER JOIN users AS us1 ON operations.OperatorID = us1.ID)
					INNER JOIN users AS us2 ON operations.UserID = us2.ID)
				WHERE operations.OperType = {(int)OperationType.TransferOrder} AND operations.PartnerID <> 0
                GROUP BY operations.Acct";

            return provider.ExecuteDataQuery<T>(dataQuery, commandText);
        }

        /// <summary>
        /// Saves transfer-order lines with the configured items management type and the caller's
        /// price field.
        /// </summary>
        public void AddUpdateTransferOrder(object operation, object[] details, bool allowNegativeQuantity, DataField priceInField) {
            ItemsManagementType itemsManagementType = provider.GetItemsManagementType();
            for(int detailIndex = 0; detailIndex < details.Length; detailIndex++) {
                object detail = details[detailIndex];
                provider.AddUpdateDetail(operation, detail, allowNegativeQuantity, itemsManagementType, priceInField, -1L, "UPDATE operations {0} WHERE ID = @ID", "DELETE FROM operations WHERE ID = @ID");
            }
        }

        /// <summary>
        /// Reports OperType 31 lines in the shared layout used by ReportSalesOrders, always showing
        /// Date.
        /// </summary>
        public DataQueryResult ReportTransferOrders(DataQuery querySet) {
            string commandText = string.Format(@"
				SELECT operations.Acct AS {0}, operations.Date AS {1}, 
                  goods.Code AS {2}, goods.Name AS {3}, goods.BarCode1, goods.BarCode2, goods.BarCode3,
                  goods.Catalog1, goods.Catalog2, goods.Catalog3, goodsgroups.Name, 
                  partners.Company, partnersgroups.Name, objects.Name AS {4}, objectsgroups.Name, 
                  users1.Name AS {5}, usersgroups1.Name,{12}
                  operations.Qtty AS {6}, operations.PriceOut AS {7}, operations.VATOut AS {8},
                  (operations.Qtty * operations.PriceOut) AS {9},
                  ({15}) AS {10},
                  ({14}) AS {11},
                  operations.Note AS {16}
                FROM (((((((((operations INNER JOIN partners ON operations.PartnerID = partners.ID)
                  LEFT JOIN partnersgroups ON ABS(partners.GroupID) = partnersgroups.ID)
                  INNER JOIN objects ON operations.ObjectID = objects.ID)
                  LEFT JOIN objectsgroups ON ABS(objects.GroupID) = objectsgroups.ID)
                  LEFT JOIN users AS users1 ON operations.OperatorID = users1.ID)
                  LEFT JOIN usersgroups AS usersgroups1 ON ABS(users1.GroupID) = usersgroups1.ID)
                  LEFT JOIN goods ON operations.GoodID = goods.ID)
                  LEFT JOIN goodsgroups ON ABS(goods.GroupID) = goodsgroups.ID)
                  {13})
                WHERE operations.OperType = 31 AND operations.PartnerID <> 0 AND operations.Acct > 0",
                fieldsTable.GetFieldAlias(DataField.OperationNumber),
                fieldsTable.GetFieldAlias(DataField.OperationDate),
                fieldsTable.GetFieldAlias(DataField.ItemCode),
                fieldsTable.GetFieldAlias(DataField.ItemName),
                fieldsTable.GetFieldAlias(DataField.LocationName),
                fieldsTable.GetFieldAlias(DataField.OperatorName),
                fieldsTable.GetFieldAlias(DataField.Qty),
                fieldsTable.GetFieldAlias(DataField.PriceOut),
                fieldsTable.GetFieldAlias(DataField.VatOut),
                fieldsTable.GetFieldAlias(DataField.PriceNet),
                fieldsTable.GetFieldAlias(DataField.StockLevel),
                fieldsTable.GetFieldAlias(DataField.StockValue),
                provider.GetReportLotSelect(querySet),
                provider.GetReportLotJoin(querySet),
                provider.GetOperationDetailTotalOut(querySet),
                provider.GetOperationDetailVatOutSum(querySet),
                fieldsTable.GetFieldAlias(DataField.Note));
            querySet.SetComplexId(DbTable.OPERATIONS, DataField.OperationNumber, DataField.OperationType, OperationType.TransferOrder);
            return provider.ExecuteDataQuery(querySet, commandText);
        }
        #endregion

        #region Transformation

        /// <summary>
        /// Returns every transformation row, oldest UserRealTime first.
        /// </summary>
        public LazyListModel<T> GetAllTransformations<T>() {
            return provider.ExecuteLazyModel<T>(@"select * from transformations order by UserRealTime");
        }

        public T GetTransformationById<T>(long transformationId) {
            return provider.ExecuteObject<T>(@"select * from transformations where ID = @Id", new DbParam("Id", transformationId));
        }

        /// <summary>
        /// Binds the object's values through SqlHelper, then updates when exactly one row with its
        /// ID exists and inserts otherwise. Either statement must affect exactly one row, or an
        /// exception with a translated message is thrown. After an insert, the new auto ID is read
        /// and written back into the object's ID as an int. UserRealTime is registered as a time
        /// stamp column before either statement is built.
        /// </summary>
        public virtual void AddUpdateTransformation(object transformationObject) {
            SqlHelper helper = provider.GetSqlHelper();
            helper.AddObject(transformationObject);
            helper.TimeStamps.Add(new DbField("UserRealTime"));
            long result = provider.ExecuteScalar<long>(@"select count(*) from transformations where ID = @ID", helper.Parameters);
            if(result == 1) {
                result = provider.ExecuteNonQuery(@"update transformations " + helper.GetSetStatement((DbField)"transformations.ID") + " where ID=@ID", helper.Parameters);
                if(result != 1) {
                    throw new Exception(Translator.GetString("An error occurred while save the transformation"));
                }
            } else {
                result = provider.ExecuteNonQuery(@"insert into transformations " + helper.GetColumnsAndValuesStatement((DbField)"transformations.ID"), helper.Parameters);
                if(result != 1) {
                    throw new Exception(Translator.GetString("An error occurred while save the transformation"));
                }
                result = provider.GetLastAutoId();
                helper.SetObjectValue("ID", (int)result);
            }
        }

        public void DeleteTransformation(long transformationId) {
            DbParam idParam = new DbParam("ID", transformationId);
            provider.ExecuteNonQuery(@"delete from transformations where ID = @ID", idParam);
        }

        public long? GetDocumentNumberForOperation(long operationNumber, long operationType) {
            return null;
        }
        #endregion
    }


}
