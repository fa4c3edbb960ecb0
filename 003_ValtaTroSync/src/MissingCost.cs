using System;
using System.Globalization;

using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;

namespace ValtaTro.Sync;

/// <summary>
/// What to do with a sale line or sales-return line that arrived with no cost on it:
/// take the item's own cost when it has one, and log the line either way.
/// </summary>
public static class MissingCost
{
	public static void Record(Operation operation, OperationDetail detail, Item item, DateTime costDate)
	{
		try
		{
			if (operation is not Sale && operation is not Warehouse.OperationsMelleNor.SaleReturn)
			{
				return;
			}
			// a positive cost needs nothing
			if (detail.PriceIn > 0)
			{
				return;
			}

			double onDate;
			try
			{
				onDate = Item.GetAvailabilityAtDate(detail.ItemId, operation.LocationId, costDate);
			}
			catch (Exception)
			{
				// only a diagnostic - never a reason not to save what the till sent
				onDate = double.NaN;
			}

			// the item's own card cost, used when it is positive
			var resolved = item?.Cost ?? 0.0;
			var rescued = resolved > 0.0;
			if (rescued)
			{
				detail.PriceIn = resolved;
			}

			ApplicationLogEntry.AddNew(
				"Sync: sale line with no cost",
				operation.UserId,
				string.Join("; ",
					$"item={item?.Name ?? "?"}",
					$"itemId={detail.ItemId}",
					$"location={operation.LocationId}",
					$"operType={(int)operation.OperationType}",
					$"qtty={detail.Quantity.ToString(CultureInfo.InvariantCulture)}",
					$"priceOut={detail.PriceOut.ToString(CultureInfo.InvariantCulture)}",
					$"costDate={costDate:yyyy-MM-dd HH:mm:ss}",
					$"availableAtDate={(double.IsNaN(onDate) ? "?" : onDate.ToString(CultureInfo.InvariantCulture))}",
					$"itemCardCost={resolved.ToString(CultureInfo.InvariantCulture)}",
					rescued ? "action=rescued_with_item_cost" : "action=logged_only_no_cost_anywhere"));
		}
		catch (Exception)
		{
			// a diagnostic - never something worth failing the sync's save over
		}
	}
}
