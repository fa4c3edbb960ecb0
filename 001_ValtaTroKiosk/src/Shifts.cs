using System.Globalization;
using ValtaTro.Sync;
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Shifts;
using Warehouse.Data;

namespace ValtaTro.Kiosk;

/// <summary>
/// The cash shift, per location: one shift covers every station of its location.
/// </summary>
/// <remarks>
/// A thin adapter over the business entities. It opens, adopts and closes the location's shift,
/// records manual cash movements in it, and builds the shift's details, totals and reports.
/// <para>
/// Adopting rebinds <c>Shift.CURRENT_SHIFTID</c> and <c>Shift.CURRENT_SHIFT</c>, the statics the
/// save path reads.
/// </para>
/// </remarks>
public static class Shifts
{
  /// <summary>
  /// Bind the session to the location's open shift. Returns null when none is open.
  /// </summary>
  public static Shift Adopt(long locationId)
  {
    var cashShift = Current(locationId);
    Warehouse.Business.Entities.Shift.CURRENT_SHIFTID = cashShift?.Id ?? 0;
    Warehouse.Business.Entities.Shift.CURRENT_SHIFT = cashShift;
    return cashShift;
  }

  /// <summary>
  /// The location's latest shift, when it is still open.
  /// </summary>
  public static Shift Current(long locationId)
  {
    var cashShift = Shift.GetLastShiftByLocationId(locationId);
    return cashShift == null || !cashShift.IsOpen ? null : cashShift;
  }

  public static bool IsOpen(long locationId) => Current(locationId) != null;

  /// <summary>The open shift the sale must ring through; a precise message when there is none.</summary>
  public static Shift RequireOpen(long locationId) => Adopt(locationId) ?? throw new InvalidOperationException(
      Translator.GetString("There is no shift open on this till: open it before charging."));

  /// <summary>
  /// Opens the location's shift with the counted currencies, or adopts the one already open —
  /// never two.
  /// </summary>
  public static Shift Open(long locationId, long userId, List<CurrencyCount> counts)
  {
    if (Current(locationId) is { } open)
    {
      // Adopt so the session signs with this shift, and hand back the same one.
      Warehouse.Business.Entities.Shift.CURRENT_SHIFTID = open.Id;
      Warehouse.Business.Entities.Shift.CURRENT_SHIFT = open;
      return open;
    }

    var shift = new Shift
    {
      DateTimeOpen = BusinessDomain.Now,
      DateTimeClose = DateTime.MaxValue,
      LocationId = locationId,
      DiscountLocationId = locationId,
      UserId = userId,
      Status = ShiftStatus.Open,
      TotalOpen = ShiftMath.BaseTotal(counts),
      Details = ShiftMath.DetailsJson(counts, null, null),
    };
    shift.CommitChanges();

    // The location's newest shift is the one to bind; fall back to the one just saved.
    var opened = Shift.GetLastShiftByLocationId(locationId) ?? shift;
    Warehouse.Business.Entities.Shift.CURRENT_SHIFTID = opened.Id;
    Warehouse.Business.Entities.Shift.CURRENT_SHIFT = opened;

    ApplicationLogEntry.AddNew(
        $"Shift opened at {Location.GetById(locationId)?.Name} with {ShiftMath.BaseTotal(counts).ToString("0.00", CultureInfo.InvariantCulture)}",
        userId,
        "shift");
    return opened;
  }

  /// <summary>
  /// Close the recorded shift: final and withdrawal totals, the difference against the expected
  /// amount, the counts JSON, and the session binding cleared. Refuses, with the reason, when
  /// the shift is not open.
  /// </summary>
  public static Shift Close(Shift shift, long userId, List<CurrencyCount> final,
      List<CurrencyCount> withdrawal, out string refused)
  {
    refused = null;
    if (shift == null || !shift.IsOpen)
    {
      refused = Translator.GetString("That shift is not open.");
      return null;
    }

    var all = shift.LoadDetails(true).ToList();
    var expected = ShiftMath.Expected(shift.TotalOpen, all.Sum(d => d.Amount));
    var open = ShiftMath.ParseDetails(shift.Details);

    shift.TotalFinal = ShiftMath.BaseTotal(final);
    shift.TotalWithdrawal = ShiftMath.BaseTotal(withdrawal);
    shift.DiffClose = ShiftMath.Difference(expected, shift.TotalFinal, shift.TotalWithdrawal);
    shift.Details = ShiftMath.DetailsJson(ShiftMath.OpenCounts(open), final, withdrawal);
    shift.DateTimeClose = BusinessDomain.Now;
    shift.Status = ShiftStatus.Close;
    shift.CommitChanges();

    Warehouse.Business.Entities.Shift.CURRENT_SHIFTID = 0;
    Warehouse.Business.Entities.Shift.CURRENT_SHIFT = null;
    ApplicationLogEntry.AddNew(
        $"Shift {shift.Id} closed at {Location.GetById(shift.LocationId)?.Name}: final {shift.TotalFinal.ToString("0.00", CultureInfo.InvariantCulture)}, withdrawal {shift.TotalWithdrawal.ToString("0.00", CultureInfo.InvariantCulture)}, difference {shift.DiffClose.ToString("0.00", CultureInfo.InvariantCulture)}",
        userId,
        "shift");
    return shift;
  }

