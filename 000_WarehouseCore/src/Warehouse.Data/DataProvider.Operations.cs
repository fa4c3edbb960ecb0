using System.Globalization;
using System.Text.RegularExpressions;
using Warehouse.Business;
using Warehouse.Business.Operations;
using Warehouse.Data.Model;

namespace Warehouse.Data
{
    /// <summary>How operations are kept: one operations row per line, and the stock they move in the store table.</summary>
    public abstract partial class DataProvider
    {
        public ItemsManagementType GetItemsManagementType() => BusinessDomain.AppConfiguration.ItemsManagementType;

        /// <summary>The SQL of a line's total at its sale price, VAT included.</summary>
        public string GetOperationDetailTotalOut(DataQuery dataQuery)
        {
            var total = (dataQuery?.VATIsIncluded ?? true) ? "(operations.PriceOut * operations.Qtty)" : "((operations.PriceOut + operations.VATOut) * operations.Qtty)";
            return dataQuery != null && dataQuery.RoundPrices ? "ROUND(" + total + ", " + dataQuery.CurrencyPrecission + ")" : total;
        }

        /// <summary>The SQL of a line's VAT at its sale price.</summary>
        public string GetOperationDetailVatOutSum(DataQuery dataQuery) => "(operations.VATOut * operations.Qtty)";

        /// <summary>The lot columns of a report (with their trailing comma) when items are managed by lots, else nothing.</summary>
        public string GetReportLotSelect(DataQuery dataQuery) => BusinessDomain.AppConfiguration.ItemsManagementUseLots
            ? "lots.SerialNo AS " + FieldsTable.GetFieldAlias(DataField.LotSerialNo) + ", lots.EndDate AS " + FieldsTable.GetFieldAlias(DataField.LotEndDate) +
              ", lots.ProductionDate AS " + FieldsTable.GetFieldAlias(DataField.LotProductionDate) + ", lots.Location AS " + FieldsTable.GetFieldAlias(DataField.LotLocation) + ","
            : string.Empty;

        public string GetReportLotJoin(DataQuery dataQuery) =>
            BusinessDomain.AppConfiguration.ItemsManagementUseLots ? " LEFT JOIN lots ON operations.LotID = lots.ID" : string.Empty;

        static string AbbreviationOf(OperationType type) =>
            OperationAbbreviations.TryGetValue(type, out var abbreviation) ? abbreviation : "T" + (int)type + "-";

        /// <summary>
        /// The next number of an operation type: one past the highest of the numbers used and the one
        /// kept in nextacct (as the type's abbreviation and the number). Per location when documents
        /// are numbered per location.
        /// </summary>
        public long CreateNewOperationId(OperationType type, long locationId)
        {
            var perLocation = BusinessDomain.AppConfiguration.DocumentNumbersPerLocation;
            var abbreviation = AbbreviationOf(type) + (perLocation ? locationId + "-" : string.Empty);
            using var transaction = new DbTransaction(this);
            var used = ExecuteScalar<long>("SELECT MAX(Acct) FROM operations WHERE OperType = @type" + (perLocation ? " AND ObjectID = @location" : string.Empty),
                new DbParam("type", type), new DbParam("location", locationId));
            var pattern = new Regex("^" + Regex.Escape(abbreviation) + "([0-9]+)$");
            var kept = ExecuteList<string>("SELECT NextAcct FROM nextacct WHERE NextAcct LIKE @prefix", new DbParam("prefix", abbreviation + "%"))
                .Select(text => pattern.Match(text))
                .Where(m => m.Success)
                .Select(m => long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture))
                .DefaultIfEmpty(0)
                .Max();
            var next = Math.Max(used, kept) + 1;
            ExecuteNonQuery("DELETE FROM nextacct WHERE NextAcct LIKE @prefix", new DbParam("prefix", abbreviation + "%"));
            ExecuteNonQuery("INSERT INTO nextacct (NextAcct, OperType, ObjectID, Acct) VALUES (@text, @type, @location, @acct)",
                new DbParam("text", abbreviation + next), new DbParam("type", type), new DbParam("location", perLocation ? locationId : 0), new DbParam("acct", next));
            transaction.Complete();
            return next;
        }

