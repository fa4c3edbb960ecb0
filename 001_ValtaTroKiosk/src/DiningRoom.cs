using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;
using Warehouse.Data;
using Warehouse.Data.Model;

namespace ValtaTro.Kiosk;

/// <summary>
/// The table service: a salon's tables and what is laid on each one. A table is a
/// <c>Location</c> that belongs to a salon, and what is laid on it is an ordinary
/// <c>RestaurantOrder</c> whose details carry the movements.
/// </summary>
public static class DiningRoom
{
    /// <summary>The kiosk mark under which the waiter's chosen salon is kept.</summary>
    public const string SalonMark = "restaurant.salon";

    /// <summary>The salons that carry any table, and how many there are.</summary>
    public static IReadOnlyList<Salon> Salones(Location stock)
    {
        var salones = new List<Salon>();
        foreach (LocationsGroup group in LocationsGroup.GetAll())
        {
            // Groups with an id of zero or below are never offered as salons.
            if (group.Id <= 0)
            {
                continue;
            }

            int tables = Tables(group.Id, stock).Count;
            if (tables > 0)
            {
                salones.Add(new Salon(group, tables));
            }
        }

        return salones;
    }

    /// <summary>A salon and how many tables it has.</summary>
    public sealed record Salon(LocationsGroup Group, int Tables);

    /// <summary>The tables of one salon, which never include the stock's own place.</summary>
    public static IReadOnlyList<Location> Tables(long salonId, Location stock)
        => Location.GetAll(salonId)
            .Where(l => !l.Deleted && l.Id != stock.Id)
            .OrderBy(l => l.Name)
            .ToList();

    /// <summary>The salon the waiter chose, on this kiosk (0 = none). The salon is a
    /// work habit, not a fact about the restaurant, so it rides the kiosk marks.</summary>
    public static long SelectedSalon() => KioskMarks.GetLong(SalonMark, 0);

    /// <summary>Remembers, or forgets (0), the salon the waiter is working on.</summary>
    public static void SelectSalon(long groupId) => KioskMarks.Set(SalonMark, groupId);

    /// <summary>
    /// Moves a whole order (every line) or the chosen lines of it, in full, to
    /// another table.
    /// </summary>
    public static int Move(KioskContext context, Location from, Location to, IReadOnlyCollection<long>? detailIds = null)
        => Split(context, from,
                 to, detailIds is null || detailIds.Count == 0
                     ? null
                     : detailIds.Select(id => new SplitPart(id, double.MaxValue)).ToList());

    /// One line of a split: the detail to divide and how many are to go.
    /// MaxValue means all of it, which is how <see cref="Move"/> moves whole
    /// lines.
    public sealed record SplitPart(long DetailId, double Quantity);

