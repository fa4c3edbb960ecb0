/*
 * Runs the till shift screen: Load reads the location's open shift (or remembers the last closed
 * one), the currencies to count, the movement types and the shift's movements, and turns them into
 * the bindable properties and rows. Abrir, Registrar, Cerrar and Imprimir first check the typed
 * text on the screen thread, then hand the database or printer work to Run. Run does that work on
 * a background task, calls Load again and shows the result. CountRow and PieceRow hold the text
 * typed for each currency and denomination, and CountRow.TryCount turns it into a CurrencyCount.
 * The Ocupado flag and the shift field decide which commands can execute.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using ValtaTro.Kiosk;
using ValtaTro.Kiosk.Devices;
using Warehouse.Business.Entities;
using Warehouse.Business.Shifts;

namespace ValtaTro.Mobile.ViewModels;

/// <summary>
/// El turno de caja del local: abrirlo contando la plata de cada moneda, ver
/// sus cifras, anotar gastos e ingresos sueltos, cerrarlo contando lo que
/// queda y lo que se saca, e imprimir los papeles del cierre.
/// </summary>
public sealed class ShiftViewModel : ViewModelBase
{
    /// <summary>
    /// The current open shift, or null when the till has none. PuedeAbrir, Abierto, Numero and the
    /// commands' can-execute all read it.
    /// </summary>
    private Shift shift;
    /// <summary>
    /// Survives each Load: it is replaced only when a closed shift is found or one is closed here,
    /// so printing can still reach it after the till has no shift.
    /// </summary>
    private Shift lastClosed;
    private string estado = string.Empty;
    private string mensaje = string.Empty;
    private bool ocupado;
    private ShiftEntryType tipoElegido;
    private string concepto = string.Empty;
    private string monto = string.Empty;
    private string dineroSacado = string.Empty;
    /// <summary>
    /// Totals of the current shift as Shifts.Totals computed them during the last Load; the
    /// Apertura, Beneficio, Gasto and Esperado strings format them with N2.
    /// </summary>
    private ShiftTotals totales = new();

    public ShiftViewModel(KioskContext context, Action back, Action logout, PromoLinks promos)
    {
        Context = context;
        Promos = promos;
        AlibroDeVentas = new Command(back);
        Salir = new Command(logout);
        LeerDeNuevo = new Command(Load);
        AbrirTurnoCommand = new Command(Abrir, () => PuedeAbrir && !Ocupado);
        ElegirTipoCommand = new ParamCommand(p => TipoElegido = p as ShiftEntryType);
        RegistrarMovimientoCommand = new Command(Registrar, () => Abierto && !Ocupado);
        CerrarTurnoCommand = new Command(Cerrar, () => Abierto && !Ocupado);
        ImprimirInformeCommand = new ParamCommand(p => Imprimir(p as ReportChoice));
        // The report list is built once here; the shift it prints is chosen at print time in
        // Imprimir.
        Informes = ShiftReports.All.Select(n => new ReportChoice(n)).ToList();
        WatchTheme();
        // Load runs last because it raises CanExecuteChanged on the commands, which must already
        // be assigned.
        Load();
    }

    public KioskContext Context { get; }
    public PromoLinks Promos { get; }
    public Command AlibroDeVentas { get; }
    public Command Salir { get; }
    public Command LeerDeNuevo { get; }
    public Command AbrirTurnoCommand { get; }
    public ParamCommand ElegirTipoCommand { get; }
    public Command RegistrarMovimientoCommand { get; }
    public Command CerrarTurnoCommand { get; }
    public ParamCommand ImprimirInformeCommand { get; }

    public string Usuario => Context.User.Name;
    public string Sucursal => Context.Location.Name;
    public bool SucursalVisible => !string.IsNullOrWhiteSpace(Sucursal);

    public string Estado { get => estado; private set => Set(ref estado, value); }

    public string Mensaje
    {
        get => mensaje;
        // Null becomes an empty string, so MensajeVisible ("" means hidden) stays correct. It is
        // raised only when the text actually changed.
        private set { if (Set(ref mensaje, value ?? string.Empty)) Raise(nameof(MensajeVisible)); }
    }

    public bool MensajeVisible => Mensaje.Length > 0;

    public bool Ocupado
    {
        get => ocupado;
        private set
        {
            // Set returns false when the value is unchanged. A real change re-asks the three
            // guarded commands, so they grey out while Run is working.
            if (!Set(ref ocupado, value)) return;
            AbrirTurnoCommand.RaiseCanExecuteChanged();
            RegistrarMovimientoCommand.RaiseCanExecuteChanged();
            CerrarTurnoCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>La tarjeta del cierre: solo al cerrar un turno y si a este público le toca.</summary>
    public PromoCardViewModel Promo { get; private set; }
    public bool PromoVisible => Promo is not null;

    public bool PuedeAbrir => shift is null;
    public bool Abierto => shift is not null;
    public ObservableCollection<CountRow> AperturaMetodos { get; } = new();
    public ObservableCollection<CountRow> CierreMetodos { get; } = new();

    public long Numero => shift?.Id ?? 0;
    public string HoraApertura => shift?.DateTimeOpen.ToString("g", CultureInfo.CurrentCulture) ?? string.Empty;
    public string Apertura => totales.Open.ToString("N2");
    public string Beneficio => totales.Income.ToString("N2");
    public string Gasto => totales.Expense.ToString("N2");
    /// <summary>Lo que debería haber en la caja, con el turno abierto.</summary>
    public bool EsperadoVisible => Abierto;
    public string Esperado => totales.Expected.ToString("N2");

    public IReadOnlyList<ShiftEntryType> TiposMovimiento { get; private set; } = Array.Empty<ShiftEntryType>();
    public ShiftEntryType TipoElegido { get => tipoElegido; set => Set(ref tipoElegido, value); }
    public string Concepto { get => concepto; set => Set(ref concepto, value ?? string.Empty); }
    public string Monto { get => monto; set => Set(ref monto, value ?? string.Empty); }
    public ObservableCollection<MovementRow> Movimientos { get; } = new();

    public string DineroSacado { get => dineroSacado; set => Set(ref dineroSacado, value ?? string.Empty); }

    /// <summary>Los papeles del turno abierto o del último cerrado.</summary>
    public IReadOnlyList<ReportChoice> Informes { get; }
    /// <summary>Los papeles del turno recién cerrado, cuando la caja quedó sin turno.</summary>
    public bool InformesCerradoVisible => shift is null && lastClosed is not null;

    /// <summary>Relee el turno del local, sus movimientos y las monedas a contar.</summary>
    private void Load()
    {
        try
        {
            shift = Shifts.Adopt(Context.Location.Id);
            if (shift is null)
            {
                var last = Shift.GetLastShiftByLocationId(Context.Location.Id);
                // The property pattern is false for null and for a shift that is still open. In
                // both cases the previously remembered closed shift is kept.
                lastClosed = last is { IsOpen: false } ? last : lastClosed;
            }
            var currencies = Shifts.Currencies();
            Fill(AperturaMetodos, currencies);
            Fill(CierreMetodos, currencies);
            TiposMovimiento = Shifts.EntryTypes();
            // The types list is a fresh set of objects, so the previous choice is looked up again
            // by Id. If it is no longer there, the next line falls back to the first type, or to
            // null when the list is empty.
            if (TipoElegido is not null)
                TipoElegido = TiposMovimiento.FirstOrDefault(t => t.Id == TipoElegido.Id);
            TipoElegido ??= TiposMovimiento.FirstOrDefault();

            // Details and Totals are called even when shift is null; the screen then shows
            // whatever they return for no shift.
            var details = Shifts.Details(shift);
            totales = Shifts.Totals(shift, details);
            Movimientos.Clear();
            // Newest movement first.
            foreach (var row in details.OrderByDescending(d => d.Date)) Movimientos.Add(new MovementRow(row));

            Estado = shift is null
                ? Tr.T("There is no shift open on this till.")
                : Tr.T("Shift {0} open since {1}.", shift.Id, HoraApertura);
        }
        catch (Exception ex)
        {
            // A read failure only shows its innermost message; the notifications below still run,
            // so the screen reflects whatever fields were set before the error.
            Mensaje = Tr.T("The shift could not be read: ") + ex.GetBaseException().Message;
        }
        // Raised outside the try so the bound fields refresh after both a successful and a failed
        // read.
        foreach (var name in new[] { nameof(PuedeAbrir), nameof(Abierto), nameof(Numero), nameof(HoraApertura),
                                     nameof(Apertura), nameof(Beneficio), nameof(Gasto), nameof(EsperadoVisible),
                                     nameof(Esperado), nameof(TiposMovimiento), nameof(InformesCerradoVisible) })
            Raise(name);
        AbrirTurnoCommand.RaiseCanExecuteChanged();
        RegistrarMovimientoCommand.RaiseCanExecuteChanged();
        CerrarTurnoCommand.RaiseCanExecuteChanged();
    }

    private static void Fill(ObservableCollection<CountRow> rows, List<CountingCurrency> currencies)
    {
        rows.Clear();
        foreach (var currency in currencies) rows.Add(new CountRow(currency));
    }

    private void Abrir()
    {
        // Counts stops at the first currency whose text does not parse and leaves its message on
        // screen; nothing is opened.
        if (!Counts(AperturaMetodos, out var counts)) return;
        Run(() => Shifts.Open(Context.Location.Id, Context.User.Id, counts),
            opened => Tr.T("Shift {0} opened with {1}.", opened.Id, opened.TotalOpen.ToString("N2")));
    }

    private void Registrar()
    {
        if (TipoElegido is null) { Mensaje = Tr.T("Choose the type of the movement."); return; }
        // TryAmount accepts blank text as 0, so an empty amount is rejected here by the "<= 0"
        // test together with negatives.
        if (!TryAmount(Monto, out var amount) || amount <= 0)
        {
            Mensaje = Tr.T("The amount has to be greater than zero.");
            return;
        }
        // Type and text are copied before Run because the work runs on a background thread and the
        // done step clears Concepto.
        var type = TipoElegido;
        var text = Concepto;
        Run(() =>
        {
            var entry = Shifts.AddEntry(shift, type.Id, text, amount, 0, Context.User.Id, out var refused);
            // AddEntry reports refusal through a null result plus a reason; throwing it makes Run
            // show the reason as the message.
            if (entry is null) throw new InvalidOperationException(refused);
            return entry;
        }, _ =>
        {
            // The inputs are cleared only after a successful entry; on failure they stay for
            // correction.
            Concepto = string.Empty;
            Monto = string.Empty;
            return Tr.T("{0} written down: {1}.", type.Name, amount.ToString("N2"));
        });
    }

    private void Cerrar()
    {
        if (!Counts(CierreMetodos, out var final)) return;
        double taken = 0;
        // A blank withdrawal means nothing was taken out (taken stays 0). Non-numeric or negative
        // text stops the close.
        if (DineroSacado.Trim().Length > 0 && (!TryAmount(DineroSacado, out taken) || taken < 0))
        {
            Mensaje = Tr.T("The amount taken out is not a number.");
            return;
        }
        // The withdrawal is recorded in the base currency, or in the first listed currency when
        // none is marked base. With no currencies at all it goes out with Id 0, an empty name and
        // rate 1.
        var baseCurrency = CierreMetodos.FirstOrDefault(c => c.Currency.IsBase) ?? CierreMetodos.FirstOrDefault();
        var withdrawal = new List<CurrencyCount>
        {
            new()
            {
                CurrencyId = baseCurrency?.Currency.Id ?? 0,
                Name = baseCurrency?.Currency.Name ?? string.Empty,
                Rate = baseCurrency?.Currency.Rate ?? 1,
                Amount = taken,
            }
        };
        // The shift is captured now because Load, which runs after the work, can replace the
        // field.
        var open = shift;
        Run(() =>
        {
            var closed = Shifts.Close(open, Context.User.Id, final, withdrawal, out var refused)
                ?? throw new InvalidOperationException(refused);
            // Set before Run reloads, so InformesCerradoVisible is already true once the till
            // shows no shift.
            lastClosed = closed;
            return closed;
        }, closed =>
        {
            DineroSacado = string.Empty;
            // Runs inside Run's done step, before the reload, so a promo failure cannot hide the
            // close message.
            ShowClosePromo();
            return Tr.T("Shift {0} closed. Difference: {1}.", closed.Id, closed.DiffClose.ToString("N2"));
        });
    }

    /// <summary>Al cerrar, la tarjeta del cierre si a este terminal le toca.</summary>
    private void ShowClosePromo()
    {
        // No card when no links were given or the audience is set to see none.
        if (Promos is null || Promos.Audience.Visibility == Promotions.Visibility.None) return;
        try
        {
            var pick = Promotions.Show(Promotions.ShiftClose, PlatformHost.Current?.DeviceFingerprint ?? string.Empty, DateTime.Now);
            // The card's dismiss callback clears Promo and raises both properties itself, because
            // it is called later, outside this method.
            Promo = pick is null ? null : new PromoCardViewModel(pick, Promos, _ => { Promo = null; Raise(nameof(Promo)); Raise(nameof(PromoVisible)); });
        }
        catch (Exception)
        {
            // Any error while choosing a card simply leaves no card shown.
            Promo = null;
        }
        Raise(nameof(Promo));
        Raise(nameof(PromoVisible));
    }

    /// <summary>Imprime un papel del turno abierto (o del último cerrado) por la impresora de tickets.</summary>
    private void Imprimir(ReportChoice choice)
    {
        // An open shift is printed in preference to the last closed one.
        var paper = shift ?? lastClosed;
        if (choice is null || paper is null) return;
        Run(() =>
        {
            var device = KioskDevices.Printer() ?? throw new InvalidOperationException(
                Tr.T("There is no receipt printer set up (Central > Printer)."));
            // The line width is the printer's, but never below 24 characters; for example, a
            // printer reporting 0 still gets 24.
            var text = ShiftReports.ToText(Shifts.Report(choice.Name, paper), Math.Max(24, device.CharactersInLine));
            // Trailing newlines are trimmed first, so the split yields no empty last line to
            // print.
            KioskDevices.PrintText(device, text.TrimEnd('\n').Split('\n'), choice.Titulo);
            // The paper is returned only because Run needs a result; the done step ignores it.
            return paper;
        }, _ => Tr.T("{0} printed.", choice.Titulo));
    }

    private bool Counts(IEnumerable<CountRow> rows, out List<CurrencyCount> counts)
    {
        counts = new List<CurrencyCount>();
        foreach (var row in rows)
        {
            if (!row.TryCount(out var count))
            {
                Mensaje = Tr.T("The count of {0} is not a number.", row.Name);
                return false;
            }
            counts.Add(count);
        }
        return true;
    }

    /// <summary>
    /// Blank or null text counts as a valid 0. Anything else is parsed by the sale screen's own
    /// number rule, so both screens read amounts the same way.
    /// </summary>
    internal static bool TryAmount(string text, out double value)
    {
        text = (text ?? string.Empty).Trim();
        if (text.Length == 0) { value = 0; return true; }
        return SaleViewModel.TryNumber(text, out value);
    }

    /// <summary>Hace el trabajo fuera de la pantalla, luego relee el turno y deja el resultado a la vista.</summary>
    private async void Run<T>(Func<T> work, Func<T, string> done)
    {
        Ocupado = true;
        Mensaje = string.Empty;
        try
        {
            var result = await Task.Run(work);
            var said = done(result);
            Load();
            Mensaje = said;
        }
        catch (Exception ex)
        {
            Mensaje = ex.GetBaseException().Message;
        }
        finally { Ocupado = false; }
    }
}

/// <summary>El conteo de una moneda: piezas por denominación y un importe suelto.</summary>
public sealed class CountRow : ViewModelBase
{
    private string suelto = string.Empty;

    public CountRow(CountingCurrency currency)
    {
        Currency = currency;
        // Every piece row gets Changed, so typing a count refreshes this currency's TotalText.
        Pieces = currency.Denominations.Select(d => new PieceRow(d, Changed)).ToList();
    }

    public CountingCurrency Currency { get; }
    public string Name => Currency.Name;
    public IReadOnlyList<PieceRow> Pieces { get; }
    public bool HasPieces => Pieces.Count > 0;

    /// <summary>Lo contado sin piezas (o todo, en una moneda sin denominaciones).</summary>
    public string Suelto { get => suelto; set { if (Set(ref suelto, value ?? string.Empty)) Changed(); } }

    /// <summary>
    /// Shows a dash instead of a total while any of the currency's fields does not parse.
    /// </summary>
    public string TotalText => TryCount(out var count) ? count.Total.ToString("N2") : "—";

    private void Changed() => Raise(nameof(TotalText));

    /// <summary>
    /// For example, Suelto "5" with "3" pieces of 10 and a blank 1 gives Amount 5 and Pieces {10:
    /// 3}. Blank counts are skipped and zero counts are left out. Counts must be non-negative whole
    /// numbers in invariant format.
    /// </summary>
    public bool TryCount(out CurrencyCount count)
    {
        // Built before validation, so the out value is set even when the method returns false.
        count = new CurrencyCount { CurrencyId = Currency.Id, Name = Currency.Name, Rate = Currency.Rate };
        if (!ShiftViewModel.TryAmount(Suelto, out var loose) || loose < 0) return false;
        count.Amount = loose;
        foreach (var piece in Pieces)
        {
            var text = piece.Count.Trim();
            if (text.Length == 0) continue;
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) || n < 0) return false;
            if (n > 0) count.Pieces[piece.Denomination] = n;
        }
        return true;
    }
}

/// <summary>Cuántas piezas de una denominación.</summary>
public sealed class PieceRow : ViewModelBase
{
    private readonly Action changed;
    private string count = string.Empty;

    public PieceRow(double denomination, Action changed)
    {
        Denomination = denomination;
        this.changed = changed;
    }

    public double Denomination { get; }
    /// <summary>
    /// Up to two decimals, trimmed: 10 shows "10" and 0.5 shows "0.5", with the current culture's
    /// separator.
    /// </summary>
    public string Label => Denomination.ToString("0.##", CultureInfo.CurrentCulture);
    public string Count { get => count; set { if (Set(ref count, value ?? string.Empty)) changed(); } }
}

/// <summary>Un movimiento del turno, como una línea.</summary>
public sealed class MovementRow
{
    public MovementRow(ShiftDetailRow row) => Row = row;

    public ShiftDetailRow Row { get; }

    public override string ToString()
    {
        var what = string.IsNullOrWhiteSpace(Row.Description) ? Row.TypeName : Row.TypeName + " · " + Row.Description;
        // The arrow follows the sign of the amount, not the movement type: -20 shows "↓", anything
        // zero or above shows "↑".
        return $"{Row.Date:t}  {(Row.Amount < 0 ? "↓" : "↑")} {what}  {Row.Amount:N2}";
    }
}

/// <summary>Un papel del turno: su título y de qué trata.</summary>
public sealed class ReportChoice
{
    public ReportChoice(string name) => Name = name;

    public string Name { get; }
    public string Titulo => ShiftReports.Title(Name);
    /// <summary>
    /// Any name other than Closing or Movements is described as the per-currency count.
    /// </summary>
    public string Detalle => Name switch
    {
        ShiftReports.Closing => Tr.T("Opening, movements, what there should be, counted and difference."),
        ShiftReports.Movements => Tr.T("Every income and expense of the shift."),
        _ => Tr.T("The money counted, currency by currency."),
    };
}