        static IEnumerable<(string Column, object Value)> OperationColumns(Operation operation, OperationDetail detail, long locationId) => new (string, object)[]
        {
            ("OperType", operation.OperationType), ("Acct", operation.Id), ("GoodID", detail.ItemId), ("PartnerID", operation.PartnerId),
            ("ObjectID", locationId), ("OperatorID", operation.UserId), ("UserID", operation.LoggedUserId), ("Qtty", detail.Quantity),
            ("Sign", detail.Sign), ("PriceIn", detail.PriceIn), ("PriceOut", detail.PriceOut), ("VATIn", detail.VATIn), ("VATOut", detail.VATOut),
            ("Discount", detail.Discount), ("Date", operation.Date), ("Lot", detail.Lot ?? "NA"), ("LotID", detail.LotId), ("Note", operation.Note ?? string.Empty),
            ("DetailNote", detail.Note ?? string.Empty), ("SrcDocID", detail.ReferenceDocumentId != 0 ? detail.ReferenceDocumentId : operation.ReferenceDocumentId),
            ("UserRealTime", operation.TimeStamp == DateTime.MinValue ? BusinessDomain.Now : operation.TimeStamp), ("ShiftID", operation.ShiftId)
        };

        /// <summary>
        /// Saves one line of an operation: a new line is inserted, a saved one is updated through
        /// <paramref name="updateClause"/> (a format taking the SET part) or, with no quantity, deleted through
        /// <paramref name="deleteClause"/>. The stock of the location (of <paramref name="childLocationId"/> when it is
        /// above 0) moves by the line's sign. Without <paramref name="allowNegativeQuantity"/> a line may not take the
        /// stock below zero. For an incoming line, <paramref name="priceOutField"/> = OperationDetailPriceOut
        /// keeps the line's purchase price as the stock's price and in the price history; any other field updates no price.
        /// </summary>
        public void AddUpdateDetail(object operation, object detail, bool allowNegativeQuantity, ItemsManagementType itemsManagementType, DataField priceOutField,
            long childLocationId, string updateClause, string deleteClause)
        {
            var op = (Operation)operation;
            var line = (OperationDetail)detail;
            var location = childLocationId > 0 ? childLocationId : op.LocationId;
            using var transaction = new DbTransaction(this);

            if (line.DetailId > 0)
            {
                var old = ExecuteObject<ObjectsContainer<long, long, long, double, int>>(
                    "SELECT GoodID AS Value1, ObjectID AS Value2, LotID AS Value3, Qtty AS Value4, Sign AS Value5 FROM operations WHERE ID = @ID", new DbParam("ID", line.DetailId));
                if (old != null)
                    MoveStock(old.Value1, old.Value2, old.Value3, -old.Value4 * old.Value5, line.PriceIn, false);

                if (Number.IsZero(line.Quantity))
                {
                    ExecuteNonQuery(deleteClause, new DbParam("ID", line.DetailId));
                    transaction.Complete();
                    return;
                }

                var columns = OperationColumns(op, line, location).ToList();
                var parameters = columns.Select((c, i) => new DbParam("p" + i, ToDbValue(c.Value))).Append(new DbParam("ID", line.DetailId)).ToArray();
                ExecuteNonQuery(string.Format(updateClause, "SET " + string.Join(", ", columns.Select((c, i) => QuoteName(c.Column) + " = @p" + i))), parameters);
            }
            else
            {
                if (Number.IsZero(line.Quantity))
                {
                    transaction.Complete();
                    return;
                }
                line.DetailId = Insert("operations", OperationColumns(op, line, location));
            }

            var keepPrice = line.Sign > 0 && priceOutField == DataField.OperationDetailPriceOut && line.PriceIn > 0;
            MoveStock(line.ItemId, location, line.LotId, line.Quantity * line.Sign, line.PriceIn, keepPrice);
            if (keepPrice)
                SavePriceInItemHistory(itemsManagementType == ItemsManagementType.PriceInByLocation || itemsManagementType == ItemsManagementType.AvgCostBusinessSite ? location : 0,
                    line.ItemId, op.Date, line.PriceIn);

            if (!allowNegativeQuantity && line.Sign < 0 &&
                ExecuteScalar<double>("SELECT SUM(Qtty) FROM store WHERE GoodID = @item AND ObjectID = @location", new DbParam("item", line.ItemId), new DbParam("location", location)) < -Number.Epsilon)
                throw new InvalidOperationException(string.Format(Translator.GetString("There is not enough of \"{0}\" in stock."), line.ItemName));

            transaction.Complete();
        }

