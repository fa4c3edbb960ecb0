using System.Collections.Generic;
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;

namespace ValtaTro.Kiosk
{
    /// <summary>
    /// Write-offs and stock countings recorded on the terminal: a waste discards stock, and a stock
    /// taking records, for each item, what the stock said against what was counted.
    /// </summary>
    public static class Inventory
    {
        /// <summary>One line of a write-off: an item and how much of it is discarded.</summary>
        /// <param name="Item">The item being discarded.</param>
        /// <param name="Quantity">The amount discarded.</param>
        public sealed record WasteLine(Item Item, double Quantity);
        /// <summary>One line of a stock taking: an item, what the stock says and what is counted.</summary>
        /// <param name="Item">The item counted.</param>
        /// <param name="Expected">What the stock says at this location.</param>
        /// <param name="Counted">What was counted.</param>
        public sealed record Count(Item Item, double Expected, double Counted);

        /// <summary>
        /// Records and commits a write-off of these lines from this station: a writeoff for each item
        /// and the amount, at this location on the signed-in user's name. Lines with no amount are skipped.
        /// </summary>
        /// <param name="context">The kiosk: the user, the location and the working price group.</param>
        /// <param name="lines">The lines to write off.</param>
        /// <param name="note">Why, left in the writeoff as an observation; may be blank.</param>
        public static Waste SaveWaste(KioskContext context, IEnumerable<WasteLine> lines, string note)
        {
            var now = BusinessDomain.Now;
            var waste = new Waste
            {
                LocationId = context.Location.Id,
                UserId = context.User.Id,
                LoggedUserId = context.User.Id,
                PartnerId = 1,
                Date = now.Date,
                TimeStamp = now,
            };

            foreach (var line in lines)
            {
                if (line.Quantity <= 0.0001)
                    continue;

                var wasteDetail = waste.AddNewDetail();

                wasteDetail.Item = line.Item;
                wasteDetail.ItemId = line.Item.Id;
                wasteDetail.ItemName = line.Item.Name;
                wasteDetail.VatGroup = line.Item.GetVATGroup();
                wasteDetail.ItemGroupId = line.Item.GroupId;
                wasteDetail.Quantity = line.Quantity;

                wasteDetail.PriceOut = line.Item.GetPriceGroupPrice(context.PriceGroup);
                wasteDetail.PriceIn = wasteDetail.GetItemPriceIn(line.Item);
                wasteDetail.PriceInDB = wasteDetail.PriceIn;
                wasteDetail.SetUsePriceIn(true);
                wasteDetail.VATEvaluate();
                wasteDetail.PriceInEvaluate();
            }

            if (waste.Details.Count == 0)
                throw new System.InvalidOperationException(
                    Translator.GetString("There is nothing to write off: add at least one line."));

            if (!string.IsNullOrWhiteSpace(note))
                waste.Note = note.Trim();

            waste.Commit();
            return waste;
        }

        /// <summary>What the stock says an item has at this station's location.</summary>
        /// <param name="context">The kiosk: the location the stock is read at.</param>
        /// <param name="item">The item.</param>
        public static double Expected(KioskContext context, Item item)
            => Item.GetAvailability(item.Id, context.Location.Id);

        /// <summary>
        /// Records and commits a stock taking of these counts for this station: a stocktaking for each
        /// item with what is counted, at this location on the signed-in user's name.
        /// </summary>
        /// <param name="context">The kiosk: the user, the location and the working price group.</param>
        /// <param name="counts">What is counted for each item.</param>
        /// <param name="note">Why, left in the counting as an observation; may be blank.</param>
        public static StockTakingOperation SaveStockTaking(KioskContext context, IEnumerable<Count> counts, string note)
        {
            var now = BusinessDomain.Now;
            var taking = new StockTakingOperation
            {
                LocationId = context.Location.Id,
                UserId = context.User.Id,
                LoggedUserId = context.User.Id,
                PartnerId = 1,
                Date = now.Date,
                TimeStamp = now,
            };

            foreach (var count in counts)
            {
                if (count.Counted < 0)
                    throw new System.InvalidOperationException(
                        Translator.GetString("The quantity cannot be negative."));

                var takingDetail = taking.AddNewDetail();

                takingDetail.Item = count.Item;
                takingDetail.ItemId = count.Item.Id;
                takingDetail.ItemName = count.Item.Name;
                takingDetail.VatGroup = count.Item.GetVATGroup();
                takingDetail.ItemGroupId = count.Item.GroupId;
                takingDetail.ExpectedQuantity = count.Expected;
                takingDetail.EnteredQuantity = count.Counted;

                takingDetail.OldPriceOut = count.Item.GetPriceGroupPrice(context.PriceGroup);
                takingDetail.OldPriceIn = takingDetail.GetItemPriceIn(count.Item);
                takingDetail.PriceIn = takingDetail.OldPriceIn;
                takingDetail.PriceOut = takingDetail.OldPriceOut;
                takingDetail.VATEvaluate();
                takingDetail.PriceInEvaluate();
            }

            if (taking.Details.Count == 0)
                throw new System.InvalidOperationException(
                    Translator.GetString("There is nothing to count: add at least one line."));

            if (!string.IsNullOrWhiteSpace(note))
                taking.Note = note.Trim();

            taking.Commit();
            return taking;
        }
    }
}
