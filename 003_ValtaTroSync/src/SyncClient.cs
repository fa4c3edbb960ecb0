using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Data;

namespace ValtaTro.Sync;

/// <summary>
///     Cliente de sincronización de un nodo contra su Central.  Extrae las operaciones nuevas
///     de la base LOCAL y las sube a la Central (SyncApi/ImportOperations); además baja el
///     catálogo y los saldos (ImportExportItems / ExportAvailable) y los importa localmente.
///     Solo usa el protocolo del controlador SyncApi.
/// </summary>
public sealed class SyncClient
{
    private readonly ISyncApiServiceApp sync;
    private readonly HttpClient http;
    private readonly ILogger log;

    /// <summary>Si en esta pasada llegó a importarse el catálogo o los saldos de la Central.</summary>
    private bool catalogueLanded;

    /// <summary>Horas hacia atrás en que se revisan los tickets ya enviados.</summary>
    private const int HorasDeRevisionDeTickets = 24 * 7;

    /// <summary>Tope de números por pregunta, como el servidor.</summary>
    private const int MaximoDeTicketsPorPregunta = 5000;

    private const string LastOperationsId = "LastExportOperationsID";
    private const string LastPaymentsId = "LastExportPaymentsID";
    private const string LastCashbookId = "LastExportCashbookID";
    private const string LastShiftId = "LastExportShiftID";
    private const string LastPartnersTime = "LastExportPartnersTime";

    /// <summary>Máximo de miniaturas que se intentan bajar en una pasada.</summary>
    private const int MaximoDeImagenesPorPasada = 200;

    public SyncClient(ISyncApiServiceApp sync, HttpClient http, ILogger log)
    {
        this.sync = sync;
        this.http = http;
        this.log = log;
    }

    /// <summary>Una pasada completa: login, catálogo hacia abajo, operaciones hacia arriba.</summary>
    /// <param name="pullImages">Si se ha de bajar la miniatura de cada artículo que tenga una distinta a la de aquí.</param>
    public async Task<SyncOutcome> RunOnce(ExportImportConfig config, CancellationToken ct, bool pullImages = true)
    {
        // The flag is reset at the start of each pass. It is set by the items import and by the
        // stock import, and it is reported even when a later step fails, so the caller knows local
        // data already changed.
        catalogueLanded = false;

        // Cancellation is rethrown below. HttpClient reports its own timeout as
        // TaskCanceledException, which derives from OperationCanceledException, so a timeout also
        // leaves through that rethrow rather than as a failed outcome.
        try
        {
            ApuntarA(config);

            // Sin usuario en sesión, el del nodo (id 1).
            EnsureLoggedUser();

            string token = await Authenticate(http, config, ct);

            if (token == null)

                // La Central rechazó la credencial que lleva el nodo.
                return SyncOutcome.Failed(Translator.GetString("The cloud refused the node's user and password.", null));

            // The token goes into the client's default headers. Every later request on this
            // HttpClient carries it until the next pass replaces it.
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // Se anota lo que la Central dice de la licencia.
            await RecordLicenseGrant(http, ct);

            // Primero el catálogo: si la exportación de operaciones necesita saber qué es un
            // artículo nuevo, mejor que lo sepa al día.
            await PullCatalogues(http, pullImages, null, ct);

            await SyncPartners(http, ct, null);

            int sent = await PushOperations(http, ct);

            // Los turnos que estén cerrados en el nodo y no en la Central.
            sent += await PushShifts(http, ct);

            // Y si a la Central le falta alguno de los tickets que el nodo ya le envió, se reenvían.
            sent += await ResendMissingTickets(http, config, ct);

            // Por último, los saldos de los almacenes configurados.
            await PullAvailability(http, config, ct);

            return new SyncOutcome(null, sent) { CatalogueLanded = catalogueLanded };
        }
        catch (OperationCanceledException)
        {
            // El servicio se apaga consultando ct: no es un fallo de la Central.
            throw;
        }
        catch (Exception ex)
        {
            // Se deja el error a la vista, y CatalogueLanded dice si el catálogo llegó a importarse.
            log.LogWarning(ex, "El nodo no pudo sincronizar con {Cloud}", config.UrlCloud);
            // The pass stops at the first step that throws, so later steps do not run. `with`
            // copies the failed outcome and adds the flag.
            return SyncOutcome.Failed(ex.Message) with { CatalogueLanded = catalogueLanded };
        }
    }