        /// <summary>Adds the quantity to the stock of the item in the location and lot (a row is made when there is none).</summary>
        void MoveStock(long itemId, long locationId, long lotId, double quantity, double price, bool keepPrice)
        {
            if (Number.IsZero(quantity) && !keepPrice)
                return;
            var parameters = new[] { new DbParam("item", itemId), new DbParam("location", locationId), new DbParam("lot", lotId <= 0 ? 1 : lotId), new DbParam("qtty", quantity), new DbParam("price", price) };
            var changed = ExecuteNonQuery("UPDATE store SET Qtty = Qtty + @qtty" + (keepPrice ? ", Price = @price" : string.Empty) +
                                          " WHERE GoodID = @item AND ObjectID = @location AND LotID = @lot", parameters);
            if (changed == 0)
                ExecuteNonQuery("INSERT INTO store (ObjectID, GoodID, Qtty, Price, Lot, LotID) VALUES (@location, @item, @qtty, @price, 'NA', @lot)", parameters);
        }

        /// <summary>Deletes an operation (its lines, payments and invoice) and gives its stock back.</summary>
        public void DeleteOperationId(OperationType type, long id)
        {
            using var transaction = new DbTransaction(this);
            var parameters = new[] { new DbParam("acct", id), new DbParam("type", type) };
            foreach (var row in ExecuteList<ObjectsContainer<long, long, long, double, int>>(
                         "SELECT GoodID AS Value1, ObjectID AS Value2, LotID AS Value3, Qtty AS Value4, Sign AS Value5 FROM operations WHERE Acct = @acct AND OperType = @type", parameters))
                MoveStock(row.Value1, row.Value2, row.Value3, -row.Value4 * row.Value5, 0, false);
            ExecuteNonQuery("DELETE FROM operations WHERE Acct = @acct AND OperType = @type", parameters);
            ExecuteNonQuery("DELETE FROM payments WHERE Acct = @acct AND OperType = @type", parameters);
            ExecuteNonQuery("DELETE FROM documents WHERE Acct = @acct AND OperType = @type", parameters);
            transaction.Complete();
        }

        string OperationHeaderSql(string condition) =>
            "SELECT " + OperationDefaultAliases + ", partners.Company AS PartnerName FROM operations LEFT JOIN partners ON partners.ID = operations.PartnerID " +
            "WHERE operations.OperType = @type AND " + condition + " ORDER BY operations.ID LIMIT 1";

        /// <summary>The operation of that type and number, with its partner's name; its lines are read by the operation.</summary>
        public T GetOperationWithPartnerById<T>(OperationType type, long id) =>
            ExecuteObject<T>(OperationHeaderSql("operations.Acct = @acct"), new DbParam("type", type), new DbParam("acct", id));

        /// <summary>The operation of that type on hold (number 0) for the partner at the location.</summary>
        public T GetPendingOperationWithPartner<T>(OperationType type, long partnerId, long locationId)
        {
            var operation = ExecuteObject<T>(OperationHeaderSql("operations.Acct = 0 AND operations.PartnerID = @partner AND operations.ObjectID = @location"),
                new DbParam("type", type), new DbParam("partner", partnerId), new DbParam("location", locationId));
            (operation as Operation)?.SetPending();
            return operation;
        }

        public T GetPendingOperation<T>(OperationType type, long partnerId, long locationId) => GetPendingOperationWithPartner<T>(type, partnerId, locationId);

        /// <summary>The lines of the operation, with their items' names, codes, groups, units and VAT groups.</summary>
        public List<T> GetOperationDetails<T>(OperationType type, long id) =>
            ExecuteList<T>("SELECT operations.ID AS DetailId, operations.GoodID AS ItemId, goods.Name AS ItemName, goods.Code AS ItemCode, goods.GroupID AS ItemGroupId, " +
                           "goods.Measure1 AS MUnit, goods.TaxGroup AS VatGroupId, operations.Qtty AS Quantity, operations.Sign AS Sign, operations.PriceIn AS PriceIn, " +
                           "operations.PriceIn AS PriceInDB, operations.PriceOut AS PriceOut, operations.VATIn AS VATIn, operations.VATOut AS VATOut, operations.Discount AS Discount, " +
                           "operations.Lot AS Lot, operations.LotID AS LotId, operations.DetailNote AS Note, operations.SrcDocID AS ReferenceDocumentId, operations.UserRealTime AS TimeStamp " +
                           "FROM operations LEFT JOIN goods ON goods.ID = operations.GoodID WHERE operations.Acct = @acct AND operations.OperType = @type ORDER BY operations.ID",
                new DbParam("acct", id), new DbParam("type", type));

        /// <summary>Records the purchase price of the item from that moment (location 0: for every location).</summary>
        public void SavePriceInItemHistory(long locationId, long itemId, DateTime date, double priceIn) =>
            ExecuteNonQuery("INSERT INTO goodsobjectspricein (ObjectID, GoodID, DateTime, PriceIn) VALUES (@location, @item, @date, @price)",
                new DbParam("location", locationId), new DbParam("item", itemId), new DbParam("date", date), new DbParam("price", priceIn));

