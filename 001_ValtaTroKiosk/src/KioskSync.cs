using ValtaTro.Sync;
using Microsoft.Extensions.Logging;
using Warehouse.Business;

namespace ValtaTro.Kiosk;

/// <summary>
/// Conexión del quiosco con el central. Delgada: el motor es el SyncClient de siempre, y el
/// quiosco habla HACIA ARRIBA: sus ventas y sus cierres de caja que aún no subieron.
/// </summary>
public static class KioskSync
{
    /// <summary>Lo que dejó una pasada: el resultado del central, lo que hay en la base, el central y el usuario.</summary>
    public sealed record Result(SyncOutcome Outcome, KioskCounts Counts, string CloudUrl, string User);

    /// <summary>Si hay un cambio de central y, si se niega, por qué.</summary>
    public sealed record CentralChange(bool Changes, string SavedUrl, string? Refused);

    /// <summary>El central se cambió y la base local se vació.</summary>
    public static bool CentralReplaced { get; set; }

    /// <summary>
    /// ¿Cambiar el central? Lo no guardado cuelga del central anterior: si hay algo pendiente,
    /// se lleva el motivo y se desiste.
    /// </summary>
    public static CentralChange CheckCentralChange(string cloudUrl)
    {
        string saved = StationSettings.Load().UrlCloud ?? string.Empty;
        string next = NormalizeUrl(cloudUrl);
        if (!IsCentralChange(saved, next))
            return new CentralChange(false, saved, null);
        string? refused = CentralChangeRefusal(SyncClient.PendingOperations(), SyncClient.PendingShifts(),
            SyncClient.AnyOpenShift(), saved);
        return new CentralChange(true, saved, refused);
    }