    /// <summary>
    ///     Pasada ligera: baja los artículos sin imágenes, sube operaciones y turnos (y, si se
    ///     pide, reenvía los tickets que falten) y trae los saldos si no queda nada por subir.
    /// </summary>
    public async Task<SyncOutcome> RunLight(ExportImportConfig config, CancellationToken ct, bool checkTickets = false)
    {
        catalogueLanded = false;

        try
        {
            ApuntarA(config);

            EnsureLoggedUser();

            string token = await Authenticate(http, config, ct);

            if (token == null)
                return SyncOutcome.Failed(Translator.GetString("The cloud refused the node's user and password.", null));

            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // Items are pulled without images. Users, currencies, partners and the other
            // catalogues are not touched in this pass.
            await PullItems(http, false, ct);

            // Operaciones y turnos de esta caja salen también desde aquí, en la misma conexión.

            int sent = await PushOperations(http, ct);
            sent += await PushShifts(http, ct);

            // El reenvío de los huecos lo decide quien llama.
            if (checkTickets)
            {
                sent += await ResendMissingTickets(http, config, ct);
            }

            // Y los saldos, pero solo si no quedó nada pendiente de subir.
            int pending = PendingOperations();

            // Stock is pulled only when every pending document of this terminal is already on the
            // central, so the balances it sends include them. Otherwise the local balances stay as
            // they are until a later pass.
            if (pending == 0)
            {
                await PullAvailability(http, config, ct);
            }
            else log.LogInformation("Stock not pulled: {Pending} operation(s) of this terminal are not on the central yet", pending);

            return new SyncOutcome(null, sent) { CatalogueLanded = catalogueLanded };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "The station could not refresh its items and stock from {Cloud}", config.UrlCloud);
            return SyncOutcome.Failed(ex.Message) with { CatalogueLanded = catalogueLanded };
        }
    }

    /// <summary>
    ///     Solo la subida, con su autenticación: operaciones, turnos cerrados y los tickets que
    ///     falten en la Central.
    /// </summary>
    public async Task<SyncOutcome> PushOnly(ExportImportConfig config, CancellationToken ct)
    {
        try
        {
            ApuntarA(config);

            EnsureLoggedUser();

            string token = await Authenticate(http, config, ct);

            if (token == null)
                return SyncOutcome.Failed(Translator.GetString("The cloud refused the node's user and password.", null));

            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            int sent = await PushOperations(http, ct);

            // Y los turnos, si ya están cerrados en el nodo y no en la Central.
            sent += await PushShifts(http, ct);

            sent += await ResendMissingTickets(http, config, ct);

            // No catalogue step runs here, so CatalogueLanded keeps its default in the outcome.
            return new SyncOutcome(null, sent);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "La estación no pudo subir sus operaciones a {Cloud}", config.UrlCloud);
            return SyncOutcome.Failed(ex.Message);
        }
    }

    /// <summary>El resultado de la prueba de localidades: o no llegó a la central, o trae los códigos.</summary>
    public sealed record Probe(string Error, IReadOnlyList<string> Codes);

    /// <summary>
    ///     Asistente de enlace: entra a la central con las credenciales tecleadas y lista sus
    ///     localidades.  Varias pueden compartir código, por eso la lista se deduplica.
    /// </summary>
    public async Task<Probe> ProbeLocations(ExportImportConfig config, CancellationToken ct)
    {
        try
        {
            ApuntarA(config);

            string token = await Authenticate(http, config, ct);

            if (token == null)
                return new Probe(Translator.GetString("The cloud refused the node's user and password.", null), new List<string>());

            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            HttpResponseMessage response = await http.PostAsync(
                "SyncApi/ImportExportLocations",
                new StringContent(JsonConvert.SerializeObject(new ImportExportLocationsListSync { data = new List<ImportExportLocationsSync>() }),
                                  Encoding.UTF8, "application/json"),
                ct);
            await EnsureOk(response, "SyncApi/ImportExportLocations", ct);

            var locations = JsonConvert.DeserializeObject<ImportExportLocationsListSync>(await ReadBody(response, ct));

            // Deleted locations and blank codes are dropped. Codes are trimmed before the
            // case-insensitive dedupe, so "A1" and " a1" count once.
            List<string> codes = (locations?.data ?? new List<ImportExportLocationsSync>())
                                 .Where(l => l != null && l.DeletedDb == 0 && !string.IsNullOrWhiteSpace(l.Code))
                                 .Select(l => l.Code.Trim())
                                 .Distinct(StringComparer.OrdinalIgnoreCase)
                                 .ToList();

            return new Probe(null, codes);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Errors come back inside the Probe; only cancellation is thrown.
            return new Probe(ex.Message, new List<string>());
        }
    }

    /// <summary>Qué subir, además del catálogo y los saldos, la primera vez que un local se une a la Central.</summary>
    public enum AdoptMode
    {
        InitialStock,   // solo lo pendiente desde los marcadores
        History         // además, la historia de operaciones, mes a mes
    }

    /// <summary>
    ///     Adopción de un local por la Central: los catálogos, la historia si el modo la pide,
    ///     las operaciones y turnos pendientes y, al final, los saldos.
    /// </summary>
    public async Task<SyncOutcome> Adopt(ExportImportConfig config, AdoptMode mode, DateTime partnersTouchedSince, CancellationToken ct)
    {
        try
        {
            ApuntarA(config);

            // Sin usuario en sesión, el del nodo (id 1).
            EnsureLoggedUser();

            string token = await Authenticate(http, config, ct);

            if (token == null)

                // La Central rechazó la credencial que lleva el POS.
                return SyncOutcome.Failed(Translator.GetString("The cloud refused the node's user and password.", null));

            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            await RecordLicenseGrant(http, ct);

            // 1. Los catálogos, y los socios tocados aquí desde la fecha indicada.
            await PullCatalogues(http, true, partnersTouchedSince, ct);

            int sent = 0;

            // 2. Si el local ya traía historia, se adopta también la historia.
            if (mode == AdoptMode.History)
            {
                // History goes before PushOperations. The marks it advances leave PushOperations
                // to send only what lies above the highest ids history reached.
                sent += await PushHistory(http, ct);
            }

            // 3. Las operaciones pendientes desde los marcadores.
            sent += await PushOperations(http, ct);

            // 4. Los turnos cerrados.
            sent += await PushShifts(http, ct);

            // 5. Y los saldos.
            await PullAvailability(http, config, ct);

            return new SyncOutcome(null, sent);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "The terminal could not adopt {Cloud}", config.UrlCloud);
            return SyncOutcome.Failed(ex.Message);
        }
    }

    /// <summary>
    ///     Toda la historia de operaciones del local, mes a mes, desde la primera operación hasta hoy.
    /// </summary>
    private async Task<int> PushHistory(HttpClient http, CancellationToken ct)
    {
        DateTime? first = FirstOperationTime();
        if (!first.HasValue) return 0;

        int sent = 0;

        // The windows run from the month of the first operation up to today. A month with neither
        // operations nor cashbook rows is skipped and leaves the marks alone.
        foreach (var (from, to) in MonthWindows(first.Value, DateTime.Now))
        {
            OperationsReportParamsSync p = new()
            {
                startDate = from,
                endDate = to,
                idOperationFrom = -1,
                idPaymentFrom = -1,
                idCashbookFrom = -1,
                objectCode = string.Empty,
                cobrosSueltos = true,
                stockTakingCountedOnly = true
            };

            string payload = JObject.FromObject(p).ToString();

            string json = sync.AsJsonExportOperations(payload, out RootOperationsSync result);

            if (result == null || (result.Operations.Count == 0
                                   && result.CashbookSyncs.Count == 0))
                continue;

            log.LogInformation("History {From:yyyy-MM}: {Operations} operations go up", from, result.Operations.Count);

            HttpResponseMessage response = await http.PostAsync("SyncApi/ImportOperations", Gzipped(json), ct);
            await EnsureOk(response, "SyncApi/ImportOperations", ct);

            SyncResponse back = JsonConvert.DeserializeObject<SyncResponse>(await response.Content.ReadAsStringAsync(ct));
            if (back != null && string.Equals(back.Status, "error", StringComparison.OrdinalIgnoreCase))
                throw new Exception(back.Message);

            // Marks are set after each accepted month. Because SetMark only moves forward, a
            // failure in a later month keeps what earlier months reached. A rerun still starts
            // from the first month, since the windows do not read the marks.
            SetMark(LastOperationsId, result.LastOperationsId);
            SetMark(LastPaymentsId, result.LastPaymentId);
            SetMark(LastCashbookId, result.LastCashbookId);

            sent += result.Operations.Count;
        }

        return sent;
    }

    /// <summary>El momento de la primera operación con signo, o null si no hay ninguna.</summary>
    public static DateTime? FirstOperationTime() =>
        AsDateTime(BusinessDomain.DataAccessProvider.ExecuteScalar(
            "SELECT MIN(UserRealTime) FROM operations WHERE Sign <> 0 AND Acct > 0 AND UserRealTime IS NOT NULL"));

    /// <summary>
    ///     Un valor de fecha tal como lo devuelve el provider: DateTime, ticks (Int64), texto en
    ///     la cultura invariante o en la actual, o texto de ticks.  Cada rama cubre una de esas formas.
    /// </summary>
    public static DateTime? AsDateTime(object value)
    {
        if (value == null || value is DBNull) return null;
        if (value is DateTime date) return date;

        // ticks como número.
        if (value is long tickSource && tickSource > 0) return new DateTime(tickSource);

        // Tick values of zero or less are not treated as ticks and fall through to the text forms.
        string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;

        // The invariant culture is tried before the current one, so text that both cultures can
        // read is taken the invariant way.
        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
            return d;

        // fecha escrita con la cultura actual.
        if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime cultural))
            return cultural;

        // literal de ticks.
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long ticks) && ticks > 0)
            return new DateTime(ticks);

        return null;
    }

    /// <summary>Las ventanas mensuales que cubren desde el mes del primer momento hasta el final del último día.</summary>
    public static IReadOnlyList<(DateTime Desde, DateTime Hasta)> MonthWindows(DateTime first, DateTime last)
    {
        List<(DateTime, DateTime)> windows = new();

        // Worked example: first operation on the 15th of one month, last on the 10th two months
        // later. This gives three windows, one per month. The third ends at midnight after the
        // 10th rather than at the end of its month.
        DateTime cursor = new(first.Year, first.Month, 1);
        DateTime until = last.Date.AddDays(1);

        while (cursor < until)
        {
            DateTime next = cursor.AddMonths(1);
            // Each window starts one second before the 1st of its month, which is the instant the
            // previous window ended. It ends one second before the 1st of the next month, or at
            // the midnight after the last day when that comes first.
            windows.Add((cursor.AddSeconds(-1), next < until ? next.AddSeconds(-1) : until));
            cursor = next;
        }

        return windows;
    }

    /// <summary>
    ///     Marcadores con el inventario inicial como punto de partida: se subirán las operaciones
    ///     desde ese inventario, y no los cobros, la caja ni los turnos anteriores.
    /// </summary>
    public static void MarksForInitialStock(long stockTakingId)
    {
        long firstRowId = BusinessDomain.DataAccessProvider.ExecuteScalar<long>(
            "SELECT COALESCE(MIN(ID), 0) FROM operations WHERE OperType = @type AND Acct = @acct",
            new DbParam("type", (int) OperationType.StockTaking), new DbParam("acct", stockTakingId));

        // Without this check, a stock taking with no rows would force the operations mark to 0.
        // PendingOperations would then count every operation in the base.
        if (firstRowId <= 0)
            throw new InvalidOperationException("The initial stock taking has no rows.");

        // The operations mark is set one below the first row of the stock taking, so the rows
        // counted above the mark start at that row. With a first row of 120 the mark is 119.
        // Payments, cashbook and shifts are set to their current maximum, so nothing already there
        // counts as new.
        ForceMark(LastOperationsId, firstRowId - 1);
        ForceMark(LastPaymentsId, BusinessDomain.DataAccessProvider.ExecuteScalar<long>(
            "SELECT COALESCE(MAX(ID), 0) FROM payments"));
        ForceMark(LastCashbookId, BusinessDomain.DataAccessProvider.ExecuteScalar<long>(
            "SELECT COALESCE(MAX(ID), 0) FROM cashbook"));

        // Los turnos anteriores se quedan donde están.
        ForceMark(LastShiftId, BusinessDomain.DataAccessProvider.ExecuteScalar<long>(
            "SELECT COALESCE(MAX(ID), 0) FROM shift"));
    }

    /// <summary>El comprobante de una venta pedido a la Central, o null si no se pudo traer.</summary>
    public async Task<byte[]> GetSaleDocument(ExportImportConfig config, string locationCode, long number, CancellationToken ct)
    {
        try
        {
            ApuntarA(config);

            string token = await Authenticate(http, config, ct);

            if (token == null) return null;

            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            string payload = JsonConvert.SerializeObject(new { locationCode, number });

            HttpResponseMessage response = await http.PostAsync(
                "SyncApi/SaleDocument", new StringContent(payload, Encoding.UTF8, "application/json"), ct);

            // Any non-success status gives null without logging; only exceptions are logged.
            return response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync(ct) : null;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "No se pudo traer el comprobante de la venta {Number}", number);
            return null;
        }
    }

    /// <summary>
    ///     Operaciones del nodo (por tipo y número) que aún no han subido a la Central, sin contar
    ///     entradas de traslado, recetas, los inventarios que llegaron por SyncApi ni las filas de lo
    ///     esperado de un inventario (SrcDocID 1), que no suben (stockTakingCountedOnly).
    /// </summary>
    public static int PendingOperations()
    {
        long desde = Mark(LastOperationsId);

        // This counts documents, meaning distinct pairs of OperType and Acct, not rows. A
        // three-line sale above the mark counts once.
        return (int) BusinessDomain.DataAccessProvider.ExecuteScalar<long>(
            @"SELECT COUNT(*) FROM (SELECT DISTINCT OperType, Acct FROM operations
                                    WHERE ID > @desde AND Sign <> 0
                                      AND OperType NOT IN (@transferIn, @recipeMaterial, @recipeProduct)
                                      AND NOT (OperType = @stockTaking AND (Note = 'SyncApi' OR SrcDocID = 1))) pendientes",
            new DbParam("desde", desde),
            new DbParam("transferIn", (int) Warehouse.Data.OperationType.TransferIn),
            new DbParam("recipeMaterial", (int) Warehouse.Data.OperationType.RecipeMaterial),
            new DbParam("recipeProduct", (int) Warehouse.Data.OperationType.RecipeProduct),
            new DbParam("stockTaking", (int) Warehouse.Data.OperationType.StockTaking));
    }

    /// <summary>Turnos cerrados en la caja que aún no han subido a la Central (mismo marcador que PushShifts).</summary>
    public static int PendingShifts()
    {
        // There is no one-year window here, unlike PushShifts. Closed shifts older than a year
        // that are above the mark are counted but not sent.
        long desde = Mark(LastShiftId);

        return (int) BusinessDomain.DataAccessProvider.ExecuteScalar<long>(
            "SELECT COUNT(*) FROM shift WHERE ID > @desde AND Status = @cerrado",
            new DbParam("desde", desde), new DbParam("cerrado", (int) Warehouse.Data.ShiftStatus.Closed));
    }

    /// <summary>¿Hay algún turno abierto aquí?</summary>
    public static bool AnyOpenShift() =>
        BusinessDomain.DataAccessProvider.ExecuteScalar<long>(
            "SELECT COUNT(*) FROM shift WHERE Status = @abierto", new DbParam("abierto", (int) Warehouse.Data.ShiftStatus.Open)) > 0;

    /// <summary>
    ///     Apunta el cliente a la Central; a un cliente que ya hizo peticiones no se le puede
    ///     cambiar la dirección, así que solo se pone si es otra.
    /// </summary>
    private void ApuntarA(ExportImportConfig config)
    {
        // The trailing slash makes relative paths such as "SyncApi/Auth" append to the last
        // segment of the base address instead of replacing it. HttpClient throws if BaseAddress
        // changes after its first request, so it is set only when the address differs. Uri
        // equality compares by value.
        Uri nube = new Uri(config.UrlCloud.TrimEnd('/') + "/");

        if (http.BaseAddress != nube)
            http.BaseAddress = nube;
    }

    /// <summary>Garantiza que haya un usuario en sesión: si no, el del nodo (id 1).</summary>
    private static void EnsureLoggedUser()
    {
        if (BusinessDomain.LoggedUser != null)
        {
            return;
        }

        // This runs only when no user is logged in; an existing session user is kept.
        BusinessDomain.LoggedUser = User.GetById(1);
    }

    /// <summary>
    ///     Pregunta a la Central si hay licencia y lo anota con la fecha que ella dé (o la de la
    ///     respuesta, o la local).  Un fallo deja lo anotado como estaba.
    /// </summary>
    private async Task RecordLicenseGrant(HttpClient http, CancellationToken ct)
    {
        try
        {
            HttpResponseMessage response = await http.GetAsync("SyncApi/CheckConnection", ct);

            // A non-success status leaves the recorded grant as it was, just as a network failure
            // does.
            if (!response.IsSuccessStatusCode)
                return;

            (bool licensed, DateTime? localDate) = LicenseGrant.Parse(await response.Content.ReadAsStringAsync(ct));

            // The recorded date is the one in the body if present. Otherwise it is the response
            // Date header converted to local time, and failing that, the local clock.
            DateTime date = localDate
                            ?? response.Headers.Date?.LocalDateTime
                            ?? DateTime.Now;

            LicenseGrant.Record(licensed, date);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Un fallo de red no es argumento ni para dar por licenciado ni para quitar la licencia.
            log.LogInformation("The central did not say whether it is licensed ({Reason}); the grant stays as it was.", ex.Message);
        }
    }

    /// <summary>
    ///     Login contra la Central: devuelve el token, o null si rechaza la credencial.  Si la
    ///     respuesta trae minVersion, se recuerda la versión mínima exigida al terminal.
    /// </summary>
    private static async Task<string> Authenticate(HttpClient http, ExportImportConfig config, CancellationToken ct)
    {
        string payload = JsonConvert.SerializeObject(
            new { username = config.UrlCloudUser, password = config.UrlCloudPassword });

        HttpResponseMessage response = await http.PostAsync(
            "SyncApi/Auth", new StringContent(payload, Encoding.UTF8, "application/json"), ct);

        // Any non-success status yields null, not only a refused credential, and callers report it
        // as a rejected user and password. A success body without a token also yields null.
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        JObject login = JObject.Parse(await response.Content.ReadAsStringAsync(ct));
        JToken target = login["minVersion"];
        if (target != null)
        {
            // minVersionMandatory is read as an optional bool; a missing value means false.
            MinimumTerminalVersion.Remember(
                new MinimumTerminalVersion.Requirement(target.ToString(), (bool?) login["minVersionMandatory"] ?? false));
        }

        return login["token"]?.ToString();
    }

    /// <summary>
    ///     Trae un catálogo COMPLETO de la Central y lo aplica en la base local.
    /// </summary>
    private async Task PullCatalogue<T>(
        HttpClient http, string path, T empty, Action<string> apply, CancellationToken ct, bool missingIsOk = false)
    {
        HttpResponseMessage response = await http.PostAsync(
            path, new StringContent(JsonConvert.SerializeObject(empty), Encoding.UTF8, "application/json"), ct);

        // Una Central más vieja puede no conocer alguna ruta: si se admite, se conserva lo que hay.
        if (missingIsOk && response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            log.LogInformation("The central does not have {Path}; this terminal keeps what it has.", path);
            return;
        }

        // 404 is tolerated only when missingIsOk. Any other non-success status throws with the
        // path, status and body, and apply does not run.
        await EnsureOk(response, path, ct);
        apply(await ReadBody(response, ct));
    }

    /// <summary>
    ///     Apunta qué monedas tiene la Central.  Best-effort: si no se puede leer, se queda como esté.
    /// </summary>
    private void RememberCurrencies(string json)
    {
        try
        {
            List<ImportExportCurrencySync> currencies = JsonConvert.DeserializeObject<ImportExportCurrencyListSync>(json)?.data;

            if (currencies is not { Count: > 0 })
            {
                return;
            }

            StationCurrencies.Save(currencies.Select(c => c.Name));
        }
        catch (Exception ex)
        {
            log.LogInformation("No se pudo apuntar qué monedas tiene la central ({Motivo}).", ex.Message);
        }
    }

    /// <summary>
    ///     Baja la miniatura de cada artículo cuya huella no coincide con la de aquí, con un tope
    ///     por pasada; lo que sobra queda para la siguiente.
    /// </summary>
    private async Task PullItemImages(HttpClient http, string itemsJson, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(itemsJson))
        {
            return;
        }

        List<ImportExportItemSync> remotos;

        try
        {
            // A body that cannot be parsed skips the images without failing the pass.
            remotos = JsonConvert.DeserializeObject<ImportExportItemListSync>(itemsJson)?.data ?? new List<ImportExportItemSync>();
        }
        catch (Exception)
        {
            return;
        }

        List<ImportExportItemSync> fichas = remotos
                                            .Where(r => r.Id != null && !string.IsNullOrEmpty(r.ImageStamp) && !string.IsNullOrEmpty(r.Code))
                                            .ToList();

        if (fichas.Count == 0)
        {
            return;
        }

        // Codes are matched case-insensitively. When two local items share a code, the first one
        // returned keeps it.
        Dictionary<string, long> idLocalPorCodigo = new(StringComparer.InvariantCultureIgnoreCase);

        foreach (Item item in Item.GetAll(null, false, false, true, false))
        {
            if (!string.IsNullOrEmpty(item.Code) && !idLocalPorCodigo.ContainsKey(item.Code))
                idLocalPorCodigo[item.Code] = item.Id;
        }

        Dictionary<long, string> huellasLocales = HuellasLocales();

        int bajadas = 0, fallidas = 0, pendientes = 0;

        foreach (ImportExportItemSync remoto in fichas)
        {
            if (!idLocalPorCodigo.TryGetValue(remoto.Code, out long idLocal))
                continue;

            // The stamp of a stored thumbnail is kept in its Description, as GuardarMiniatura
            // writes it. An equal stamp means the image is current, so it is skipped.
            if (huellasLocales.TryGetValue(idLocal, out string local) && local == remoto.ImageStamp)
                continue;

            // The cap counts downloads and failures together. Anything beyond it is only counted
            // as pending, and it is picked up on a later pass because its stamp still differs.
            if (bajadas + fallidas >= MaximoDeImagenesPorPasada)
            {
                pendientes++;
                continue;
            }

            try
            {
                HttpResponseMessage respuesta = await http.GetAsync($"___ItemPhotos/_thumbs/{remoto.Id}", ct);

                byte[] bytes = respuesta.IsSuccessStatusCode ? await respuesta.Content.ReadAsByteArrayAsync(ct) : null;

                if (bytes == null || bytes.Length == 0)
                {
                    fallidas++;
                    continue;
                }

                GuardarMiniatura(idLocal, bytes, FormatoDeImagen(bytes, respuesta.Content.Headers.ContentType?.MediaType), remoto.ImageStamp);
                bajadas++;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                fallidas++;
                log.LogWarning(ex, "No se pudo bajar la foto del artículo {Code}", remoto.Code);
            }
        }

        if (bajadas > 0 || fallidas > 0 || pendientes > 0)
        {
            log.LogInformation("Fotos de artículos: {Bajadas} bajadas, {Fallidas} fallidas, {Pendientes} para la próxima pasada",
                               bajadas, fallidas, pendientes);
        }
    }

    /// <summary>La huella de la miniatura de esta casa, por id de artículo.</summary>
    private static Dictionary<long, string> HuellasLocales()
    {
        Dictionary<long, string> huellas = new();

        // If the read fails, the map is empty. Every item with a remote stamp then looks changed
        // and is downloaded, up to the per-pass cap.
        try
        {
            using System.Data.IDataReader r = BusinessDomain.DataAccessProvider.ExecuteReader(
                "SELECT GoodsID, Description FROM goodsimages WHERE IsThumbnail <> 0 AND Position = 0");

            while (r.Read())
            {
                if (!r.IsDBNull(0))
                    huellas[Convert.ToInt64(r[0])] = r.IsDBNull(1) ? string.Empty : Convert.ToString(r[1]);
            }
        }
        catch (Exception)
        {
            // Si no se puede leer, se trata como si no estuviera.
        }

        return huellas;
    }

    /// <summary>
    ///     El tipo de imagen según sus primeros bytes; si no se reconoce, el que diga la cabecera,
    ///     y si no hay cabecera, JPEG.
    /// </summary>
    internal static string FormatoDeImagen(byte[] bytes, string header)
    {
        if (bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
            return "image/png";

        if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
            return "image/jpeg";

        if (bytes.Length >= 4 && bytes[0] == 'G' && bytes[1] == 'I' && bytes[2] == 'F')
            return "image/gif";

        if (bytes.Length >= 12 && bytes[8] == 'W' && bytes[9] == 'E' && bytes[10] == 'B' && bytes[11] == 'P')
            return "image/webp";

        // Bytes que no se reconocen: se pasa lo que diga la cabecera.
        if (!string.IsNullOrWhiteSpace(header))
            return header.Contains('/') ? header : "image/" + header;

        return "image/jpeg";
    }

    private static void GuardarMiniatura(long itemId, byte[] bytes, string format, string huella)
    {
        // If a thumbnail already exists at position 0 it is overwritten; otherwise a new one is
        // created at that position.
        ItemImage imagen = ItemImage.Get(itemId, 0, true);

        if (imagen == null)
        {
            imagen = new ItemImage { ItemId = itemId, Position = 0, IsThumbnail = true };
        }

        imagen.Data = bytes;
        imagen.Format = format;
        imagen.Description = huella;
        imagen.CommitChanges();
    }

    /// <summary>
    ///     Los modificadores de cocina de la Central; si no los da, se conservan los de aquí.
    /// </summary>
    private async Task PullModifiers(HttpClient http, CancellationToken ct)
    {
        try
        {
            HttpResponseMessage response = await http.GetAsync("SyncApi/Modifiers", ct);

            if (!response.IsSuccessStatusCode)
            {
                log.LogInformation("La central no da los modificadores de cocina ({Code}); se conservan los de aquí.",
                    (int)response.StatusCode);
                return;
            }

            List<Warehouse.Business.Restaurant.RestaurantModifier> modificadores =
                Warehouse.Business.Restaurant.RestaurantModifiers.FromJson(await ReadBody(response, ct));

            if (modificadores != null)
            {
                Warehouse.Business.Restaurant.RestaurantModifiers.Save(modificadores);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            log.LogInformation("La central no dio los modificadores de cocina ({Motivo}); se conservan los de aquí.", ex.Message);
        }
    }

    private async Task PullCatalogues(HttpClient http, bool pullImages, DateTime? partnersTouchedSince, CancellationToken ct)
    {
        // The order is users, currencies, company, kitchen modifiers, locations, items, payment
        // types, label templates, then partners. A throw in any of them stops the rest.
        await PullCatalogue(
            http, "SyncApi/ImportExportUsers", new ImportExportUserListSync { data = new List<ImportExportUserSync>() },
            json => sync.AsJsonImportExportUsers(json, false), ct);

        await PullCatalogue(
            http, "SyncApi/ImportExportCurrencies", new ImportExportCurrencyListSync { data = new List<ImportExportCurrencySync>() },
            json =>
            {
                sync.AsJsonImportExportCurrencies(json, false);
                RememberCurrencies(json);
            }, ct);

        // La ficha de la empresa: si la Central no la da, se conserva la de aquí.
        try
        {
            // This call is wrapped because PullCatalogue throws on any non-success status. The
            // other catalogues end the pass when they fail, except label templates on 404.
            await PullCatalogue(
                http, "SyncApi/ImportExportCompany", new ImportExportCompanyListSync(),
                json => sync.AsJsonImportExportCompany(json, false), ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            log.LogInformation("La central no dio la ficha de la empresa ({Motivo}); se conserva la de aquí.", ex.Message);
        }

        // Los modificadores de cocina.
        await PullModifiers(http, ct);

        await PullCatalogue(
            http, "SyncApi/ImportExportLocations", new ImportExportLocationsListSync { data = new List<ImportExportLocationsSync>() },
            json => sync.AsJsonImportExportLocations(json, false), ct);

        await PullItems(http, pullImages, ct);

        await PullCatalogue(
            http, "SyncApi/ImportExportPaymentsTypes", new ImportExportPaymentsTypesListSync { data = new List<ImportExportPaymentsTypesSync>() },
            json => sync.AsJsonImportExportPaymentsTypes(json, false), ct);

        // Plantillas de etiqueta: una Central que no las tenga no corta la pasada.
        await PullCatalogue(
            http, "SyncApi/ImportExportLabelTemplates", new ImportExportLabelTemplateListSync { data = new List<ImportExportLabelTemplateSync>() },
            json => sync.AsJsonImportExportLabelTemplates(json, false), ct, true);

        // Y los socios, en ambos sentidos.
        await SyncPartners(http, ct, partnersTouchedSince);
    }

    /// <summary>
    ///     El catálogo de artículos de la Central: sube con la petición los artículos tocados aquí
    ///     y, si se pide, baja después las miniaturas.
    /// </summary>
    private async Task PullItems(HttpClient http, bool pullImages, CancellationToken ct)
    {
        string itemsJson = null;

        // La selección de catálogo de la estación: sus grupos se mandan en el propio pedido
        // y la Central los recorta; sin estación configurada, la petición va limpia y sale
        // el catálogo entero.
        IReadOnlyList<string> grupos = StationCatalog.GroupNames();

        if (grupos.Count > 0)
        {
            log.LogInformation("Del catálogo se piden {Grupos} grupo(s): {Nombres}", grupos.Count, string.Join(", ", grupos));
        }

        // Lo que esta casa cambió desde la última pasada sube junto con la petición.
        IReadOnlyList<string> pendienteCodigos = PendingItems.Codes();

        List<ImportExportItemSync> tocados = LocalItemsPending(pendienteCodigos);

        if (tocados.Count > 0)
        {
            log.LogInformation("Items touched on the station: {Count} go up with the request", tocados.Count);
        }

        // The apply step runs only when the request succeeds. If it fails, the captured codes stay
        // pending and go up again with the next request.
        await PullCatalogue(
            http, "SyncApi/ImportExportItems",
            new ImportExportItemListSync { data = tocados, groups = grupos.ToList() },
            json =>
            {
                itemsJson = json;
                sync.AsJsonImportExportItems(json, false);
                // The flag is set only after the import returned. A failure inside the import
                // leaves the flag as it was.
                catalogueLanded = true;

                // Solo los que salieron: lo tocado mientras viajaba se queda para la próxima pasada.
                PendingItems.Remove(pendienteCodigos);
            }, ct);

        if (pullImages)
        {
            await PullItemImages(http, itemsJson, ct);
        }
    }

    /// <summary>
    ///     Los socios: suben los tocados aquí desde la fecha indicada (o desde la última pasada),
    ///     se importan los que devuelve la Central, y lo que resulte por mandar se envía a
    ///     SyncApi/ImportPartners.
    /// </summary>
    private async Task SyncPartners(HttpClient http, CancellationToken ct, DateTime? touchedSince = null)
    {
        // The mark holds DateTime.Now ticks in local time and is read back with new
        // DateTime(ticks).
        long desde = Mark(LastPartnersTime);

        // An explicit date always wins. Without one, the first pass (mark 0) uploads no partners
        // and only downloads. Later passes upload the partners touched since the previous pass.
        ImportExportPartnersListSync subida = new()
        {
            data = touchedSince.HasValue
                ? LocalPartnersSince(touchedSince.Value)
                : desde > 0 ? LocalPartnersSince(new DateTime(desde)) : new List<ImportExportPartnerSync>()
        };

        if (subida.data.Count > 0)
        {
            log.LogInformation("Socios tocados en la estación: {Count} suben con la petición", subida.data.Count);
        }

        HttpResponseMessage response = await http.PostAsync(
            $"SyncApi/ImportExportPartners?since={desde.ToString(CultureInfo.InvariantCulture)}",
            new StringContent(JsonConvert.SerializeObject(subida), Encoding.UTF8, "application/json"), ct);
        await EnsureOk(response, "SyncApi/ImportExportPartners", ct);

        string porMandar = sync.AsJsonImportExportPartners(await ReadBody(response, ct), true, -1, true);

        // The mark is set after the downloaded partners are imported and before the result is sent
        // back.
        SetMark(LastPartnersTime, DateTime.Now.Ticks);

        if (string.IsNullOrWhiteSpace(porMandar))
        {
            return;
        }

        HttpResponseMessage envio = await http.PostAsync(
            "SyncApi/ImportPartners", new StringContent(porMandar, Encoding.UTF8, "application/json"), ct);

        if (envio.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            // Central sin ImportPartners: se ofrecen otra vez en la próxima pasada.
            log.LogInformation("The central does not take partners yet; they are offered again on the next pass.");
            return;
        }

        await EnsureOk(envio, "SyncApi/ImportPartners", ct);
    }

    /// <summary>
    ///     Las fichas de socios de esta casa (id > 1) cambiadas desde una fecha, en formato del POST.
    /// </summary>
    public static List<ImportExportPartnerSync> LocalPartnersSince(DateTime since)
    {
        string grupoPorDefecto = null;
        List<ImportExportPartnerSync> fichas = new();

        foreach (Partner p in Partner.GetAllByUserRealTime(since))
        {
            // Partner id 1 and partners without a code are never uploaded.
            if (p is not { Id: > 1 } || string.IsNullOrWhiteSpace(p.Code))
                continue;

            string grupo = p.GroupName;
            if (string.IsNullOrWhiteSpace(grupo))
            {
                // The fallback group is looked up at most once per call. It is the first non-blank
                // group name, or "Default" when there is none.
                grupo = grupoPorDefecto ??= PartnersGroup.GetAll().Select(g => g.Name).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "Default";
            }

            fichas.Add(new ImportExportPartnerSync
            {
                Code = p.Code,
                Name = p.Name,
                Note = p.Note,
                Address = p.Address,
                City = p.City,
                Phone = p.Telephone,
                Email = p.Email,
                BankName = p.BankName,
                BankCode = p.BankCode,
                PriceGroup = (int)p.PriceGroup,
                Group = grupo,
                CardNumber = p.CardNumber,
            });
        }

        return fichas;
    }

    /// <summary>
    ///     Los artículos de la casa con esos códigos, en el formato de la petición de catálogo.
    /// </summary>
    public static List<ImportExportItemSync> LocalItemsPending(IEnumerable<string> codes)
    {
        List<ImportExportItemSync> fichas = new();
        // Every uploaded item is labelled with the default currency's name, which is null when
        // there is no default currency.
        string moneda = Currency.Default?.Name;

        foreach (string code in codes ?? Enumerable.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(code))
                continue;

            Item item = Item.GetByCode(code, false);

            // Codes that no longer resolve, or that point to a deleted item, are left out.
            // PendingItems still clears them after the pull, because it removes the whole captured
            // list.
            if (item == null || item.Id <= 0 || item.Deleted)
                continue;

            VATGroup iva = item.GetVATGroup();

            fichas.Add(new ImportExportItemSync
            {
                Code = item.Code,
                Barcode = item.BarCode,
                Barcode2 = item.BarCode2,
                Barcode3 = item.BarCode3,
                Name = item.Name,
                Name2 = item.Name2,
                Description = item.Description,
                Currency = moneda,
                Price = item.RetailPrice,
                PriceWP = item.WholesalePrice,
                Price1 = item.PriceGroup1,
                Price2 = item.PriceGroup2,
                Price3 = item.PriceGroup3,
                Price4 = item.PriceGroup4,
                Price5 = item.PriceGroup5,
                Price6 = item.PriceGroup6,
                Price7 = item.PriceGroup7,
                Price8 = item.PriceGroup8,
                Cost = item.Cost,
                Unit = item.MUnit,
                Category = item.GroupName,
                CategoryId = item.GroupId,
                Catalog1 = item.Catalog,
                Catalog2 = item.Catalog2,
                Catalog3 = item.Catalog3,
                VatGroup = iva?.Name,
                VatRate = iva?.VatValue
            });
        }

        return fichas;
    }

    /// <summary>
    ///     Sube las operaciones, cobros y movimientos de caja nuevos desde los marcadores y, si la
    ///     Central los acepta, avanza los marcadores.
    /// </summary>
    private async Task<int> PushOperations(HttpClient http, CancellationToken ct)
    {
        string payload = JObject.FromObject(new OperationsReportParamsSync
        {
            idOperationFrom = Mark(LastOperationsId),
            idPaymentFrom = Mark(LastPaymentsId),
            idCashbookFrom = Mark(LastCashbookId),
            objectCode = string.Empty,
            cobrosSueltos = true,
            stockTakingCountedOnly = true
        }).ToString();

        string json = sync.AsJsonExportOperations(payload, out RootOperationsSync result);

        // Nothing is posted and no mark changes.
        if (result == null)
        {
            // Nada nuevo.
            return 0;
        }

        HttpResponseMessage response = await http.PostAsync("SyncApi/ImportOperations", Gzipped(json), ct);
        await EnsureOk(response, "SyncApi/ImportOperations", ct);

        // A success status whose body carries "error" still counts as a failure.
        SyncResponse back = JsonConvert.DeserializeObject<SyncResponse>(await response.Content.ReadAsStringAsync(ct));

        if (back != null && string.Equals(back.Status, "error", StringComparison.OrdinalIgnoreCase))
            throw new Exception(back.Message);

        // The marks advance only after the central answered with success and without an "error"
        // status. Any failure throws before this point, so the same batch is built again on the
        // next pass.
        SetMark(LastOperationsId, result.LastOperationsId);
        SetMark(LastPaymentsId, result.LastPaymentId);
        SetMark(LastCashbookId, result.LastCashbookId);

        return result.Operations?.Count ?? 0;
    }

    /// <summary>
    ///     Los turnos cerrados en esta caja desde el último marcador (el ID), del último año,
    ///     en su propia petición HTTP.
    /// </summary>
    private async Task<int> PushShifts(HttpClient http, CancellationToken ct)
    {
        long desde = Mark(LastShiftId);

        // Only closed shifts above the mark are considered, from one year before today to the end
        // of today. When DataProviderExtender is null, nothing is sent and the mark stays.
        List<Shift> pendientes = Warehouse.OperationsMelleNor.ConfigurationNeo.DataProviderExtender == null
            ? new List<Shift>()
            : BusinessDomain.DataAccessProvider.GetAllShift<Shift>(DateTime.Today.AddYears(-1), DateTime.Today.AddDays(1))
                                            .Where(s => s != null && s.Id > desde && s.Status == Warehouse.Data.ShiftStatus.Closed)
                                            .OrderBy(s => s.Id)
                                            .ToList();

        if (pendientes.Count == 0)
        {
            return 0;
        }

        ShiftListSync lista = new();

        foreach (Shift s in pendientes)
        {
            Location tienda = Location.GetById(s.LocationId);

            if (tienda == null || string.IsNullOrWhiteSpace(tienda.Code))
                continue;

            lista.data.Add(new ShiftSync
            {
                objectCode = tienda.Code,
                userCode = User.GetById(s.UserId)?.Code ?? string.Empty,
                DateTimeOpen = s.DateTimeOpen,
                DateTimeClose = s.DateTimeClose,
                TotalOpen = s.TotalOpen,
                TotalFinal = s.TotalFinal,
                TotalWithdrawal = s.TotalWithdrawal,
                DiffClose = s.DiffClose,
                Description = s.Description ?? string.Empty,
                Details = s.Details ?? string.Empty,
                Status = (int)s.Status
            });
        }

        if (lista.data.Count == 0)
        {
            return 0;
        }

        HttpResponseMessage response = await http.PostAsync(
            "SyncApi/ImportShifts", new StringContent(JsonConvert.SerializeObject(lista), Encoding.UTF8, "application/json"), ct);

        // On 404 the mark stays, so the same shifts are offered on the next pass. Any other
        // non-success status throws through EnsureOk.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            // Central sin ImportShifts: los turnos se ofrecen otra vez en la próxima pasada.
            log.LogInformation("La central no admite turnos todavía: quedan {Count} por subir", lista.data.Count);
            return 0;
        }

        await EnsureOk(response, "SyncApi/ImportShifts", ct);

        SyncResponse back = JsonConvert.DeserializeObject<SyncResponse>(await ReadBody(response, ct));

        if (back != null && string.Equals(back.Status, "error", StringComparison.OrdinalIgnoreCase))
            throw new Exception(back.Message);

        // The mark jumps to the highest id in the pending list, which is ordered by id. Shifts
        // skipped above for a location without a code are passed over too, so they are not offered
        // again.
        SetMark(LastShiftId, pendientes[^1].Id);

        return lista.data.Count;
    }

    /// <summary>
    ///     Pregunta a la Central qué tickets recientes de cada local le faltan y se los reenvía.
    /// </summary>
    private async Task<int> ResendMissingTickets(HttpClient http, ExportImportConfig config, CancellationToken ct)
    {
        int enviados = 0;

        // A failure for one location is logged and the loop goes on. Tickets count as resent only
        // when the central confirms without "error". No mark changes here, so the check repeats on
        // every pass that calls it.
        foreach (string code in LocationCodes(config))
        {
            ct.ThrowIfCancellationRequested();

            // This takes the sale numbers of the last 168 hours (24 × 7), at most 5000 per
            // question.
            List<long> acctsProcesados = Warehouse.OperationsMelleNor.ConfigurationNeo.DataProviderExtender
                .GetSaleAcctsSince(code, HorasDeRevisionDeTickets, MaximoDeTicketsPorPregunta);

            if (acctsProcesados == null || acctsProcesados.Count == 0)
                continue;

            string pregunta = JsonConvert.SerializeObject(new CheckTicketsParamsSync { objectCode = code, ticketNumbers = acctsProcesados });

            HttpResponseMessage respuesta = await http.PostAsync(
                "SyncApi/CheckTickets", new StringContent(pregunta, Encoding.UTF8, "application/json"), ct);

            if (!respuesta.IsSuccessStatusCode)
            {
                log.LogWarning("El nodo no pudo consultar los tickets de {Code} ({Status})", code, (int)respuesta.StatusCode);
                continue;
            }

            List<long> faltan = JsonConvert.DeserializeObject<List<long>>(await respuesta.Content.ReadAsStringAsync(ct)) ?? new List<long>();

            if (faltan.Count == 0)
                continue;

            string reenvio = sync.AsJsonExportOperations(
                JObject.FromObject(new OperationsReportParamsSync
                {
                    idOperationFrom = -1, idPaymentFrom = -1, idCashbookFrom = -1,
                    objectCode = code, acctsToResend = faltan
                }).ToString(), out _);

            HttpResponseMessage envio = await http.PostAsync("SyncApi/ImportOperations", Gzipped(reenvio), ct);

            string cuerpoEnvio = await envio.Content.ReadAsStringAsync(ct);
            SyncResponse confirmacion = envio.IsSuccessStatusCode ? JsonConvert.DeserializeObject<SyncResponse>(cuerpoEnvio) : null;

            if (confirmacion == null || string.Equals(confirmacion.Status, "error", StringComparison.OrdinalIgnoreCase))
            {
                log.LogWarning("El nodo reenvió {Count} tickets de {Code} y la central los rechazó: {Detail}",
                               faltan.Count, code, cuerpoEnvio);
            }
            else
            {
                ApplicationLogEntry.AddNew("Sync: reenviados " + faltan.Count + (faltan.Count == 1 ? " ticket" : " tickets") + " de " + code);
                enviados += faltan.Count;
            }
        }

        return enviados;
    }

    /// <summary>
    ///     Los códigos de los locales de la base, sin repetir; si no hay ninguno, los de la
    ///     configuración de exportación.
    /// </summary>
    private static IEnumerable<string> LocationCodes(ExportImportConfig config)
    {
        // Distinct here is case-sensitive, unlike the list in ProbeLocations.
        List<string> codes = (Warehouse.OperationsMelleNor.ConfigurationNeo.DataProviderExtender.GetAllLocationCodes()?.Select(l => l.Code) ?? Enumerable.Empty<string>())
                                  .Where(c => !string.IsNullOrWhiteSpace(c))
                                  .Distinct()
                                  .ToList();

        if (codes.Count > 0)
            return codes;

        // The fallback is the comma-separated codes in the configuration, trimmed, with blanks
        // dropped. With none configured, no location is checked.
        return (config.EntityCodeOnImortExport ?? string.Empty)
               .Split(',', StringSplitOptions.RemoveEmptyEntries)
               .Select(c => c.Trim())
               .Where(c => c.Length > 0);
    }

    private async Task PullAvailability(HttpClient http, ExportImportConfig config, CancellationToken ct)
    {
        string codes = config.EntityCodeOnImortExport;

        // Without configured codes nothing is pulled, and this step does not set catalogueLanded.
        if (string.IsNullOrWhiteSpace(codes))
            return;

        string payload = JObject.FromObject(new AvailableReportParamsSync { objectCodes = codes }).ToString();

        // The whole parameter object travels escaped in the query string of a GET.
        HttpResponseMessage response = await http.GetAsync(
            "SyncApi/ExportAvailable?data=" + Uri.EscapeDataString(payload), ct);
        await EnsureOk(response, "SyncApi/ExportAvailable", ct);

        sync.AsJsonImportAvailable(await ReadBody(response, ct));
        catalogueLanded = true;
    }

    /// <summary>
    ///     El JSON comprimido con gzip, marcado con su Content-Encoding.
    /// </summary>
    private static ByteArrayContent Gzipped(string json)
    {
        byte[] raw = Encoding.UTF8.GetBytes(json);
        // leaveOpen keeps the MemoryStream usable after the GZipStream is disposed. The gzip
        // trailer is written only on that dispose, so ToArray must come after the using block.
        MemoryStream output = new();

        using (GZipStream gz = new(output, CompressionLevel.Optimal, leaveOpen: true))
            gz.Write(raw, 0, raw.Length);

        return new ByteArrayContent(output.ToArray())
               {
                   Headers = { ContentType = new MediaTypeHeaderValue("application/json"), ContentEncoding = { "gzip" } }
               };
    }

    /// <summary>
    ///     El cuerpo de la respuesta, descomprimido si vino en gzip.
    /// </summary>
    private static async Task<string> ReadBody(HttpResponseMessage response, CancellationToken ct)
    {
        return Decode(await response.Content.ReadAsByteArrayAsync(ct));
    }

    /// <summary>
    ///     ¿Empiezan los bytes con la cabecera de gzip?
    /// </summary>
    public static bool LooksGzipped(byte[] bytes) => bytes is { Length: >= 2 } && bytes[0] == 0x1F && bytes[1] == 0x8B;

    /// <summary>
    ///     El texto UTF-8 de los bytes, descomprimiéndolos antes si son gzip.
    /// </summary>
    public static string Decode(byte[] bytes)
    {
        // Compression is detected from the first two bytes rather than from Content-Encoding, so a
        // compressed body is read correctly whatever its headers say. A null array gives an empty
        // string.
        if (!LooksGzipped(bytes))
        {
            return bytes == null ? string.Empty : Encoding.UTF8.GetString(bytes);
        }

        using MemoryStream input = new(bytes);
        using GZipStream gz = new(input, CompressionMode.Decompress);
        using StreamReader reader = new(gz, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private static async Task EnsureOk(HttpResponseMessage response, string path, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
            return;

        // The message carries the path, the status code and the body. It becomes the error text of
        // the failed outcome.
        string error = await response.Content.ReadAsStringAsync(ct);
        throw new Exception($"{path}: {(int) response.StatusCode} {error}");
    }

    // —— marcadores (CustomConfig, configuración propia de este cliente) ————————————

    /// <summary>El valor guardado en un marcador, o 0 si no se entiende.</summary>
    public static long ParseMark(string raw) => long.TryParse(raw, out long value) && value > 0 ? value : 0;

    private static long Mark(string key)
    {
        CustomConfig stored = CustomConfig.Get(ExportImportConfig.EXPORT_IMPORT_CATEGORY,
            ExportImportConfig.EXPORT_IMPORT_PROFILE, key, string.Empty, null, false).FirstOrDefault();

        // Data holds the number as UTF-8 text. A missing row, missing data, unparseable text or a
        // value not above 0 all read as 0.
        return ParseMark(stored?.Data == null ? null : Encoding.UTF8.GetString(stored.Data));
    }

    /// <summary>
    /// Unlike SetMark, this writes the value even when it is lower than the stored one. Negative
    /// values are stored as 0.
    /// </summary>
    private static void ForceMark(string key, long value)
    {
        CustomConfig stored = CustomConfig.Get(ExportImportConfig.EXPORT_IMPORT_CATEGORY,
            ExportImportConfig.EXPORT_IMPORT_PROFILE, key, string.Empty, null, false).FirstOrDefault();

        if (stored == null || stored.Id == 0)
        {
            stored = new CustomConfig
                     {
                         Category = ExportImportConfig.EXPORT_IMPORT_CATEGORY,
                         Profile = ExportImportConfig.EXPORT_IMPORT_PROFILE,
                         Key = key,
                         SubKey = string.Empty,
                         Format = "bin",
                         UserId = BusinessDomain.LoggedUser?.Id ?? 1,
                         Data = Encoding.UTF8.GetBytes(Math.Max(0, value)
                                                           .ToString(CultureInfo.InvariantCulture))
                     };
        }
        else
        {
            stored.Data = Encoding.UTF8.GetBytes(Math.Max(0, value).ToString(CultureInfo.InvariantCulture));
        }

        stored.CommitChanges();
    }

    private static void SetMark(string key, long value)
    {
        // Marks only move forward. Zero, a negative value, or a value not above the stored one is
        // ignored. Moving a mark back takes ForceMark.
        if (value <= 0 || value <= Mark(key))
        {
            return;
        }

        CustomConfig stored = CustomConfig.Get(ExportImportConfig.EXPORT_IMPORT_CATEGORY,
            ExportImportConfig.EXPORT_IMPORT_PROFILE, key, string.Empty, null, false).FirstOrDefault();

        if (stored == null || stored.Id == 0)
        {
            stored = new CustomConfig
                     {
                         Category = ExportImportConfig.EXPORT_IMPORT_CATEGORY,
                         Profile = ExportImportConfig.EXPORT_IMPORT_PROFILE,
                         Key = key,
                         SubKey = string.Empty,
                         Format = "bin",
                         UserId = BusinessDomain.LoggedUser?.Id ?? 1,
                         Data = Encoding.UTF8.GetBytes(value.ToString())
                     };
        }
        else
        {
            stored.Data = Encoding.UTF8.GetBytes(value.ToString());
        }

        stored.CommitChanges();
    }
}