  /// <summary>Drop a cash movement with no invoice behind it into the open shift; refused
  /// through the return when that is not the case.</summary>
  public static CashBookEntry AddEntry(Shift shift, long typeId, string description,
      double amount, long currencyId, long userId, out string refused)
  {
    refused = null;
    if (shift == null || !shift.IsOpen)
    {
      refused = Translator.GetString("That shift is not open.");
      return null;
    }

    var type = CashbookType.GetById(typeId);
    if (type == null)
    {
      refused = "Elija el tipo del movimiento.";
      return null;
    }

    if (amount <= 0d)
    {
      refused = "El importe tiene que ser mayor que cero.";
      return null;
    }

    var currency = currencyId > 0 ? Currency.GetById(currencyId) : null;
    var rate = currency != null && currency.ExchangeRate > 0d ? currency.ExchangeRate : 1d;
    var baseAmount = Math.Round(amount * rate, 4);

    var text = description?.Trim() ?? string.Empty;
    if (currency != null && currency.Id != Currency.Default.Id)
    {
      text = (text.Length > 0 ? text + " " : string.Empty)
          + "(" + amount.ToString("0.##", CultureInfo.InvariantCulture) + " " + currency.Name + ")";
    }

    var now = BusinessDomain.Now;
    var entry = new CashBookEntry
    {
      LocationId = shift.LocationId,
      ShiftId = shift.Id,
      UserId = userId,
      Date = now.Date,
      TimeStamp = now,

      // No invoice, no operation: the movement stands on its own.
      Description = text.Length > 255 ? text[..255] : text,
      TurnoverType = type.BaseType,
      TurnoverSubType = type.Id,
      Amount = baseAmount,
      CurrencyRate = 1,
    };
    entry.CommitChanges();
    return entry;
  }

  /// <summary>Fix a manually entered movement of the open shift (type, description, amount, currency).</summary>
  public static bool UpdateEntry(Shift shift, long cashbookId, long typeId, string description,
      double amount, long currencyId, long userId, out string refused)
  {
    var entry = ManualEntryOf(shift, cashbookId, out refused);
    if (entry == null)
    {
      return false;
    }

    if (amount <= 0d)
    {
      refused = "El importe tiene que ser mayor que cero.";
      return false;
    }

    var type = CashbookType.GetById(typeId) ?? CashbookType.GetById(entry.TurnoverSubType);
    if (type == null)
    {
      refused = "Elija el tipo del movimiento.";
      return false;
    }

    var currency = currencyId > 0 ? Currency.GetById(currencyId) : null;
    var rate = currency != null && currency.ExchangeRate > 0d ? currency.ExchangeRate : 1d;

    var text = description?.Trim() ?? string.Empty;
    if (currency != null && currency.Id != Currency.Default.Id)
    {
      text = (text.Length > 0 ? text + " " : string.Empty)
          + "(" + amount.ToString("0.##", CultureInfo.InvariantCulture) + " " + currency.Name + ")";
    }

    entry.TurnoverType = type.BaseType;
    entry.TurnoverSubType = type.Id;
    entry.Description = text.Length > 255 ? text[..255] : text;
    entry.Amount = Math.Round(amount * rate, 4);
    entry.UserId = userId;
    entry.CommitChanges();
    return true;
  }

  /// <summary>Remove a manually entered movement of the open shift from the book.</summary>
  public static bool DeleteEntry(Shift shift, long cashbookId, out string refused)
  {
    var entry = ManualEntryOf(shift, cashbookId, out refused);
    if (entry == null)
    {
      return false;
    }

    CashBookEntry.Delete(entry.Number);
    return true;
  }

  /// <summary>
  /// The movement, after the checks: it is a row of THIS shift and not one an operation left
  /// behind.
  /// </summary>
  private static CashBookEntry ManualEntryOf(Shift shift, long cashbookId, out string refused)
  {
    refused = null;
    if (shift == null || !shift.IsOpen)
    {
      refused = Translator.GetString("That shift is not open.");
      return null;
    }

    var entry = cashbookId > 0 ? CashBookEntry.GetCashBookEntryById(cashbookId) : null;
    if (entry == null || entry.ShiftId != shift.Id || entry.LocationId != shift.LocationId)
    {
      refused = "Ese movimiento no es de este turno.";
      return null;
    }

    // Totals and movements written under an operation are not touched from here.
    if (entry.TurnoverType == TurnoverType.ShiftTotal
        || entry.TurnoverType == TurnoverType.Month
        || entry.TurnoverType == TurnoverType.LocationTotal
        || !string.IsNullOrWhiteSpace(entry.SrcDocId))
    {
      refused = Translator.GetString("That movement was made by an operation: it is not touched from the shift.");
      return null;
    }

    return entry;
  }

