/*
 * SQL Server overrides of the operations data provider, built as SQL text run through the
 * inherited provider, with result columns named by the inherited fieldsTable aliases. The document
 * list queries group operations rows into one row per document and join location, partner and user
 * names. Other queries compute net stock (Qtty times Sign) up to a date for automatic transfer and
 * production, and rows are imported with generated INSERT or UPDATE statements. CleanUpData takes
 * a stock snapshot, then in one transaction deletes data up to a date, writes cashbook balances
 * and rebuilds nextacct. It ends with a stocktaking for the quantities it removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Warehouse.Business;
using Warehouse.Data;
using Warehouse.Data.Model;
using Warehouse.OperationsMelleNor.Entities;
using Warehouse.OperationsMelleNor.Entities.DeleteHistory;

namespace Warehouse.OperationsMelleNor.MSSQL
{
	/// <summary>
	/// Every member runs its SQL through the inherited provider, except
	/// GetProductionDatesForGlobalProduction, which uses BusinessDomain.DataAccessProvider
	/// directly; display columns take their names from fieldsTable.GetFieldAlias so they line up
	/// with DataField entries.
	/// </summary>
	public class DataProviderNeo : OperationsMelleNor.DataProviderNeo
	{
		/// <summary>
		/// Lists consignment documents that have a partner (PartnerID &lt;&gt; 0). Objects and
		/// partners are INNER JOINed, so operations whose location or partner row is missing are
		/// dropped. Users are LEFT JOINed, so missing operators or users give NULL names and the
		/// row is kept. When all is false, the SQL from SubQuery1 is placed right after the last
		/// join. When all is true, operations.SrcDocID is also put at the front of the GROUP BY
		/// list.
		/// </summary>
		public override IManageableListModel<T> GetAllConsignments<T>(DataQuery dataQuery, bool all = false)
		{
			// The SELECT list holds only description columns; the operations header columns appear
			// only in GROUP BY, which sets how many rows come back.
			string sql = $@"
				SELECT objects.Name AS { fieldsTable.GetFieldAlias(DataField.LocationDescription) }, objects.Name2 AS { fieldsTable.GetFieldAlias(DataField.LocationDescription2) }, 
					partners.Company AS { fieldsTable.GetFieldAlias(DataField.PartnerDescription) }, partners.Company2 AS { fieldsTable.GetFieldAlias(DataField.PartnerDescription2) },
					us1.Name AS { fieldsTable.GetFieldAlias(DataField.OperatorDescription) }, us1.Name2 AS { fieldsTable.GetFieldAlias(DataField.OperatorDescription2) },
					us2.Name AS { fieldsTable.GetFieldAlias(DataField.UserDescription) }, us2.Name2 AS { fieldsTable.GetFieldAlias(DataField.UserDescription2) }
				FROM ((((operations INNER JOIN objects ON operations.ObjectID = objects.ID)
					INNER JOIN partners ON operations.PartnerID = partners.ID)
					LEFT JOIN users AS us1 ON operations.OperatorID = us1.ID)
					LEFT JOIN users AS us2 ON operations.UserID = us2.ID) {(all ? string.Empty : SubQuery1())}
				WHERE operations.OperType = {(int)OperationType.Consignment} AND operations.PartnerID <> 0
				GROUP BY { (all ? " operations.SrcDocID, " : string.Empty ) } partners.ID, objects.ID, operations.OperType, operations.Acct, operations.ObjectID, operations.PartnerID, operations.OperatorID, operations.SrcDocID, operations.UserID, operations.UserRealTime, operations.Date, objects.Name, objects.Name2, partners.Company, partners.Company2, us1.Name, us1.Name2, us2.Name, us2.Name2";
			return provider.ExecuteDataQuery<T>(dataQuery, sql);
		}

		/// <summary>
		/// Returns a RIGHT JOIN fragment with a {0} placeholder at the end of its WHERE clause, so
		/// the caller must string.Format it, with an extra condition or an empty string, before
		/// use. Each Remaining row is kept even when no operations row matches it.
		/// </summary>
		protected override string SubQuery2()
		{
            // Net quantity per source document, item, prices, discount and lot: type 15 rows add
            // Qtty and types 16 and 17 subtract it; e.g. 10 of type 15, 3 of type 16 and 2 of type
            // 17 give 10 - 3 - 2 = 5. Because Remaining.SrcDocID is compared with both
            // operations.Acct and operations.SrcDocID, only operations whose Acct equals their
            // SrcDocID can match.
            return  @"RIGHT JOIN (SELECT (SUM(CASE o.OperType WHEN 15 THEN 1 WHEN 16 THEN - 1 WHEN 17 THEN - 1 END * o.Qtty)) AS [Qtty],
						                 SrcDocID,
						                 GoodID,
						                 PriceIn,
						                 PriceOut,
						                 Discount,
						                 Lot,
						                 LotID
                                 FROM operations AS o
                                 WHERE     o.OperType IN (15, 16, 17){0} 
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
		/// One row per offer document, grouped by number, type, location, operator, date and sign.
		/// The user ID and the two user name columns each go through MIN, so lines of one document
		/// with different users still collapse into one row. Both user joins are INNER, so lines
		/// whose operator or user row is missing are left out.
		/// </summary>
		public override LazyListModel<T> GetAllOffers<T>(DataQuery dataQuery)
		{
			string sql = $@"
				SELECT operations.OperType AS OperationType, operations.Acct AS OperationNumber, operations.ObjectID AS OperationLocationId, operations.OperatorID AS OperationOperatorId, min(operations.UserID) AS OperationUserId, operations.Date AS OperationDate, operations.Sign AS OperationDetailSign, 
                    objects.Name AS { fieldsTable.GetFieldAlias(DataField.LocationDescription) }, objects.Name2 AS { fieldsTable.GetFieldAlias(DataField.LocationDescription2) }, objects.Code AS { fieldsTable.GetFieldAlias(DataField.LocationDescription3) },
					user1.Name AS { fieldsTable.GetFieldAlias(DataField.OperatorDescription) }, user1.Name2 AS { fieldsTable.GetFieldAlias(DataField.OperatorDescription2) }, min(user2.Name) AS { fieldsTable.GetFieldAlias(DataField.UserDescription) }, min(user2.Name2) AS { fieldsTable.GetFieldAlias(DataField.UserDescription2) }
				FROM (((operations INNER JOIN objects ON operations.ObjectID = objects.ID)
					INNER JOIN users AS user1 ON operations.OperatorID = user1.ID)
					INNER JOIN users AS user2 ON operations.UserID = user2.ID)
				WHERE operations.OperType = {(int)OperationType.Offers}
                GROUP BY operations.Acct, operations.OperType, operations.ObjectID,  operations.OperatorID, operations.Date, operations.Sign, objects.Name, objects.Name2, objects.Code, user1.Name, user1.Name2  ";
            return provider.ExecuteDataQuery<T>(dataQuery, sql);
		}

		/// <summary>
		/// For each location and recipe item (GoodID &gt; 1, with the [Type] tests against 4 and 64
		/// also applied), it sums Qtty*Sign up to the date and keeps only balances that stay
		/// negative after rounding to 3 decimals. A total of -0.0004 rounds to 0 and is dropped,
		/// while -2.5 comes back as Value2 = -2.5, not made positive. Rows are ordered by location,
		/// and the date column is UserRealTime in 24-hours mode, else Date.
		/// </summary>
		public override List<ObjectsContainer<long, double, long>> GetListItemForGlobalProduction(DateTime date)
		{
			string sql = $@"SELECT o.GoodID AS Value1, SUM(ISNULL(o.Qtty * o.Sign,0)) AS Value2, o.objectid as Value3
                     FROM operations o
                     inner join goods g on g.id = o.goodid
                     WHERE {(DataHelper.Is24HoursMode ? "o.UserRealTime" : "o.Date")} <= @Date and o.GoodID > 1 and not(g.[Type] & 4)  and not(g.[Type] & 64) and g.isrecipe = 1
                     GROUP BY o.objectid, o.GoodID having round(SUM(ISNULL(o.Qtty * o.Sign,0)),3) < 0 order by o.objectid";

			return provider.ExecuteList<ObjectsContainer<long, double, long>>(sql, new DbParam("Date", date));
		}

		public override List<ObjectsContainer<long, double>> GetListItemForAutomaticTransfer(DateTime date, long locationId, List<long> groups)
		{
			// An empty group list becomes '' so the IN clause still has an element instead of the
			// invalid IN (); otherwise the ids are joined, e.g. [3, 7] gives "3, 7".
			var groupStr = groups.Count == 0 ? "''" : string.Join(", ", groups.ToArray());
			// Only items in the given groups at one location whose net stock, rounded to 3
			// decimals, is below zero; abs turns that shortage into a positive amount, e.g. net
			// -4.5 comes back as 4.5.
			var sql = $@"SELECT operations.GoodID AS Value1, abs(SUM(ISNULL(operations.Qtty * operations.Sign,0))) AS Value2
                     FROM operations
                    inner join goods on goods.id = operations.goodid    
                    where operations.objectId = {locationId} and {(DataHelper.Is24HoursMode ? "operations.UserRealTime" : "operations.Date")} <= @Date  and goods.groupId in ({groupStr}) 
                     GROUP BY operations.GoodID having round(SUM(ISNULL(operations.Qtty * operations.Sign,0)),3) < 0";

			return provider.ExecuteList<ObjectsContainer<long, double>>(sql, new DbParam("Date", date));
		}

		public override List<ObjectsContainer<long, double>> GetListItemForAutomaticMaterialProductionConvertion(DateTime date, long locationId, List<long> groups)
		{
			// Prepend(0) keeps the IN list non-empty, and it also puts group 0 in the filter: [3,
			// 7] gives "0, 3, 7" and an empty list gives "0".
			var groupStr = string.Join(", ", groups.Prepend(0));
			// Keeps recipe items whose [Type] has bit 64 set and whose unrounded net stock is
			// above zero, so abs leaves the value unchanged.
			var sql = $@"SELECT operations.GoodID AS Value1, abs(SUM(ISNULL(operations.Qtty * operations.Sign,0))) AS Value2
                     FROM operations
                    inner join goods on goods.id = operations.goodid    
                    where operations.objectId = {locationId} and {(DataHelper.Is24HoursMode ? "operations.UserRealTime" : "operations.Date")} <= @Date  and goods.groupId in ({groupStr}) and goods.isrecipe = 1  and (goods.[Type] & 64)
                     GROUP BY operations.GoodID having SUM(ISNULL(operations.Qtty * operations.Sign,0)) > 0";

			return provider.ExecuteList<ObjectsContainer<long, double>>(sql, new DbParam("Date", date));
		}

		/// <summary>
		/// Returns 1 when no operations are dated on or before the date and nothing is changed. It
		/// returns 2 when a step in the transaction throws; the error is logged and Complete is
		/// never called. It returns 0 on success. The stock snapshot and the payment selection run
		/// before the transaction starts. The snapshot must be taken before any deletion so the
		/// stocktaking at the end can restore the quantities removed.
		/// </summary>
		public override int CleanUpData(DateTime date, bool keepNPDoc, bool recalculateAveragePrice, bool excludeStockTaking, Action<double> callbackPercent, Action<string> callbackMessage)
		{
			// Locations with operations up to the date; reused later for the remaining-quantity
			// loop and handed to CommitStockTaking.
			var locations = provider.ExecuteArray<int>(@"SELECT ObjectID FROM operations WHERE Date <= @Date GROUP BY ObjectID", new DbParam("Date", date));

			if (locations.Length == 0)
			{
				// No operations less than date
				return 1;
			}

			callbackPercent(2);
			callbackMessage(Translator.GetString("Calculating quantities to update"));

			// Select all quantities from operations less or equal to the selected date
			var selectOperations = "";
			// Holds each location's pre-deletion balances; near the end each entry is reduced by
			// what still remains, leaving the amount the cleanup removed.
			var quantitiesByLocation = new List<QttyByLocation>();
			// Recalculate average price
			var averagePrices = new Dictionary<long, double>();


			if (!excludeStockTaking)
			{
				// Appended after "DateTime DESC" in the price-in subquery; outside 24-hours mode,
				// rows with the same DateTime are then tie-broken by the highest Id.
				var addToExistingQuery = "";
				if (!DataHelper.Is24HoursMode)
				{
					addToExistingQuery = ", goodsobjectspricein.Id desc";
				}

				var priceInColumn = "g.PriceIn";
				var priceInGroupBy = ",g.PriceIn";
				// For per-location average cost, price in is the latest goodsobjectspricein row
				// for that location and item at or before the date, read by a correlated subquery
				// on @Location. g.PriceIn is then dropped from GROUP BY. This setting only affects
				// the query without lots.
				if (BusinessDomain.AppConfiguration.ItemsManagementType == ItemsManagementType.AvgCostBusinessSite)
				{
					priceInColumn = @$"(SELECT TOP 1 goodsobjectspricein.PriceIn 
					FROM goodsobjectspricein 
                    WHERE goodsobjectspricein.ObjectID = @Location and goodsobjectspricein.GoodId = o.GoodID  and goodsobjectspricein.DateTime <= @Date
                    ORDER BY goodsobjectspricein.DateTime DESC {addToExistingQuery})";
					priceInGroupBy = "";
				}

				if (BusinessDomain.AppConfiguration.ItemsManagementUseLots)
				{
					// With lots, rows are split by purchase price, lot and lot ID; NULL price in
					// becomes 0, NULL lot ' ' and NULL lot ID 1 in the output.
					selectOperations = @"SELECT o.GoodID AS GoodID, g.PriceOut2 AS PriceOut, ISNULL(o.PriceIn, 0) AS PriceIn,
                     ISNULL(o.Lot, ' ') AS Lot, ISNULL(o.LotID, 1) AS LotID, vg.VATValue AS VATValue,
                     SUM(ISNULL(o.Qtty * o.Sign, 0)) AS QttyToDate
                     FROM operations o, goods g, vatgroups vg
                     WHERE o.GoodID = g.ID AND g.TaxGroup = vg.ID AND o.Date <= @Date AND o.ObjectID = @Location
                     GROUP BY o.GoodID, g.PriceOut2, o.PriceIn, o.Lot, o.LotID, vg.VATValue";
				}
				else
				{
					selectOperations = $@"SELECT o.GoodID AS GoodID, g.PriceOut2 AS PriceOut, {priceInColumn} AS PriceIn,
                     vg.VATValue AS VATValue, SUM(ISNULL(o.Qtty * o.Sign,0)) AS QttyToDate
                     FROM operations o, goods g, vatgroups vg
                     WHERE o.GoodID = g.ID AND g.TaxGroup = vg.ID AND o.Date <= @Date AND o.ObjectID = @Location
                     GROUP BY o.GoodID, g.PriceOut2 {priceInGroupBy}, vg.VATValue";
				}

				// Loop for each location
				foreach (var locId in locations)
				{
					callbackMessage(Translator.GetString("Calculating quantities to update"));
					callbackPercent(2);

					// Runs once per location with @Location bound to it, so each result set
					// belongs to a single location.
					var qtyByLocation = provider.ExecuteArray<QttyByLocation>(selectOperations, new DbParam("Date", date), new DbParam("Location", locId));

					foreach (var q in qtyByLocation)
					{
						// The query does not return the location, so it is stamped here; the later
						// Find needs it to match remaining quantities to this snapshot.
						q.Location = locId;
						// Calculate average price depending the option selected
						if (recalculateAveragePrice)
						{
							// Check if goodid exist in the list
							if(averagePrices.ContainsKey(q.GoodID))
							{
								q.PriceIn = averagePrices[q.GoodID];
							}
							else
							{
								// Quantity-weighted mean of purchase price over all locations for
								// operation type 1, or type 4 with SrcDocID 2, up to the date,
								// rounded to 2 decimals. Example: 10 at 2.00 and 30 at 3.00 give
								// (20 + 90) / 40 = 2.75.
								var avgPriceIn = provider.ExecuteScalar<double>($@"select round(sum(qtty*pricein)/sum(qtty),2) as average from operations 
                                            where goodid = {q.GoodID} and(opertype = 1 or(opertype = 4 and srcdocid = 2)) and Date <= @Date group by goodid",
									new DbParam("Date", date));

								q.PriceIn = avgPriceIn;
								averagePrices.Add(q.GoodID, q.PriceIn);
							}
							
						}

						callbackPercent(2);
					}

					quantitiesByLocation.AddRange(qtyByLocation);
				}
			}

			callbackPercent(10);
			callbackMessage(Translator.GetString("Find document to delete"));

			// Query used to select the payments less or equal to the selected date
			// If true is selected to Keep NP documents, search only NP payments to delete
			var selectPayments = "";
			// With keepNPDoc, a document is picked only when its earliest payment is on or before
			// the date and its Qtty*Mode total rounds to 0, e.g. rows of +100 and -100. Otherwise
			// every Mode = -1 payment row up to the date is picked, so one OperType/Acct pair can
			// appear more than once.
			if (keepNPDoc)
			{
				selectPayments = @"SELECT OperType, Acct FROM payments
                    WHERE OperType not in (@OperType, @OperType2)
                    GROUP BY OperType, Acct
                    HAVING MIN(Date) <= @Date AND ROUND(SUM(Qtty * Mode), 2) = 0
                    ORDER BY OperType, Acct";
			}
			else
			{
				selectPayments = @"SELECT OperType, Acct FROM payments
                     WHERE Mode = -1 AND OperType not in (@OperType, @OperType2) AND Date <= @Date
                     ORDER BY OperType, Acct";
			}

			// Both queries leave out ConsignmentSale and PartialPaymentAmountToRetain payments;
			// consignment sale payments are removed later, per source document.
			var payments = provider.ExecuteArray<PaymentDelete>(selectPayments, new DbParam("OperType", (int)OperationType.ConsignmentSale), new DbParam("OperType2", (int)OperationType.PartialPaymentAmountToRetain), new DbParam("Date", date));

			// Delete documents and its operations
			try
			{
				// Every deletion and insert below runs inside this transaction; Complete is
				// reached only after the last step, and any exception skips it and goes to the
				// catch.
				using (var transaction = new DbTransaction(BusinessDomain.DataAccessProvider))
				{
					// The selected payments are turned into WHERE conditions by
					// GetSplitAcctCondition; each condition is applied to payments, operations and
					// documents in that order.
					var acctConditions = GetSplitAcctCondition(payments);
					foreach (var acctCondition in acctConditions)
					{
						callbackPercent(10);
						provider.ExecuteNonQuery($"DELETE FROM payments WHERE {acctCondition}");
						callbackPercent(10);
						provider.ExecuteNonQuery($"DELETE FROM operations WHERE {acctCondition}");
						callbackPercent(10);
						provider.ExecuteNonQuery($"DELETE FROM documents WHERE {acctCondition}");
					}

					callbackPercent(30);
					callbackMessage(Translator.GetString("Delete documents"));
					// Deletes partner operations up to the date for the listed types, and for
					// types 2, 1, 4 and 34 deletes those whose Acct has no payment of the same
					// type up to the date. Payments were already deleted above, so documents that
					// lost their payments in that step no longer protect their operations here.
					var deleteOper = @"Delete from operations 
                    where PartnerID <> 0 AND Date <= @Date 
                     and (operations.OperType in (13,33,14,12,5,6,25,24,7,8,28,3,11) 
                        or (operations.Opertype = 2 and operations.Acct not in (select payments.Acct from payments where payments.Opertype = 2 and payments.Date <= @Date)) 
                        or (operations.Opertype = 1 and operations.Acct not in (select payments.Acct from payments where payments.Opertype = 1 and payments.Date <= @Date))
                        or (operations.Opertype = 4 and operations.Acct not in (select payments.Acct from payments where payments.Opertype = 4 and payments.Date <= @Date))
                        or (operations.Opertype = 34 and operations.Acct not in (select payments.Acct from payments where payments.Opertype = 34 and payments.Date <= @Date)) )
                    ";
					provider.ExecuteNonQuery(string.Format(deleteOper), new DbParam("Date", date));
					callbackPercent(50);
					callbackMessage(Translator.GetString("Delete consignments"));
					// Subtracting (ConsignmentPurchase - 1) maps ConsignmentPurchase to 1 (+Qtty)
					// and the codes one and two above it to 2 and 3 (-Qtty). A source document is
					// picked when the rounded net is 0, e.g. 20 in, 12 and 8 out.
					var select = $@"SELECT SrcDocID FROM operations 
                     WHERE Date <= @Date
                     AND OperType IN ({ (int)OperationType.ConsignmentPurchase}, { (int)OperationType.ConsignmentSale}, { (int)OperationType.ConsignmentSaleReturns})
                     GROUP BY SrcDocID
                     HAVING ROUND(SUM(CASE OperType-({ (int)OperationType.ConsignmentPurchase}-1) WHEN 1 THEN 1 WHEN 2 THEN -1 WHEN 3 THEN -1 END * Qtty), 2) = 0";
                    var documentsToDelete = provider.ExecuteList<int>(select, new DbParam("Date", date));

					foreach (var srcId in documentsToDelete)
					{
						callbackPercent(50);
						callbackMessage(Translator.GetString("Delete consignments"));
						// Each source document's consignment sale accounts have their payments and
						// documents deleted one account at a time.
						var listAccts = provider.ExecuteList<long>($"SELECT Acct FROM operations WHERE OperType = { (int)OperationType.ConsignmentSale} AND SrcDocID = {srcId}");
						foreach (var acct in listAccts)
						{
							callbackPercent(50);
							provider.ExecuteNonQuery($"DELETE FROM payments WHERE OperType = { (int)OperationType.ConsignmentSale} AND Acct = {acct}");

							callbackPercent(50);
							provider.ExecuteNonQuery($"DELETE FROM documents WHERE OperType = { (int)OperationType.ConsignmentSale} AND Acct = {acct}");
						}

						// Operations of the three consignment types for this source document are
						// deleted only when it has at least one consignment sale account; with
						// none, its operations stay.
						if (listAccts.Count > 0)
						{
							provider.ExecuteNonQuery($"DELETE FROM operations WHERE OperType IN ({ (int)OperationType.ConsignmentPurchase}, { (int)OperationType.ConsignmentSale}, { (int)OperationType.ConsignmentSaleReturns}) AND SrcDocID = {srcId}");
						}
					}

					callbackPercent(60);
					callbackMessage(Translator.GetString("Delete Application logs"));
					provider.ExecuteNonQuery(string.Format("DELETE FROM applicationlog WHERE UserRealTime <= @Date"), new DbParam("Date", date));
					callbackPercent(62);
					callbackMessage(Translator.GetString("Delete receipts"));

					provider.ExecuteNonQuery(string.Format("DELETE FROM ecrreceipts WHERE ReceiptDate <= @Date"), new DbParam("Date", date));

					callbackPercent(65);
					callbackMessage(Translator.GetString("Delete cashbook and insert balance"));

					// With stocktaking, cashbook rows are replaced per location by a single
					// balance row; without it they are just deleted up to the date and no balance
					// is written.
					if (!excludeStockTaking)
					{
						// Cashbook locations are read from the cashbook itself, separately from
						// the operation locations gathered at the start.
						var locationList = provider.ExecuteList<int>(@"SELECT ObjectID FROM cashbook WHERE Date <= @Date GROUP BY ObjectID", new DbParam("Date", date));

						var qProfitIn1 = 0.00;
						var qProfitOut1 = 0.00;
						var qProfitIn2 = 0.00;
						var qProfitOut2 = 0.00;
						var qDifference = 0.00;

						var desc = Translator.GetString("Cashbook balance") + "-" + date.ToString("yyyy-MM-dd");

						foreach (var loc in locationList)
						{
							callbackPercent(65);
							// Reset on every pass so a location lacking one sign does not carry
							// the previous location's totals; qDifference needs no reset because
							// it is always reassigned.
							qProfitIn1 = 0.00;
							qProfitOut1 = 0.00;
							qProfitIn2 = 0.00;
							qProfitOut2 = 0.00;
							// Query to get all cashbook entries of the location and sum by Sign
							var qSumCashbook = provider.ExecuteList<ObjectsContainer<int, double>>($"SELECT Sign as Value1, SUM(Profit) AS Value2 FROM cashbook WHERE ObjectID = {loc} GROUP BY Sign");
							foreach (var p in qSumCashbook)
							{
								switch (p.Value1)
								{
									case -1:
										qProfitOut1 = p.Value2;
										break;
									case 1:
										qProfitIn1 = p.Value2;
										break;
								}
							}

							// Delete records less or equal to selected date
							provider.ExecuteNonQuery($"DELETE FROM cashbook WHERE ObjectID = {loc} AND Date <= @Date", new DbParam("Date", date));

							// Query to get the remaining records and sum by Sign to insert the balance in the selected date
							var qSumCashbook2 = provider.ExecuteList<ObjectsContainer<int, double>>($"SELECT Sign as Value1, SUM(Profit) AS Value2 FROM cashbook WHERE ObjectID = {loc} GROUP BY Sign");
							foreach (var p in qSumCashbook2)
							{
								switch (p.Value1)
								{
									case -1:
										qProfitOut2 = p.Value2;
										break;
									case 1:
										qProfitIn2 = p.Value2;
										break;
								}
							}

							// Net effect of the deleted rows: income removed minus expense
							// removed. Example: before, in 1000 and out 400; after, in 300 and out
							// 100; (1000 - 300) - (400 - 100) = 400, so sign 1, type 7, profit
							// 400. A negative result gives sign -1 and type 5. Zero also takes
							// type 5, with sign 0 and profit 0.
							qDifference = qProfitIn1 - qProfitIn2 - (qProfitOut1 - qProfitOut2);
							var mathSign = Math.Sign(qDifference);
							var balanceOperType = 0;
							if (mathSign == 1)
							{
								balanceOperType = 7;
							}
							else
							{
								balanceOperType = 5;
							}
	

							// The placeholders hold the operation type, sign, user ID, location
							// and the SQL current-date-time function text for UserRealTime; date,
							// description and amount go in as parameters.
							var insertCashbook = @"INSERT INTO cashbook
                     (Date, [Desc], OperType, Sign, Profit, UserID, ObjectID, UserRealTime)
                     VALUES
                     (@Date,@Desc,{0},{1},@Profit,{2},{3}, {4})";

							// The user ID is the literal 1, and Math.Abs stores the profit as
							// positive because the direction is kept in Sign.
							provider.ExecuteNonQuery(string.Format(insertCashbook, balanceOperType, mathSign, 1, loc, provider.GetSqlHelper().CurrentDateTimeFunction), new DbParam("Date", date), new DbParam("Desc", desc), new DbParam("Profit", Math.Abs(qDifference)));
						}
					}
					else
					{
						provider.ExecuteNonQuery(@"DELETE FROM cashbook WHERE Date <= @Date", new DbParam("Date", date));
					}

					callbackPercent(80);
					callbackMessage(Translator.GetString("Clean document numbers"));
					// nextacct is emptied completely and rebuilt from the highest Acct per
					// operation type that survived the cleanup, leaving out the eight listed
					// types.
					provider.ExecuteNonQuery(string.Format(@"DELETE FROM nextacct"));

					// Query used to insert the next account for document
					var insertNextAcc = "";

					if (BusinessDomain.AppConfiguration.DocumentNumbersPerLocation)
					{
						insertNextAcc = @"SELECT OperType as Value1, MAX(Acct) AS Value2, ObjectID
                     FROM operations
                     WHERE OperType NOT IN ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7})
                     GROUP BY OperType, ObjectID";
					}
					else
					{
						insertNextAcc = @"SELECT OperType as Value1, MAX(Acct) AS Value2
                     FROM operations
                     WHERE OperType NOT IN ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7})
                     GROUP BY OperType";
					}

					//  Insert nextacct
					foreach (var nextAcct in provider.ExecuteList<ObjectsContainer<int, long>>(string.Format(insertNextAcc, 6, 24, 20, 21, 22, 25, 7, 33)))
					{
						string abbr = "";
						// When the type has no abbreviation, TryGetValue sets abbr to null, and
						// null concatenates as empty text, so the stored value is the bare number,
						// e.g. "1250".
						DataProvider.OperationAbbreviations.TryGetValue((OperationType) nextAcct.Value1, out abbr);
						provider.ExecuteNonQuery("INSERT INTO nextacct (NextAcct) VALUES ('" + abbr + nextAcct.Value2.ToString() + "')");
					}

					callbackPercent(85);
					callbackMessage(Translator.GetString("Clear item average location..."));

					callbackPercent(90);
					callbackMessage(Translator.GetString("Prepare stocktaking..."));

					// Sum quantities to set the stocktaking in order to keep the same quantities
					if (!excludeStockTaking)
					{
						// Remaining quantities after the deletions, computed the same way as the
						// snapshot, with {0} filled by string.Format with each location ID.
						var fastFindSql = "";
						if (BusinessDomain.AppConfiguration.ItemsManagementUseLots)
						{
							fastFindSql = @"SELECT o.GoodID AS GoodID, ISNULL(o.PriceIn, 0) AS PriceIn,
                         ISNULL(o.Lot, ' ') AS Lot, ISNULL(o.LotID, 1) AS LotID, vg.VATValue AS VATValue,
                         SUM(ISNULL(o.Qtty * o.Sign, 0)) AS QttyToDate
                         FROM operations o, goods g, vatgroups vg
                         WHERE o.GoodID = g.ID AND g.TaxGroup = vg.ID AND o.Date <= @Date AND o.ObjectID = {0}
                         GROUP BY o.GoodID, o.PriceIn, o.Lot, o.LotID, vg.VATValue";
						}
						else
						{
							fastFindSql = @"SELECT o.GoodID AS GoodID, SUM(ISNULL(o.Qtty * o.Sign, 0)) AS QttyToDate
                         FROM operations o, goods g, vatgroups vg
                         WHERE o.GoodID = g.ID AND g.TaxGroup = vg.ID AND o.Date <= @Date AND o.ObjectID = {0}
                         GROUP BY o.GoodID";
						}

						foreach (var loc in locations)
						{
							callbackPercent(85);
							// Select
							foreach (var remainingQuantity in provider.ExecuteList<QttyByLocation>(string.Format(fastFindSql, loc), new DbParam("Date", date)))
							{
								// Find goodid in the list for the same location
								QttyByLocation matchingQuantity = null;
								// With lots, a match needs the same location, item, lot ID, lot
								// and purchase price; without lots, location and item are enough.
								if (BusinessDomain.AppConfiguration.ItemsManagementUseLots)
								{
									matchingQuantity = quantitiesByLocation.Find(q => q.Location == loc && q.GoodID == remainingQuantity.GoodID && q.LotId == remainingQuantity.LotId && q.Lot == remainingQuantity.Lot && q.PriceIn == remainingQuantity.PriceIn);
								}
								else
								{
									matchingQuantity = quantitiesByLocation.Find(q => q.Location == loc && q.GoodID == remainingQuantity.GoodID);
								}


								if (matchingQuantity != null)
								{
									// Snapshot minus remainder gives what the cleanup removed,
									// e.g. 50 before and 35 remaining leave 15; remaining rows
									// with no snapshot match are skipped.
									matchingQuantity.QttyToDate -= remainingQuantity.QttyToDate;
								}
							}
						}

						callbackPercent(90);
						callbackMessage(Translator.GetString("Stocktaking..."));
						// Receives the date, the adjusted snapshot quantities, the operation
						// locations and the progress callbacks.
						CommitStockTaking(date, quantitiesByLocation, locations, callbackPercent, callbackMessage);
					}
					else
					{
						callbackPercent(95);
						callbackMessage(Translator.GetString("Finishing..."));
					}

					// Shifts whose close date, with the time dropped, is on or before the date are
					// deleted as the last step before Complete.
					provider.ExecuteNonQuery(@"DELETE FROM shift WHERE CAST(shift.DateTimeClose AS date) <= @Date", new DbParam("Date", date));

					transaction.Complete();
				}
			}
			catch (Exception ex)
			{
				// Logged as critical; since Complete was not called, the caller gets 2.
				ErrorHandling.LogException(ex, ErrorSeverity.Critical);
				return 2;
			}

			return 0;
		}

		public override void InsertUpdateQueryImport(string table, long idUpdate, List<DbParam> parameters)
		{
			//Only database of MelleNor use this function
			if (idUpdate > 0)
			{
				var updateText = new StringBuilder();
				foreach (var param in parameters)
				{
					updateText.Append("[").Append(param.ParameterName).Append("] = ")
						.Append("@").Append(param.ParameterName).Append(",");
				}
				updateText = updateText.Remove(updateText.Length - 1, 1);
				string strSql = "UPDATE " + table + " SET " + updateText.ToString() + " where ID = " + idUpdate.ToString();

				//Update
				provider.ExecuteNonQuery(strSql, parameters.ToArray());
			}
			else
			{
				this.InsertQueryImport(table, parameters);
			}
		}

		/// <summary>
		/// A parameter named "id", in any letter case, is left out of the column and value lists.
		/// The full parameter list, id included, is still passed to ExecuteNonQuery. When no other
		/// parameter is left, the Remove calls get length -1 and throw ArgumentOutOfRangeException.
		/// </summary>
		public override void InsertQueryImport(string table, List<DbParam> parameters)
		{
			var selectText = new StringBuilder();
			var valuesText = new StringBuilder();
			foreach (var param in parameters)
			{
				if (!param.ParameterName.ToLower().Equals("id"))
				{
					selectText.Append("[").Append(param.ParameterName).Append("],");
					valuesText.Append("@").Append(param.ParameterName).Append(",");
				}
			}
			selectText = selectText.Remove(selectText.Length - 1, 1);
			valuesText = valuesText.Remove(valuesText.Length - 1, 1);

			//Insert
			string strSql = "INSERT INTO " + table + " (" + selectText.ToString() + ") VALUES (" + valuesText.ToString() + ");";
			provider.ExecuteNonQuery(strSql, parameters.ToArray());
		}

		/// <summary>
		/// Distinct ascending timestamps of outgoing (sign -1) operations after dateTimeIni and up
		/// to dateTimeEnd, excluding operator 1. The goods join drops operations whose item row is
		/// missing. The choice between UserRealTime and Date follows AppConfiguration.Mode24Hours.
		/// </summary>
		public override List<DateTime> GetProductionDatesForGlobalProduction(DateTime dateTimeIni, DateTime dateTimeEnd)
		{
			if (BusinessDomain.AppConfiguration.Mode24Hours)
			{
				return BusinessDomain.DataAccessProvider.ExecuteList<DateTime>(@"SELECT o.UserRealTime FROM operations o 
                    INNER JOIN goods g ON g.ID = o.GoodID
                    WHERE o.sign = -1 AND o.UserRealTime > @dateini AND o.UserRealTime <= @dateend and o.operatorid <> 1
                    GROUP BY o.UserRealTime
                     ORDER BY o.UserRealTime",
					new DbParam("dateini", dateTimeIni),
					new DbParam("dateend", dateTimeEnd));
			}
			else
			{
				return BusinessDomain.DataAccessProvider.ExecuteList<DateTime>(@"SELECT o.Date FROM operations o 
                    INNER JOIN goods g ON g.ID = o.GoodID
                    WHERE o.sign = -1 AND o.Date > @dateini AND o.Date <= @dateend and o.operatorid <> 1
                    GROUP BY o.Date
                     ORDER BY o.Date",
				new DbParam("dateini", dateTimeIni),
				new DbParam("dateend", dateTimeEnd));
			}
		}

		/// <summary>
		/// Documents
		/// </summary>

		// Purchase order
		public override LazyListModel<T> GetAllPurchaseOrders<T>(DataQuery dataQuery)
		{
			// Same per-document grouping and MIN-based user columns as the offer list, filtered on
			// PurchaseOrder; the user joins are INNER, so rows without a matching operator or user
			// are left out.
			string sql = $@"
				SELECT operations.OperType AS OperationType, operations.Acct AS OperationNumber, operations.ObjectID AS OperationLocationId, operations.OperatorID AS OperationOperatorId, min(operations.UserID) AS OperationUserId, operations.Date AS OperationDate, operations.Sign AS OperationDetailSign, 
                    objects.Name AS { fieldsTable.GetFieldAlias(DataField.LocationDescription) }, objects.Name2 AS { fieldsTable.GetFieldAlias(DataField.LocationDescription2) }, objects.Code AS { fieldsTable.GetFieldAlias(DataField.LocationDescription3) },
					user1.Name AS { fieldsTable.GetFieldAlias(DataField.OperatorDescription) }, user1.Name2 AS { fieldsTable.GetFieldAlias(DataField.OperatorDescription2) }, min(user2.Name) AS { fieldsTable.GetFieldAlias(DataField.UserDescription) }, min(user2.Name2) AS { fieldsTable.GetFieldAlias(DataField.UserDescription2) }
				FROM (((operations INNER JOIN objects ON operations.ObjectID = objects.ID)
					INNER JOIN users AS user1 ON operations.OperatorID = user1.ID)
					INNER JOIN users AS user2 ON operations.UserID = user2.ID)
				WHERE operations.OperType = {(int)OperationType.PurchaseOrder}
                GROUP BY operations.Acct, operations.OperType, operations.ObjectID,  operations.OperatorID, operations.Date, operations.Sign, objects.Name, objects.Name2, objects.Code, user1.Name, user1.Name2  ";
            return provider.ExecuteDataQuery<T>(dataQuery, sql);
		}

		// Purchase returns
		public override LazyListModel<T> GetAllPurchaseReturns<T>(DataQuery dataQuery)
		{
			// Like the other document lists, but it also groups and joins on partner, so returns
			// with PartnerID 0 or a missing partner row are excluded, and the partner code is
			// returned as well.
			string sql = $@"
				SELECT operations.OperType AS OperationType, operations.Acct AS OperationNumber, operations.ObjectID AS OperationLocationId, operations.PartnerID AS OperationPartnerId, operations.OperatorID AS OperationOperatorId, min(operations.UserID) AS OperationUserId, operations.Date AS OperationDate, operations.Sign AS OperationDetailSign, 
                    objects.Name AS { fieldsTable.GetFieldAlias(DataField.LocationDescription) }, objects.Name2 AS { fieldsTable.GetFieldAlias(DataField.LocationDescription2) }, objects.Code AS { fieldsTable.GetFieldAlias(DataField.LocationDescription3) },
					partners.Company AS { fieldsTable.GetFieldAlias(DataField.PartnerDescription) }, partners.Company2 AS { fieldsTable.GetFieldAlias(DataField.PartnerDescription2) }, partners.Code AS { fieldsTable.GetFieldAlias(DataField.PartnerCode) },
					user1.Name AS { fieldsTable.GetFieldAlias(DataField.OperatorDescription) }, user1.Name2 AS { fieldsTable.GetFieldAlias(DataField.OperatorDescription2) }, min(user2.Name) AS { fieldsTable.GetFieldAlias(DataField.UserDescription) }, min(user2.Name2) AS { fieldsTable.GetFieldAlias(DataField.UserDescription2) }
				FROM ((((operations INNER JOIN objects ON operations.ObjectID = objects.ID)
					INNER JOIN partners ON operations.PartnerID = partners.ID)
					INNER JOIN users AS user1 ON operations.OperatorID = user1.ID)
					INNER JOIN users AS user2 ON operations.UserID = user2.ID)
				WHERE operations.OperType = {(int)OperationType.PurchaseReturn} AND operations.PartnerID <> 0
                GROUP BY operations.Acct, operations.OperType, operations.ObjectID, operations.PartnerID, operations.OperatorID, operations.Date, operations.Sign, objects.Name, objects.Name2, objects.Code, partners.Company, partners.Company2, partners.Code, user1.Name, user1.Name2  ";
            return provider.ExecuteDataQuery<T>(dataQuery, sql);
		}

		// Sales order
		public override LazyListModel<T> GetAllSalesOrders<T>(DataQuery dataQuery)
		{
			// Sales order list built the same way as the purchase order list, differing only in
			// the operation type filter.
			string sql = $@"
				SELECT operations.OperType AS OperationType, operations.Acct AS OperationNumber, operations.ObjectID AS OperationLocationId, operations.OperatorID AS OperationOperatorId, min(operations.UserID) AS OperationUserId, operations.Date AS OperationDate, operations.Sign AS OperationDetailSign, 
                    objects.Name AS { fieldsTable.GetFieldAlias(DataField.LocationDescription) }, objects.Name2 AS { fieldsTable.GetFieldAlias(DataField.LocationDescription2) }, objects.Code AS { fieldsTable.GetFieldAlias(DataField.LocationDescription3) },
					user1.Name AS { fieldsTable.GetFieldAlias(DataField.OperatorDescription) }, user1.Name2 AS { fieldsTable.GetFieldAlias(DataField.OperatorDescription2) }, min(user2.Name) AS { fieldsTable.GetFieldAlias(DataField.UserDescription) }, min(user2.Name2) AS { fieldsTable.GetFieldAlias(DataField.UserDescription2) }
				FROM (((operations INNER JOIN objects ON operations.ObjectID = objects.ID)
					INNER JOIN users AS user1 ON operations.OperatorID = user1.ID)
					INNER JOIN users AS user2 ON operations.UserID = user2.ID)
				WHERE operations.OperType = {(int)OperationType.SalesOrder}
                GROUP BY operations.Acct, operations.OperType, operations.ObjectID,  operations.OperatorID, operations.Date, operations.Sign, objects.Name, objects.Name2, objects.Code, user1.Name, user1.Name2  ";
            return provider.ExecuteDataQuery<T>(dataQuery, sql);
		}

		// Sales returns
		public override LazyListModel<T> GetAllSaleReturns<T>(DataQuery dataQuery)
		{
			// Sale return list with partner columns; the INNER JOIN on partners and PartnerID <> 0
			// limit it to returns tied to an existing partner.
			string sql = $@"
				SELECT operations.OperType AS OperationType, operations.Acct AS OperationNumber, operations.ObjectID AS OperationLocationId, operations.PartnerID AS OperationPartnerId, operations.OperatorID AS OperationOperatorId, min(operations.UserID) AS OperationUserId, operations.Date AS OperationDate, operations.Sign AS OperationDetailSign, 
                    objects.Name AS { fieldsTable.GetFieldAlias(DataField.LocationDescription) }, objects.Name2 AS { fieldsTable.GetFieldAlias(DataField.LocationDescription2) }, objects.Code AS { fieldsTable.GetFieldAlias(DataField.LocationDescription3) },
					partners.Company AS { fieldsTable.GetFieldAlias(DataField.PartnerDescription) }, partners.Company2 AS { fieldsTable.GetFieldAlias(DataField.PartnerDescription2) }, partners.Code AS { fieldsTable.GetFieldAlias(DataField.PartnerCode) },
					user1.Name AS { fieldsTable.GetFieldAlias(DataField.OperatorDescription) }, user1.Name2 AS { fieldsTable.GetFieldAlias(DataField.OperatorDescription2) }, min(user2.Name) AS { fieldsTable.GetFieldAlias(DataField.UserDescription) }, min(user2.Name2) AS { fieldsTable.GetFieldAlias(DataField.UserDescription2) }
				FROM ((((operations INNER JOIN objects ON operations.ObjectID = objects.ID)
					INNER JOIN partners ON operations.PartnerID = partners.ID)
					INNER JOIN users AS user1 ON operations.OperatorID = user1.ID)
					INNER JOIN users AS user2 ON operations.UserID = user2.ID)
				WHERE operations.OperType = {(int)OperationType.SaleReturn} AND operations.PartnerID <> 0
                GROUP BY operations.Acct, operations.OperType, operations.ObjectID, operations.PartnerID, operations.OperatorID, operations.Date, operations.Sign, objects.Name, objects.Name2, objects.Code, partners.Company, partners.Company2, partners.Code, user1.Name, user1.Name2  ";
            return provider.ExecuteDataQuery<T>(dataQuery, sql);
		}

		// Transfer order
		public override LazyListModel<T> GetAllTransferOrders<T>(DataQuery dataQuery)
		{
			// Transfer order list built the same way as the purchase order list, filtered on
			// TransferOrder.
			string sql = $@"
				SELECT operations.OperType AS OperationType, operations.Acct AS OperationNumber, operations.ObjectID AS OperationLocationId, operations.OperatorID AS OperationOperatorId, min(operations.UserID) AS OperationUserId, operations.Date AS OperationDate, operations.Sign AS OperationDetailSign, 
                    objects.Name AS { fieldsTable.GetFieldAlias(DataField.LocationDescription) }, objects.Name2 AS { fieldsTable.GetFieldAlias(DataField.LocationDescription2) }, objects.Code AS { fieldsTable.GetFieldAlias(DataField.LocationDescription3) },
					user1.Name AS { fieldsTable.GetFieldAlias(DataField.OperatorDescription) }, user1.Name2 AS { fieldsTable.GetFieldAlias(DataField.OperatorDescription2) }, min(user2.Name) AS { fieldsTable.GetFieldAlias(DataField.UserDescription) }, min(user2.Name2) AS { fieldsTable.GetFieldAlias(DataField.UserDescription2) }
				FROM (((operations INNER JOIN objects ON operations.ObjectID = objects.ID)
					INNER JOIN users AS user1 ON operations.OperatorID = user1.ID)
					INNER JOIN users AS user2 ON operations.UserID = user2.ID)
				WHERE operations.OperType = {(int)OperationType.TransferOrder}
                GROUP BY operations.Acct, operations.OperType, operations.ObjectID,  operations.OperatorID, operations.Date, operations.Sign, objects.Name, objects.Name2, objects.Code, user1.Name, user1.Name2  ";
            return provider.ExecuteDataQuery<T>(dataQuery, sql);
		}

		public override void AddUpdateTransformation(object transformationObject)
		{
			// Get the SqlHelper
			SqlHelper sqlHelper = provider.GetSqlHelper();

			// Register the object
			sqlHelper.AddObject(transformationObject);
			sqlHelper.TimeStamps.Add(new DbField("UserRealTime"));

			// Update the item fields
			if (provider.ExecuteScalar<long>("select count(*) from transformations where ID = @ID", sqlHelper.Parameters) == 1)
			{
				if (provider.ExecuteNonQuery("update transformations " + sqlHelper.GetSetStatement("transformations.ID") + " where ID=@ID", sqlHelper.Parameters) != 1)
				{
					throw new Exception(Translator.GetString("An error occurred while save the transformation"));
				}
			}
			else
			{
				if (provider.ExecuteNonQuery("insert into transformations " + sqlHelper.GetColumnsAndValuesStatement("transformations.ID"), sqlHelper.Parameters) != 1)
				{
					throw new Exception(Translator.GetString("An error occurred while save the transformation"));
				}

				// Get the new identity value
				var id = provider.GetLastAutoId();

				// Update the ID field in the object
				sqlHelper.SetObjectValue(DataField.TransformationId, id);
			}
		}

		// Write-off
		public override LazyListModel<T> GetAllWriteOff<T>(DataQuery dataQuery)
		{
			// Write-off list built the same way as the purchase order list, one row per write-off
			// document, filtered on WriteOff.
			string sql = $@"
				SELECT operations.OperType AS OperationType, operations.Acct AS OperationNumber, operations.ObjectID AS OperationLocationId, operations.OperatorID AS OperationOperatorId, min(operations.UserID) AS OperationUserId, operations.Date AS OperationDate, operations.Sign AS OperationDetailSign, 
                    objects.Name AS { fieldsTable.GetFieldAlias(DataField.LocationDescription) }, objects.Name2 AS { fieldsTable.GetFieldAlias(DataField.LocationDescription2) }, objects.Code AS { fieldsTable.GetFieldAlias(DataField.LocationDescription3) },
					user1.Name AS { fieldsTable.GetFieldAlias(DataField.OperatorDescription) }, user1.Name2 AS { fieldsTable.GetFieldAlias(DataField.OperatorDescription2) }, min(user2.Name) AS { fieldsTable.GetFieldAlias(DataField.UserDescription) }, min(user2.Name2) AS { fieldsTable.GetFieldAlias(DataField.UserDescription2) }
				FROM (((operations INNER JOIN objects ON operations.ObjectID = objects.ID)
					INNER JOIN users AS user1 ON operations.OperatorID = user1.ID)
					INNER JOIN users AS user2 ON operations.UserID = user2.ID)
				WHERE operations.OperType = {(int)OperationType.WriteOff}
                GROUP BY operations.Acct, operations.OperType, operations.ObjectID,  operations.OperatorID, operations.Date, operations.Sign, objects.Name, objects.Name2, objects.Code, user1.Name, user1.Name2  ";
            return provider.ExecuteDataQuery<T>(dataQuery, sql);
		}
	}
}