        public void SavePriceInItem(long itemId, double priceIn) =>
            ExecuteNonQuery("UPDATE goods SET PriceIn = @price WHERE ID = @item", new DbParam("item", itemId), new DbParam("price", priceIn));

        /// <summary>
        /// The stock of the item at the location at that moment (Value1) and its purchase price then
        /// (Value2: the price history, else the stock's price, else the item's). Never null.
        /// </summary>
        public ObjectsContainer<double, double> GetAvailabilityAndPriceInAtDate(long itemId, long locationId, DateTime date, bool byLot, long lotId)
        {
            var column = BusinessDomain.AppConfiguration.Mode24Hours ? "UserRealTime" : "Date";
            var lot = byLot ? " AND LotID = @lot" : string.Empty;
            var parameters = new[] { new DbParam("item", itemId), new DbParam("location", locationId), new DbParam("date", date), new DbParam("lot", lotId) };
            var now = ExecuteScalar<double>("SELECT SUM(Qtty) FROM store WHERE GoodID = @item AND ObjectID = @location" + lot, parameters);
            var since = ExecuteScalar<double>("SELECT SUM(Qtty * Sign) FROM operations WHERE GoodID = @item AND ObjectID = @location AND " + column + " > @date" + lot, parameters);
            var price = ExecuteList<double>("SELECT PriceIn FROM goodsobjectspricein WHERE GoodID = @item AND (ObjectID = @location OR ObjectID = 0) AND DateTime <= @date ORDER BY DateTime DESC, ID DESC LIMIT 1", parameters);
            var priceIn = price.Count > 0 ? price[0] : ExecuteScalar<double>("SELECT IFNULL(MAX(Price), 0) FROM store WHERE GoodID = @item AND ObjectID = @location" + lot, parameters);
            if (Number.IsZero(priceIn))
                priceIn = ExecuteScalar<double>("SELECT PriceIn FROM goods WHERE ID = @item", parameters);
            return new ObjectsContainer<double, double>(now - since, priceIn);
        }

        public T GetLocationByCode<T>(string code) =>
            ExecuteObject<T>("SELECT * FROM objects WHERE Code = @code ORDER BY Deleted <> 0, ID", new DbParam("code", code ?? string.Empty));

        /// <summary>True when the location has an operation of that type whose source document is that number (that day, by that user).</summary>
        public bool OperationExistSrcDocId(long locationId, long acct, int type) => OperationExistSrcDocId(locationId, acct, type, null, null);

        public bool OperationExistSrcDocId(long locationId, long acct, int type, DateTime day) => OperationExistSrcDocId(locationId, acct, type, day, null);

        public bool OperationExistSrcDocId(long locationId, long acct, int type, DateTime day, long userId) => OperationExistSrcDocId(locationId, acct, type, (DateTime?)day, userId);

        bool OperationExistSrcDocId(long locationId, long acct, int type, DateTime? day, long? userId) =>
            ExecuteScalar<long>("SELECT COUNT(*) FROM operations WHERE ObjectID = @location AND SrcDocID = @acct AND OperType = @type" +
                                (day.HasValue ? " AND Date >= @from AND Date < @to" : string.Empty) + (userId.HasValue ? " AND OperatorID = @user" : string.Empty),
                new DbParam("location", locationId), new DbParam("acct", acct), new DbParam("type", type),
                new DbParam("from", day?.Date), new DbParam("to", day?.Date.AddDays(1)), new DbParam("user", userId)) > 0;

        /// <summary>When the operations of that source document were issued that day.</summary>
        public IEnumerable<DateTime> GetSrcDocIssueTimes(long locationId, long acct, int type, DateTime day) =>
            ExecuteList<DateTime>("SELECT DISTINCT UserRealTime FROM operations WHERE ObjectID = @location AND SrcDocID = @acct AND OperType = @type AND Date >= @from AND Date < @to",
                new DbParam("location", locationId), new DbParam("acct", acct), new DbParam("type", type), new DbParam("from", day.Date), new DbParam("to", day.Date.AddDays(1)));

        /// <summary>True when an operation of the last days carries that note.</summary>
        public bool OperationNoteExistsInLastDays(string note, int days) =>
            ExecuteScalar<long>("SELECT COUNT(*) FROM operations WHERE Note = @note AND Date >= @from",
                new DbParam("note", note ?? string.Empty), new DbParam("from", BusinessDomain.Today.AddDays(-days))) > 0;
    }
}
