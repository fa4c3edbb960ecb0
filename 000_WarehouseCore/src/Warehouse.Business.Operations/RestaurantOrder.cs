using Warehouse.Business.Entities;
using Warehouse.Data;
using Warehouse.Data.Model;

namespace Warehouse.Business.Operations
{
    /// <summary>
    /// What is laid on a restaurant table (its location) for a partner and a waiter: lines that do
    /// not move stock until they are charged as a sale. Each round sent to the kitchen is saved with
    /// its time; the rounds of a table share one order number.
    /// </summary>
    public class RestaurantOrder : Operation<RestaurantOrderDetail>
    {
        public RestaurantOrder()
        {
            operationType = OperationType.RestaurantOrder;
        }

        protected override bool HasPayments => false;

        public void CommitChanges() => CommitChanges(false, false, null, false);

        /// <summary>
        /// Saves the order's lines: new ones are added, changed ones updated, lines with no quantity
        /// removed. The order takes the number of the table's open order (a new one when it has none).
        /// With <paramref name="checkAvailability"/> a line may not ask for more than the stock of
        /// <paramref name="mainAvailabilityLocation"/> (the table's own location when null) holds.
        /// The log gets the changed lines with <paramref name="logChanges"/>, the new ones with <paramref name="logNewDetailChanges"/>.
        /// </summary>
        public void CommitChanges(bool logChanges, bool logNewDetailChanges, long? mainAvailabilityLocation, bool checkAvailability)
        {
            var provider = BusinessDomain.DataAccessProvider;
            using var transaction = new DbTransaction(provider);
            if (id <= 0)
                id = OpenOrderId() ?? CreateNewId();
            EnsureTimeStamp();
            if (checkAvailability)
            {
                foreach (var line in details.Where(d => d.Quantity > 0))
                {
                    var stock = Item.GetAvailability(line.ItemId, mainAvailabilityLocation ?? locationId);
                    if (stock < line.Quantity)
                        throw new InvalidOperationException(string.Format(Translator.GetString("There is not enough of \"{0}\" in stock."), line.ItemName));
                }
            }
            foreach (var line in details)
            {
                if (line.TimeStamp == DateTime.MinValue)
                    line.TimeStamp = TimeStamp;
                if (logNewDetailChanges && line.DetailId <= 0 || logChanges && line.DetailId > 0 && line.IsDirty)
                    ApplicationLogEntry.AddNew(string.Format(Translator.GetString("Order No.{0}: {1} x {2}"), id, line.ItemName, Quantity.ToString(line.Quantity)), UserId, "restaurant");
                SaveLine(this, line, true);
                line.IsDirty = false;
            }
            RemoveAllEmptyDetails();
            SetCommitted();
            transaction.Complete();
        }

        /// <summary>The number of the order already open on this table for this partner and waiter.</summary>
        long? OpenOrderId()
        {
            var found = BusinessDomain.DataAccessProvider.ExecuteScalar<long>(
                "SELECT MIN(Acct) FROM operations WHERE OperType = @type AND ObjectID = @table AND PartnerID = @partner AND OperatorID = @user AND Acct > 0",
                new DbParam("type", OperationType.RestaurantOrder), new DbParam("table", locationId), new DbParam("partner", PartnerId), new DbParam("user", UserId));
            return found > 0 ? found : null;
        }

        /// <summary>
        /// Joins the orders open on this table for this partner and waiter under one number, the
        /// lowest, and takes it. With <paramref name="reloadDetails"/> the order reads its lines again.
        /// </summary>
        public void RefreshRestaurantOrderId(bool reloadDetails)
        {
            var open = OpenOrderId();
            if (open == null)
                return;
            BusinessDomain.DataAccessProvider.ExecuteNonQuery(
                "UPDATE operations SET Acct = @acct WHERE OperType = @type AND ObjectID = @table AND PartnerID = @partner AND OperatorID = @user AND Acct > 0",
                new DbParam("acct", open.Value), new DbParam("type", OperationType.RestaurantOrder), new DbParam("table", locationId),
                new DbParam("partner", PartnerId), new DbParam("user", UserId));
            id = open.Value;
            if (reloadDetails)
                LoadDetails();
        }

        /// <summary>A sale of the order's lines (only the ones not saved yet, with <paramref name="skipOldDetails"/>).</summary>
        public Sale CreateSale(bool skipOldDetails)
        {
            var sale = new Sale
            {
                LocationId = locationId, PartnerId = PartnerId, UserId = UserId, LoggedUserId = LoggedUserId,
                Date = date, TimeStamp = TimeStamp, Note = note
            };
            foreach (var line in details.Where(d => !skipOldDetails || d.DetailId <= 0))
            {
                var copy = new SaleDetail();
                copy.Populate(line, false);
                sale.Details.Add(copy);
            }
            return sale;
        }

        /// <summary>Takes every line off the order; with <paramref name="deleteSaved"/> the saved ones are deleted from the database too.</summary>
        public void ClearDetails(bool deleteSaved)
        {
            if (deleteSaved && id > 0)
                BusinessDomain.DataAccessProvider.ExecuteNonQuery("DELETE FROM operations WHERE OperType = @type AND Acct = @acct",
                    new DbParam("type", OperationType.RestaurantOrder), new DbParam("acct", id));
            details.Clear();
        }

        /// <summary>The orders on the table, of every partner and waiter.</summary>
        public static LazyListModel<RestaurantOrder> Get(long? location) => Get(location, null, null, null, null);

        public static LazyListModel<RestaurantOrder> Get(long? location, long? partner, long? user) => Get(location, partner, user, null, null);

        /// <summary>The orders open on the table (any when null) for the partner and waiter (any when null), dated in the period; each with its lines.</summary>
        public static LazyListModel<RestaurantOrder> Get(long? location, long? partner, long? user, DateTime? from, DateTime? to)
        {
            var provider = BusinessDomain.DataAccessProvider;
            return new LazyListModel<RestaurantOrder>(() =>
            {
                var orders = provider.ExecuteList<RestaurantOrder>(
                    "SELECT " + provider.OperationDefaultAliases + " FROM operations WHERE OperType = @type AND Acct > 0" +
                    " AND (@location IS NULL OR ObjectID = @location) AND (@partner IS NULL OR PartnerID = @partner) AND (@user IS NULL OR OperatorID = @user)" +
                    " AND (@from IS NULL OR Date >= @from) AND (@to IS NULL OR Date <= @to) GROUP BY Acct ORDER BY Acct",
                    new DbParam("type", OperationType.RestaurantOrder), new DbParam("location", location), new DbParam("partner", partner),
                    new DbParam("user", user), new DbParam("from", from), new DbParam("to", to));
                foreach (var order in orders)
                    order.LoadDetails();
                return orders;
            });
        }
    }

    /// <summary>A line of a table's order: sold later, so it moves no stock.</summary>
    public class RestaurantOrderDetail : SaleDetail
    {
        public RestaurantOrderDetail()
        {
            sign = 0;
        }

        public RestaurantOrderDetail(OperationDetail copy) : this()
        {
            Populate(copy, true);
            sign = 0;
        }
    }
}