  /// <summary>
  /// A recorded shift's booking details as rows.
  /// </summary>
  public static List<ShiftDetailRow> Details(Shift shift) => shift == null
      ? []
      : shift.LoadDetails(true)
          .Select(d => new ShiftDetailRow
          {
            CashbookId = d.CashbookID,
            Description = d.Description ?? string.Empty,
            TypeName = d.TypeName ?? string.Empty,
            TypeId = d.TypeId,
            Opertype = d.Opertype,
            Profit = d.Profit,
            Expense = d.Expense,
            Amount = d.Amount,
            Date = d.Date,
          })
          .ToList();

  /// <summary>
  /// The movements' totals: income, expense, the movement sum, the expected amount and the
  /// difference against the declared close.
  /// </summary>
  public static ShiftTotals Totals(Shift shift, IEnumerable<ShiftDetailRow> details)
  {
    var rows = details?.ToList() ?? [];
    var movements = Math.Round(rows.Sum(r => r.Amount), 4);
    return new ShiftTotals
    {
      Open = shift?.TotalOpen ?? 0d,
      Income = Math.Round(rows.Sum(r => r.Profit), 4),
      Expense = Math.Round(rows.Sum(r => r.Expense), 4),
      Movements = movements,
      Expected = ShiftMath.Expected(shift?.TotalOpen ?? 0d, movements),
      Final = shift?.TotalFinal ?? 0d,
      Withdrawal = shift?.TotalWithdrawal ?? 0d,
      Diff = shift != null && shift.IsClosed ? shift.DiffClose : 0d,
    };
  }

  /// <summary>
  /// The station's currencies with their denominations, base currency first. Denominations fall
  /// back to the configured list, so a currency nobody configured still counts.
  /// </summary>
  public static List<CountingCurrency> Currencies()
  {
    var fallback = DefaultDenominations();
    var baseId = Currency.Default?.Id ?? 0;
    return StationCurrencies.Keep(Currency.GetAll()
        .Where(c => c is { Deleted: 0 })
        .ToList(), c => c.Name)
        .Select(c => new CountingCurrency
        {
          Id = c.Id,
          Name = c.Name ?? string.Empty,
          Rate = c.ExchangeRate > 0d ? c.ExchangeRate : 1d,
          IsBase = c.Id == baseId,
          Denominations = Denominations(c, fallback),
        })
        .OrderByDescending(c => c.IsBase)
        .ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
        .ToList();
  }

  private static string DefaultDenominations()
  {
    try
    {
      return BusinessDomain.AppConfiguration?.BankNotesAndCoins;
    }
    catch
    {
      return null;
    }
  }

  /// <summary>The currency's own list, split on commas/semicolons/spaces; neither set, none.</summary>
  private static List<double> Denominations(Currency currency, string fallback)
  {
    var raw = string.IsNullOrWhiteSpace(currency.BankNotesAndCoins) ? fallback : currency.BankNotesAndCoins;
    if (string.IsNullOrWhiteSpace(raw))
    {
      return [];
    }

    return raw.Split(',', ';', ' ')
        .Select(part => double.TryParse(part.Trim(),
            System.Globalization.NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out var value)
            ? value
            : 0d)
        .Where(v => v > 0d)
        .Distinct()
        .OrderByDescending(v => v)
        .ToList();
  }

  /// <summary>
  /// The income and expense types a manual movement of the book can pick: shift and location
  /// totals and payment types stand apart.
  /// </summary>
  public static List<ShiftEntryType> EntryTypes()
  {
    return CashbookType.GetAll()
        .Where(t => t != null
            && t.BaseType != TurnoverType.ShiftTotal
            && t.BaseType != TurnoverType.LocationTotal
            && t.BaseType != TurnoverType.PaymentType)
        .Select(t => new ShiftEntryType
        {
          Id = t.Id,
          Name = t.Name ?? string.Empty,
          Income = t.BaseType == TurnoverType.Income,
        })
        .OrderBy(t => t.Income) // expenses first — the common way out of the till
        .ThenBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
        .ToList();
  }

  /// <summary>The location's recorded shifts in the considered dates.</summary>
  public static List<Shift> List(long locationId, DateTime from, DateTime to)
  {
    // Newest first.
    return Warehouse.Business.BusinessDomain.DataAccessProvider.GetAllShift<Shift>(from, to)
        .Where(s => s != null && s.LocationId == locationId)
        .OrderByDescending(s => s.DateTimeOpen)
        .ToList();
  }

  /// <summary>One listing's rows, built by the shared <see cref="ShiftReports"/>.</summary>
  public static List<ReportLine> Report(string name, Shift shift)
  {
    var details = Details(shift);
    return ShiftReports.Build(name, shift, details, Totals(shift, details));
  }
}
