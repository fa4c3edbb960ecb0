using System.Data;
using ValtaTro.Kiosk;
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;
using Warehouse.Business.Shifts;
using Warehouse.Data;
using Warehouse.Data.SQL;
using ReportLine = Warehouse.Business.Shifts.ReportLine;

namespace ValtaTro.Kiosk;

/// <summary>
/// The management reports a kiosk can print or send by e-mail.
///
/// They work on the live tables of the location the terminal runs on: operations and
/// payments over a local-date period, the store table for stock, the purchases for
/// supplier debt, and the shifts of the location for the till. Every query filters by
/// the terminal's own location.
/// </summary>
public static partial class Reports
{
    /// <summary>The report names a terminal offers, in the order of its report list.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        SalesByDayName, SalesByItemName, SalesByUserName, StockName,
        PurchasesName, AdjustmentsName, ShiftsName
    ];

    public const string SalesByDayName = "sales-by-day";
    public const string SalesByItemName = "sales-by-item";
    public const string SalesByUserName = "sales-by-user";
    public const string StockName = "stock";
    public const string PurchasesName = "purchases";
    public const string AdjustmentsName = "adjustments";
    public const string ShiftsName = "shifts";

    /// <summary>The title of a report, as the lists show it.</summary>
    public static string Title(string name) => name switch
    {
        SalesByDayName => Translator.GetString("Sales by day"),
        SalesByItemName => Translator.GetString("Sales by item and group"),
        SalesByUserName => Translator.GetString("Sales by user"),
        StockName => Translator.GetString("Stock at cost"),
        PurchasesName => Translator.GetString("Purchases and supplier debt"),
        AdjustmentsName => Translator.GetString("Waste and stock takings"),
        ShiftsName => Translator.GetString("Shift closings"),
        _ => name
    };

    /// <summary>The lines of a report over a period; stock ignores the period.</summary>
    public static List<ReportLine> Build(string name, KioskContext context, Period period)
    {
        return name switch
        {
            SalesByDayName => SalesByDay(context, period),
            SalesByItemName => SalesByItem(context, period),
            SalesByUserName => SalesByUser(context, period),
            StockName => Stock(context),
            PurchasesName => Purchases(context, period),
            AdjustmentsName => Adjustments(context, period),
            ShiftsName => ShiftClosings(context, period),
            _ => throw new ArgumentOutOfRangeException(nameof(name), name, "Unknown report")
        };
    }
}