    /// <summary>Hay central guardado y el nuevo es otro.</summary>
    public static bool IsCentralChange(string? savedUrl, string? newUrl)
    {
        string saved = NormalizeUrl(savedUrl);
        return saved.Length > 0 && !string.Equals(saved, NormalizeUrl(newUrl), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lo que sobreviviría al cambio: ventas sin subir, un turno abierto, cierres de caja sin
    /// subir. null = no sobrevive nada y se puede cambiar.
    /// </summary>
    public static string? CentralChangeRefusal(int pendingOperations, int pendingShifts, bool openShift, string savedUrl)
    {
        if (pendingOperations > 0)
            return string.Format(Translator.GetString("{0} operations have not gone up to {1} yet: sync with it first, then change the central."),
                pendingOperations, savedUrl);
        if (openShift)
            return Translator.GetString("There is a shift open: close it and sync before changing the central.");
        if (pendingShifts > 0)
            return string.Format(Translator.GetString("{0} closed shifts have not gone up to {1} yet: sync with it first, then change the central."),
                pendingShifts, savedUrl);
        return null;
    }

    /// <summary>
    /// Converge contra el central: sube lo pendiente y baja cuanto le cuadra a esta caja. Un
    /// cambio de central solo se hace con <paramref name="replaceCentral"/> y sin nada pendiente.
    /// </summary>
    public static async Task<Result> RunAsync(string cloudUrl, string? user, string? password,
        string? locationCodes, Action<string> log, CancellationToken ct = default, bool replaceCentral = false)
    {
        KioskDatabase.Open(log);
        /* Cambiar el central de un PC que ya miraba a uno distinto vacía la base local:
           solo sin nada pendiente y con la confirmación de quien llama. */
        CentralChange change = CheckCentralChange(cloudUrl);
        if (change.Changes)
        {
            if (change.Refused != null)
                return new Result(SyncOutcome.Failed(change.Refused), KioskDatabase.Counts(),
                    change.SavedUrl, user);
            if (!replaceCentral)
                return new Result(SyncOutcome.Failed(string.Format(
                    Translator.GetString("This terminal looks at {0}. Changing the central erases its local database; confirm it."),
                    change.SavedUrl)), KioskDatabase.Counts(),
                    change.SavedUrl, user);
            log(string.Format(Translator.GetString("Changing the central: {0} → {1}"), change.SavedUrl,
                NormalizeUrl(cloudUrl)));
            KioskDatabase.Reset(log);
            CentralReplaced = true;
        }
        var config = StationSettings.Save(NormalizeUrl(cloudUrl), user, password,
            locationCodes);
        config = AdoptLocationCode(config, log);
        log($"Central: {config.UrlCloud} como {config.UrlCloudUser}");
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        var outcome = await new SyncClient(new MySyncApiServiceApp(), http, new CallbackLogger(log))
            .RunOnce(config, ct, true);
        /* La precarga puede haber traído los sitios: se vuelve a tomar el código de la caja. */
        AdoptLocationCode(StationSettings.Load(), log);
        return new Result(outcome, KioskDatabase.Counts(), config.UrlCloud, config.UrlCloudUser);
    }

    /// <summary>
    /// Sin código de sitio guardado, toma el primer código del catálogo y lo guarda. Sin él,
    /// esta caja mandaría sus ventas a un sitio que no cuenta.
    /// </summary>
    public static Warehouse.Business.ExportImportConfig AdoptLocationCode(Warehouse.Business.ExportImportConfig config, Action<string> log)
    {
        if (!string.IsNullOrWhiteSpace(config.EntityCodeOnImortExport))
            return config;
        // El primer sitio con código: un PC en el código "" subiría sus cambios a un sitio sin nombre.
        string code = Warehouse.Business.Entities.Location.GetAll().ToList().Select(l => l.Code)
            .FirstOrDefault(c => !string.IsNullOrWhiteSpace(c)) ?? string.Empty;
        if (code.Length == 0)
            return config;
        log(Translator.GetString("Location of this terminal: ") + code);
        return StationSettings.Save(config.UrlCloud, config.UrlCloudUser, string.Empty, code);
    }

    /// <summary>Sube lo pendiente y para, sin bajar nada. Nulo = sin central guardado.</summary>
    public static async Task<SyncOutcome?> PushAsync(Action<string> log, CancellationToken ct = default)
    {
        var config = AdoptLocationCode(StationSettings.Load(), log);
        if (string.IsNullOrWhiteSpace(config.UrlCloud))
            return null;
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        return await new SyncClient(new MySyncApiServiceApp(), http, new CallbackLogger(log)).PushOnly(config, ct);
    }

    /// <summary>La sincronización ligera con los ajustes guardados. Nulo = sin central guardado.</summary>
    public static async Task<SyncOutcome?> RunLightAsync(Action<string> log, CancellationToken ct = default,
        bool checkTickets = false)
    {
        var config = AdoptLocationCode(StationSettings.Load(), log);
        if (string.IsNullOrWhiteSpace(config.UrlCloud))
            return null;
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        return await new SyncClient(new MySyncApiServiceApp(), http, new CallbackLogger(log))
            .RunLight(config, ct, checkTickets);
    }

    /// <summary>Minutos entre pasadas ligeras, entre 1 y 30.</summary>
    public static int LightPassMinutes
    {
        get => ClampLightPassMinutes(KioskMarks.GetLong(LightPassMinutesKey, DefaultLightPassMinutes));
        set => KioskMarks.Set(LightPassMinutesKey, ClampLightPassMinutes(value));
    }

    public const string LightPassMinutesKey = "sync.lightminutes";
    public const int DefaultLightPassMinutes = 3;

    public static int ClampLightPassMinutes(long minutes) =>
        (int)Math.Clamp(minutes, 1, 30);

    /// <summary>Sincronizar con el central con los ajustes ya guardados. Nulo = sin central guardado.</summary>
    /// <param name="pullImages">Descarga de las imágenes de los artículos.</param>
    public static async Task<Result?> RunSavedAsync(Action<string> log, CancellationToken ct = default,
        bool pullImages = false)
    {
        var config = AdoptLocationCode(StationSettings.Load(), log);
        if (string.IsNullOrWhiteSpace(config.UrlCloud))
            return null;
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        var outcome = await new SyncClient(new MySyncApiServiceApp(), http, new CallbackLogger(log))
            .RunOnce(config, ct, pullImages);
        return new Result(outcome, KioskDatabase.Counts(), config.UrlCloud, config.UrlCloudUser);
    }

    /// <summary>
    /// Comprobante de venta del central, para el papel. Nulo = sin central guardado; la caja
    /// imprime lo que tiene si la red no contesta.
    /// </summary>
    public static async Task<byte[]?> SaleDocumentAsync(string locationCode, long number, Action<string> log,
        CancellationToken ct = default)
    {
        var config = AdoptLocationCode(StationSettings.Load(), log);
        if (string.IsNullOrWhiteSpace(config.UrlCloud))
            return null;
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        return await new SyncClient(new MySyncApiServiceApp(), http, new CallbackLogger(log))
            .GetSaleDocument(config, locationCode, number, ct);
    }

    /// <summary>Por qué este terminal no puede adoptar un central, o null si puede.</summary>
    public static string? AdoptRefusal()
    {
        if (HasCentral())
            return Translator.GetString("This terminal already looks at a central.");
        if (!FirstRun.Done())
            return Translator.GetString("This terminal was not set up without a central: write the central on the central screen.");
        if (SyncClient.AnyOpenShift())
            return Translator.GetString("There is a shift open: close it before adopting a central.");
        return null;
    }

    /// <summary>
    /// El código de la caja: el primero de los códigos de sitio guardados, o vacío.
    /// </summary>
    public static string LocalShopCode() =>
        (AdoptLocationCode(StationSettings.Load(), _ => { }).EntityCodeOnImortExport ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault()
        ?? string.Empty;

    /// <summary>
    /// Si el código de la caja está entre los sitios del central.
    /// </summary>
    public static bool LocalCodeKnown(string? localCode, IEnumerable<string> centralCodes) =>
        !string.IsNullOrWhiteSpace(localCode)
        && centralCodes.Any(c => string.Equals(c?.Trim(), localCode.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Lo que el adoptar le pregunta al central antes de nada más: sus sitios, y si este
    /// terminal está entre ellos.
    /// </summary>
    public sealed record AdoptProbe(string? Error, IReadOnlyList<string> CentralCodes, string LocalCode,
        bool LocalCodeKnown);

    public static async Task<AdoptProbe> ProbeAsync(string? cloudUrl, string? user, string? password,
        Action<string> log, CancellationToken ct = default)
    {
        KioskDatabase.Open(log);
        string local = LocalShopCode();
        var config = new Warehouse.Business.ExportImportConfig
        {
            UrlCloud = NormalizeUrl(cloudUrl), UrlCloudUser = user,
            UrlCloudPassword = password, EntityCodeOnImortExport = local,
        };
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        var probe = await new SyncClient(new MySyncApiServiceApp(), http, new CallbackLogger(log))
            .ProbeLocations(config, ct);
        return new AdoptProbe(probe.Error, probe.Codes, local,
            probe.Error == null && LocalCodeKnown(local, probe.Codes));
    }

    /// <summary>
    /// Pasa esta caja a otro sitio del central: cambia el código de su sitio y lo guarda en
    /// los ajustes. Nombre, base y ventas que ya están NO se tocan.
    /// </summary>
    public static void RecodeShop(string? centralCode)
    {
        string code = (centralCode ?? string.Empty).Trim();
        if (code.Length == 0)
            throw new InvalidOperationException(Translator.GetString("Choose one of the central's locations."));
        var config = StationSettings.Load();
        Warehouse.Business.Entities.Location location =
            KioskContext.PickLocation(Warehouse.Business.Entities.Location.GetAll().ToList(), config.EntityCodeOnImortExport);
        location.Code = code;
        location.CommitChanges();
        StationSettings.Save(config.UrlCloud ?? string.Empty, config.UrlCloudUser ?? string.Empty, string.Empty, code);
    }

    /// <summary>
    /// Inventario INICIAL de lo que aporta: una toma de existencias con cada artículo con
    /// existencias positivas en sus existencias actuales. Devuelve el número de la toma.
    /// </summary>
    public static long InitialStockSnapshot(KioskContext context)
    {
        var counts = Warehouse.Business.Entities.Item.GetAll(null, false, false, true, false)
            .Select(i => (Item: i, Have: Inventory.Expected(context, i)))
            .Where(x => x.Have > 0.0005)
            .Select(x => new Inventory.Count(x.Item, x.Have, x.Have)).ToList();
        if (counts.Count == 0)
            throw new InvalidOperationException(Translator.GetString("There is no stock to send as the initial stock: every item is at zero."));
        var taking = Inventory.SaveStockTaking(context, counts,
            Translator.GetString("Initial stock on adopting the central"));
        /* Las marcas del conteo inicial, para que suba como el stock de partida. */
        SyncClient.MarksForInitialStock(taking.Id);
        return taking.Id;
    }

    /// <summary>
    /// Adoptar un central que ya existe. Prueba la conexión, comprueba que el sitio de este
    /// terminal está en el central y sube lo del momento: con
    /// <see cref="SyncClient.AdoptMode.InitialStock"/> como inventario inicial, si no todo el histórico.
    /// </summary>
    public static async Task<Result> AdoptAsync(string cloudUrl, string user, string password,
        SyncClient.AdoptMode mode, KioskContext context, Action<string> log, CancellationToken ct = default)
    {
        KioskDatabase.Open(log);
        string? refusal = AdoptRefusal();
        if (refusal != null)
            return new Result(SyncOutcome.Failed(refusal), KioskDatabase.Counts(), NormalizeUrl(cloudUrl), user);
        AdoptProbe probe = await ProbeAsync(cloudUrl, user, password, log, ct);
        if (probe.Error != null)
            return new Result(SyncOutcome.Failed(probe.Error), KioskDatabase.Counts(), NormalizeUrl(cloudUrl), user);
        /* Sin el sitio en el central, la caja quedaría fuera de su propia tienda. */
        if (!probe.LocalCodeKnown)
            return new Result(SyncOutcome.Failed(string.Format(
                Translator.GetString("The central has no location with the code «{0}»: create it in the web, or give this shop one of the central's codes."),
                probe.LocalCode)), KioskDatabase.Counts(), NormalizeUrl(cloudUrl), user);
        /* Antes de subir nada: FromHere lleva las existencias como conteo inicial; si no,
           sube todo el histórico. */
        if (mode == SyncClient.AdoptMode.InitialStock)
        {
            long taking = InitialStockSnapshot(context);
            log(string.Format(Translator.GetString("Initial stock written as stock taking No. {0}; the history stays on this device."), taking));
        }
        else
            log(Translator.GetString("The whole history goes up, month by month."));
        var config = StationSettings.Save(NormalizeUrl(cloudUrl), user, password, probe.LocalCode);
        log($"Central: {config.UrlCloud} as {config.UrlCloudUser}");
        /* El horizonte de ventas: la marca de la primera puesta en marcha de esta caja. */
        var horizon = new DateTime(Math.Max(1, KioskMarks.GetLong("firstrun.done", 0)));
        /* El adoptar mueve megabytes: techo de diez minutos. */
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        var outcome = await new SyncClient(new MySyncApiServiceApp(), http, new CallbackLogger(log))
            .Adopt(config, mode, horizon, ct);
        return new Result(outcome, KioskDatabase.Counts(), config.UrlCloud, config.UrlCloudUser);
    }

    /// <summary>
    /// Las ventas que esta caja debía y aún no suben. Sin central, ninguna.
    /// </summary>
    public static int PendingSales()
    {
        if (!HasCentral())
            return 0;
        return SyncClient.PendingOperations();
    }

    /// <summary>Hay central guardado que sincronizar.</summary>
    public static bool HasCentral() =>
        !string.IsNullOrWhiteSpace(StationSettings.Load().UrlCloud);

    /// <summary>La dirección como la guarda la tabla: vacía, o con esquema y sin barra final.</summary>
    public static string NormalizeUrl(string? raw)
    {
        string url = (raw ?? string.Empty).Trim();
        if (url.Length == 0)
            return string.Empty;
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            url = "http://" + url;
        return url.TrimEnd('/');
    }

    public sealed class CallbackLogger : ILogger
    {
        private readonly Action<string> sink;
        public CallbackLogger(Action<string> sink) => this.sink = sink;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;
            string text = formatter(state, exception);
            if (exception != null)
                text += " — " + exception.GetBaseException().Message;
            sink(text);
        }
    }
}