    /// <summary>
    /// Throws if either table is missing, if the tables are the same, if the source has no order
    /// for this partner and waiter, or if no line qualifies. Returns the number of lines moved, not
    /// the total quantity.
    /// </summary>
    public static int Split(KioskContext context, Location from, Location to, IReadOnlyList<SplitPart>? parts)
    {
        if (from is null || to is null)
        {
            throw new InvalidOperationException(Translator.GetString("The table it comes from or the one it goes to is missing."));
        }

        if (from.Id == to.Id)
        {
            throw new InvalidOperationException(Translator.GetString("Choose a different table."));
        }

        long partnerId = context.Partner.Id;
        long waiter = context.User.Id;
        RestaurantOrder order;
        // Only the first order for this table, partner and waiter is read. Lines that other
        // waiters laid on the same table stay put.
        using (LazyListModel<RestaurantOrder> orders = RestaurantOrder.Get(from.Id, partnerId, waiter))
        {
            order = orders.FirstOrDefault();
        }

        if (order is null || order.Details.Count == 0)
        {
            throw new InvalidOperationException(string.Format(Translator.GetString("{0} has nothing to move."), from.Name));
        }

        var lines = new List<(RestaurantOrderDetail Line, double Quantity)>();
        if (parts is null || parts.Count == 0)
        {
            // A whole order moves: every line, in full.
            lines.AddRange(order.Details.Select(d => (d, d.Quantity)));
        }
        else
        {
            foreach (SplitPart part in parts)
            {
                // Ids not found on this order are skipped silently. A split that names none of its
                // lines ends in the "no lines" error.
                RestaurantOrderDetail? line = order.Details.FirstOrDefault(d => d.DetailId == part.DetailId);
                if (line is null)
                {
                    continue;
                }

                // The amount is capped at what the line holds, so MaxValue, or any oversized part,
                // moves the line whole. For example, asking for 5 of a line of 3 moves all 3.
                double quantity = Math.Min(part.Quantity, line.Quantity);
                // Parts of zero, negative parts and rounding dust are dropped, not moved as empty
                // lines.
                if (quantity > 1e-7)
                {
                    lines.Add((line, quantity));
                }
            }
        }

        if (lines.Count == 0)
        {
            throw new InvalidOperationException(Translator.GetString("There are no lines chosen to move."));
        }

        DateTime now = BusinessDomain.Now;
        // The landing orders, the reduced lines and their commit back are all or nothing. Complete
        // is reached only if no step throws.
        using (var transaction = new DbTransaction(BusinessDomain.DataAccessProvider))
        {
            // Everything that is to go lands first on the other table, in copies
            // that keep their time stamp: one order per time stamp.
            foreach (var byTimeStamp in lines.GroupBy(m => m.Line.TimeStamp))
            {
                // Lines without a time stamp land under the moment of the move, so they group
                // under one order.
                RestaurantOrder landing = NewOrder(to.Id, partnerId, waiter,
                                                   byTimeStamp.Key == DateTime.MinValue ? now : byTimeStamp.Key);
                foreach ((RestaurantOrderDetail line, double quantity) in byTimeStamp)
                {
                    // The copy is taken while the line still holds its full quantity, because the
                    // quantities come off only after every landing order is committed. Swapping
                    // the two steps would make whole-line copies carry 0.
                    var copy = new RestaurantOrderDetail(line)
                    {
                        DetailId = -1
                    };
                    copy.LotId = line.LotId;
                    // Within 1e-7 of the line's quantity counts as the whole line, so the copy
                    // keeps the original quantity and prices untouched.
                    if (quantity < line.Quantity - 1e-7)
                    {
                        // A part of the line: the copy carries only the part taken.
                        copy.Quantity = quantity;
                        copy.VATEvaluate();
                        copy.PriceEvaluate();
                    }

                    landing.Details.Add(copy);
                }

                landing.CommitChanges();
            }

            // Then the moved quantities come off the lines they left: a line moved
            // in full is put to zero.
            foreach ((RestaurantOrderDetail line, double quantity) in lines)
            {
                // For example, taking 2 from a line of 5 leaves 3, and taking all 5 leaves 0.
                line.Quantity = quantity < line.Quantity - 1e-7 ? line.Quantity - quantity : 0;
                if (line.Quantity > 0)
                {
                    // A part taken from a line: this one keeps what stays.
                    line.VATEvaluate();
                    line.PriceEvaluate();
                }
            }

            // Then the lines are committed back on the table they left, one order
            // per time stamp.
            foreach (var byTimeStamp in lines.GroupBy(m => m.Line.TimeStamp))
            {
                RestaurantOrder remaining = NewOrder(from.Id, partnerId, waiter,
                                                     byTimeStamp.Key == DateTime.MinValue ? now : byTimeStamp.Key);
                foreach ((RestaurantOrderDetail line, double _) in byTimeStamp)
                {
                    remaining.Details.Add(line);
                }

                remaining.CommitChanges();
            }

            transaction.Complete();
        }

        NewOrder(to.Id, partnerId, waiter, now).RefreshRestaurantOrderId(true);

        foreach ((RestaurantOrderDetail line, double quantity) in lines)
        {
            // Log entries are written only after the transaction has completed, one per moved
            // line.
            ApplicationLogEntry.AddNew($"{from.Name} -> {to.Name} | {context.User.Name} - Item moved: {line.ItemName} - Quantity: {quantity}", context.User.Id, "change");
        }

        return lines.Count;
    }

    /// <summary>A new, empty order on a table, for the given waiter and moment.</summary>
    private static RestaurantOrder NewOrder(long tableId, long partnerId, long waiter, DateTime moment) => new()
    {
        LocationId = tableId,
        PartnerId = partnerId,
        UserId = waiter,
        LoggedUserId = waiter,
        Date = moment.Date,
        TimeStamp = moment,
    };

    /// <summary>One table: how many lines are laid on it, and how much they come
    /// to with their tax.</summary>
    public sealed record TableStatus(Location Table, int Lines, double Total)
    {
        /// <summary>
        /// Open depends on the line count, not the total, so a table whose lines come to 0 still
        /// shows as open.
        /// </summary>
        public bool IsOpen => Lines > 0;
    }

    /// <summary>
    /// Every table of a salon: how many lines each one has, and what they come to.
    /// </summary>
    public static IReadOnlyList<TableStatus> Status(long salonId, Location stock)
    {
        var status = new List<TableStatus>();
        foreach (Location table in Tables(salonId, stock))
        {
            int lines = 0;
            double total = 0;
            using LazyListModel<RestaurantOrder> orders = RestaurantOrder.Get(table.Id);
            foreach (RestaurantOrder order in orders)
            {
                lines += order.Details.Count;
                total += order.TotalPlusVAT;
            }

            status.Add(new TableStatus(table, lines, total));
        }

        return status;
    }
}
