using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;
using Warehouse.Data;
using Warehouse.Data.Model;
using Warehouse.OperationsMelleNor;

namespace ValtaTro.Kiosk;

/// <summary>The kiosk's returns, against the location's recent sale tickets.</summary>
public static class Returns
{
    /// <summary>The location's sales of the last days, for the ticket search.</summary>
    public static IReadOnlyList<Sale> RecentSales(KioskContext context, int days = 3)
    {
        var query = new DataQuery();
        query.Filters.Add(new DataFilter(Warehouse.Data.DataFilterLogic.GreatOrEqual,
            new Warehouse.Data.DbField(DataField.OperationDate)) { Values = [BusinessDomain.Today.AddDays(-(Math.Max(1, days) - 1))] });
        query.Filters.Add(new DataFilter(Warehouse.Data.DataFilterLogic.Equal,
            new Warehouse.Data.DbField(DataField.OperationLocationId)) { Values = [context.Location.Id] });
        using var sales = Sale.GetAll(query, OperationType.Sale);
        // Only positive ids are kept, newest first.
        return sales.Where(s => s.Id > 0).OrderByDescending(s => s.Id).ToList();
    }

    /// <summary>What has already come back of a sale, per item.</summary>
    public static Dictionary<long, double> AlreadyReturned(Sale sale)
    {
        var returned = new Dictionary<long, double>();
        try
        {
            // Returns are matched to a sale by the exact note text from NoteFor, so Refund must
            // write that same note.
            using var reader = BusinessDomain.DataAccessProvider.ExecuteReader(
                "SELECT GoodID, SUM(Qtty) FROM operations\n" +
                "                  WHERE OperType = @tipo AND Note = @nota GROUP BY GoodID",
                new Warehouse.Data.DbParam("tipo", (int)OperationType.SaleReturn),
                new Warehouse.Data.DbParam("nota", NoteFor(sale)));
            while (reader.Read())
            {
                // Rows with a null item or sum are skipped, so such an item is absent from the map
                // rather than zero.
                if (reader.IsDBNull(0) || reader.IsDBNull(1))
                    continue;
                returned[Convert.ToInt64(reader[0])] = Convert.ToDouble(reader[1]);
            }
        }
        catch (Exception)
        {
        }

        return returned;
    }

    /// <summary>The note that ties a return to its sale — a register has no foreign key for it.</summary>
    public static string NoteFor(Sale sale) =>
        Warehouse.Business.Translator.GetString("Return of sale ") + sale.Id;

    /// <summary>Returns the lines' pieces of an already sold ticket and returns the return's id.</summary>
    /// <remarks>
    /// The line's price is the original one (the customer may have paid with a discount and
    /// takes that), and the cost is taken line by line from the sale.
    /// </remarks>
    public static long Refund(KioskContext context, Sale sale, IEnumerable<(SaleDetail Line, double Quantity)> lines, PaymentType paymentType)
    {
        var now = BusinessDomain.Now;
        var back = new SaleReturn
        {
            LocationId = context.Location.Id,
            UserId = context.User.Id,
            LoggedUserId = context.User.Id,
            PartnerId = sale.PartnerId,
            PartnerName = sale.PartnerName,
            Date = now.Date,
            TimeStamp = now,
            Note = NoteFor(sale),
        };
        foreach (var (source, quantity) in lines)
        {
            // Quantities of 0.0001 or less count as nothing and are skipped.
            if (quantity <= 0.0001)
                continue;
            // A line may take back at most its sold quantity, with a tolerance of 0.0001.
            if (quantity > source.Quantity + 0.0001)
                throw new InvalidOperationException(string.Format(Warehouse.Business.Translator.GetString("{0} of «{1}» cannot come back: {2} were sold."),
                    quantity.ToString("0.###"), source.ItemName, source.Quantity.ToString("0.###")));
            var item = Item.GetById(source.ItemId) ?? throw new InvalidOperationException(string.Format(Warehouse.Business.Translator.GetString("The item «{0}» does not exist any more."), source.ItemName));
            var detail = back.AddNewDetail();
            detail.Item = item;
            detail.ItemId = item.Id;
            detail.ItemName = source.ItemName;
            detail.VatGroup = item.GetVATGroup();
            detail.ItemGroupId = item.GroupId;
            // The original price is used when it is positive. Otherwise the price actually paid is
            // used.
            detail.PriceOut = source.OriginalPriceOut > 0 ? source.OriginalPriceOut : source.PriceOut;
            detail.Quantity = quantity;
            detail.PriceIn = source.PriceIn;
            // PriceInDB, not only PriceIn, carries the sale's cost.
            detail.PriceInDB = source.PriceIn;
            detail.VATEvaluate();
            detail.PriceOutEvaluate();
            // The sale's discount is applied again as a manual one, so the refund matches what was
            // paid.
            if (source.Discount > 0.0001)
            {
                detail.ManualDiscount = true;
                detail.DiscountEvaluate(source.Discount);
            }
        }
        // This also throws when every quantity was skipped, so nothing is committed.
        if (back.Details.Count == 0)
            throw new InvalidOperationException(Warehouse.Business.Translator.GetString("There is nothing to return."));

        // One payment covers the whole total with VAT, in cash mode under the chosen payment type.
        back.Payments.Add(new Payment(back, paymentType.Id, PaymentMode.Cash)
        {
            Quantity = back.TotalPlusVAT,
            CashBookLocationId = context.Location.Id,
        });
        back.Commit();
        return back.Id;
    }
}
