/*
 * Starts the web server the terminals sync with. It first connects to SQLite or MySQL from the
 * "Central" settings, creating the database when it is missing. It then adds a first admin user,
 * the listed locations and the minimum terminal version as needed. Every request passes through
 * two middlewares: a one-slot semaphore that serves requests one at a time, then a bearer-token
 * check against tokens that /SyncApi/Auth keeps in memory. The sync routes read the body, which
 * may be gzip-compressed, and pass it to MySyncApiServiceApp. Any exception in a route wrapped by
 * Run becomes a 500 JSON error.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValtaTro.Sync;
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Restaurant;
using Warehouse.Data;
using Warehouse.OperationsMelleNor;

// The Central: the server the terminals sync with, over its own database, through MySyncApiServiceApp.
// Settings (command line --Central:Name=value or environment Central__Name): Provider (sqlite or mysql),
// Server, Port, User, Password, Database (default "central"), AdminPassword (the first user's, needed on a new database),
// Locations (CODE=Name;CODE=Name: the shop's locations, made at start when missing), MinimumTerminalVersion and
// MinimumTerminalVersionMandatory (true or false: the requirement the terminals get at sign-in, saved at start).
// Locations and the minimum version stand in for the web back office, which is not part of this program.
var builder = WebApplication.CreateBuilder(args);
var settings = builder.Configuration.GetSection("Central");
var app = builder.Build();

CoreBootstrap.EnsureStarted("ValtaTro", "SyneVik", null);
var database = settings["Database"] ?? "central";
// Any Provider value other than "mysql", including none, selects SQLite.
var mysql = string.Equals(settings["Provider"], "mysql", StringComparison.OrdinalIgnoreCase);
if (!BusinessDomain.TryConnect(mysql ? "Warehouse.Data.MySQL.DataProvider" : "Warehouse.Data.SQLite.DataProvider",
        settings["Server"] ?? string.Empty, uint.TryParse(settings["Port"], out var port) ? port : 0, string.Empty, 0,
        settings["User"] ?? string.Empty, settings["Password"] ?? string.Empty, string.Empty)) // the server: the database may not exist yet
    throw new InvalidOperationException("The Central cannot open its database provider.");

// Later code needs the SQL provider's database creation, selection and raw query calls, hence this
// cast.
var provider = (Warehouse.Data.SQL.DataProvider)BusinessDomain.DataAccessProvider;
var fresh = !provider.CheckDatabaseExists(database);
if (fresh)
    provider.CreateDatabase(database, CreateDatabaseType.Empty);
provider.Database = database;
// The compatibility check runs only after Database names the target.
provider.CheckCompatible(string.Empty);
// The default user (ID 1) is the database's own, not a person.
if (fresh || !User.GetAll().Any(u => u.Id != 1))
{
    // Startup stops when a first user has to be made and no admin password was given.
    if (string.IsNullOrEmpty(settings["AdminPassword"]))
        throw new InvalidOperationException("A new Central database needs --Central:AdminPassword, the password of its first user, admin.");
    var admin = new User { Code = "admin", Name = "admin", Name2 = "admin", UserLevel = UserAccessLevel.Administrator,
        PasswordEncrypted = User.EncryptPassword(settings["AdminPassword"]) };
    admin.CommitChanges();
}
// Later entity calls run as this user: admin when it exists, otherwise the first user listed.
BusinessDomain.LoggedUser = User.GetByCode("admin") ?? User.GetAll().First();
// For example "A1=Shop One;B2" makes A1 named "Shop One" and B2 named "B2". Codes that already
// exist are left as they are, names included.
foreach (var entry in (settings["Locations"] ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
{
    var equals = entry.IndexOf('=');
    var code = equals < 0 ? entry : entry[..equals].Trim();
    if (code.Length > 0 && Location.GetByCode(code) == null)
        new Location { Code = code, Name = equals < 0 ? code : entry[(equals + 1)..].Trim() }.CommitChanges();
}
// Saved only when the setting is present. Mandatory is true only when the second setting parses as
// true.
if (settings["MinimumTerminalVersion"] is { } minimumVersion)
    MinimumTerminalVersion.Save(minimumVersion, bool.TryParse(settings["MinimumTerminalVersionMandatory"], out var mandatory) && mandatory);
_ = ConfigurationNeo.DataProviderExtender;
app.Logger.LogInformation("Central database {Database} ({Provider}) ready", database, mysql ? "MySQL" : provider.GetType().Namespace);

var service = new MySyncApiServiceApp();
// Token to user Id, held only in this process, so every token is gone after a restart.
var tokens = new ConcurrentDictionary<string, long>();
var oneAtATime = new SemaphoreSlim(1, 1);

// Requests are served one at a time: every terminal writes through the one provider.
app.Use(async (context, next) =>
{
    // Registered first, so even a request later refused with 401 waits its turn.
    await oneAtATime.WaitAsync();
    try { await next(); }
    finally { oneAtATime.Release(); }
});

// Every route but Auth needs the bearer token Auth gave.
app.Use(async (context, next) =>
{
    var path = context.Request.Path.Value ?? string.Empty;
    var header = context.Request.Headers.Authorization.ToString();
    // The token is whatever follows "Bearer " (7 characters), trimmed, and it must be one Auth
    // handed out.
    if (!path.Equals("/SyncApi/Auth", StringComparison.OrdinalIgnoreCase) &&
        !(header.StartsWith("Bearer ", StringComparison.Ordinal) && tokens.ContainsKey(header.Substring(7).Trim())))
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next();
});

static async Task<string> Body(HttpRequest request)
{
    using var buffer = new MemoryStream();
    await request.Body.CopyToAsync(buffer);
    var bytes = buffer.ToArray();
    // A body that starts with the gzip magic bytes 1F 8B is decompressed first. Either way the
    // whole body is read into memory and decoded as UTF-8.
    if (bytes.Length > 1 && bytes[0] == 0x1F && bytes[1] == 0x8B)
    {
        using var gzip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress);
        using var plain = new MemoryStream();
        await gzip.CopyToAsync(plain);
        bytes = plain.ToArray();
    }
    return Encoding.UTF8.GetString(bytes);
}

static IResult Json(string json) => Results.Content(json, "application/json", Encoding.UTF8);

// Sync routes answer with the service's JSON as-is. A failure becomes status "error" with the
// SqlErrorText description and HTTP 500.
static IResult Run(Func<string> work)
{
    try
    {
        return Json(work());
    }
    catch (Exception ex)
    {
        return Results.Json(new { status = "error", message = SqlErrorText.Describe(ex) }, statusCode: StatusCodes.Status500InternalServerError);
    }
}

app.MapPost("/SyncApi/Auth", async (HttpRequest request) =>
{
    var login = JObject.Parse(await Body(request));
    var name = login["username"]?.ToString();
    // A blank username signs in as admin. Otherwise the trimmed name is looked up as a code first,
    // then the untrimmed text as a name.
    var user = User.GetByCode(string.IsNullOrWhiteSpace(name) ? "admin" : name.Trim()) ?? User.GetByName(name ?? string.Empty);
    // The database's own user (ID 1), deleted users and wrong passwords all get the same 401
    // answer.
    if (user == null || user.Id == 1 || user.DeletedDb != 0 || !user.CheckPassword(login["password"]?.ToString() ?? string.Empty))
        return Results.Json(new { status = "error", message = "Wrong user or password" }, statusCode: StatusCodes.Status401Unauthorized);

    // 32 random bytes give a 64-character hex token.
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    tokens[token] = user.Id;
    var answer = new JObject { ["token"] = token };
    var minimum = MinimumTerminalVersion.Read();
    // The version fields appear only when a minimum has been saved.
    if (minimum.Any)
    {
        answer["minVersion"] = minimum.Version;
        answer["minVersionMandatory"] = minimum.Mandatory;
    }
    return Json(answer.ToString());
});

// The Central holds no licence of its own, so it grants none to the terminals.
app.MapGet("/SyncApi/CheckConnection", () => Run(() =>
{
    var answer = JObject.Parse(service.AsJsonCheckConnection(string.Empty));
    // The service's answer is kept, but licensed is forced to false and date set to the current
    // UTC time in round-trip ("o") format.
    answer["licensed"] = false;
    answer["date"] = DateTime.UtcNow.ToString("o");
    return answer.ToString();
}));

// The body is awaited before Run because Run takes a synchronous function.
app.MapPost("/SyncApi/ImportExportUsers", async (HttpRequest r) => { var b = await Body(r); return Run(() => service.AsJsonImportExportUsers(b)); });
app.MapPost("/SyncApi/ImportExportCurrencies", async (HttpRequest r) => { var b = await Body(r); return Run(() => service.AsJsonImportExportCurrencies(b)); });
app.MapPost("/SyncApi/ImportExportCompany", async (HttpRequest r) => { var b = await Body(r); return Run(() => service.AsJsonImportExportCompany(b)); });
app.MapPost("/SyncApi/ImportExportLocations", async (HttpRequest r) => { var b = await Body(r); return Run(() => service.AsJsonImportExportLocations(b)); });
app.MapPost("/SyncApi/ImportExportItems", async (HttpRequest r) => { var b = await Body(r); return Run(() => service.AsJsonImportExportItems(b)); });
app.MapPost("/SyncApi/ImportExportPaymentsTypes", async (HttpRequest r) => { var b = await Body(r); return Run(() => service.AsJsonImportExportPaymentsTypes(b)); });
app.MapPost("/SyncApi/ImportExportLabelTemplates", async (HttpRequest r) => { var b = await Body(r); return Run(() => service.AsJsonImportExportLabelTemplates(b)); });
app.MapPost("/SyncApi/ImportExportPartners", async (HttpRequest r, long? since) =>
{
    var b = await Body(r);
    // Without a since query value the service gets -1.
    return Run(() => service.AsJsonImportExportPartners(b, true, since ?? -1));
});
app.MapPost("/SyncApi/ImportPartners", async (HttpRequest r) => { var b = await Body(r); return Run(() => service.AsJsonImportExportPartners(b, false)); });
app.MapPost("/SyncApi/ImportOperations", async (HttpRequest r) => { var b = await Body(r); return Run(() => service.AsJsonImportOperations(b, false)); });
app.MapPost("/SyncApi/ImportShifts", async (HttpRequest r) => { var b = await Body(r); return Run(() => service.AsJsonImportShifts(b)); });
app.MapPost("/SyncApi/CheckTickets", async (HttpRequest r) => { var b = await Body(r); return Run(() => JsonConvert.SerializeObject(service.CheckTickets(b))); });
app.MapGet("/SyncApi/ExportAvailable", (string data) => Run(() => service.AsJsonExportAvailable(data)));
// Not wrapped in Run, so a failure here does not get the JSON error shape.
app.MapGet("/SyncApi/Modifiers", () => Json(RestaurantModifiers.ToJson(RestaurantModifiers.Load())));
app.MapPost("/SyncApi/CloseOperations", async (HttpRequest r) => { var b = await Body(r); return Run(() => service.AsJsonCloseOperation(b)); });
// CloseShift returns nothing, so success is answered with a fixed ok status.
app.MapPost("/SyncApi/CloseShift", async (HttpRequest r) => { var b = await Body(r); return Run(() => { service.CloseShift(b); return "{\"status\":\"ok\"}"; }); });
app.MapPost("/SyncApi/CheckDocumentsIds", async (HttpRequest r) => { var b = await Body(r); return Run(() => JsonConvert.SerializeObject(service.CheckDocumentsIds(b))); });

// The thumbnail announced by ImportExportItems as "id:length".
app.MapGet("/___ItemPhotos/_thumbs/{id:long}", (long id) =>
{
    var image = ItemImage.Get(id, 0, true);
    // 404 when there is no image or it is empty; a missing format is sent as image/jpeg.
    return image?.Data == null || image.Data.Length == 0
        ? Results.NotFound()
        : Results.Bytes(image.Data, string.IsNullOrEmpty(image.Format) ? "image/jpeg" : image.Format);
});

// A sale as printable text, for a terminal that lost its own copy.
app.MapPost("/SyncApi/SaleDocument", async (HttpRequest r) =>
{
    var ask = JObject.Parse(await Body(r));
    var location = Location.GetByCode(ask["locationCode"]?.ToString() ?? string.Empty);
    var number = ask["number"]?.Value<long>() ?? 0;
    // An unknown location code gives 0, and so a 404. Otherwise the highest matching Acct for that
    // location and document number is taken.
    var acct = location == null ? 0 : provider.ExecuteScalar<long>(
        "SELECT Acct FROM operations WHERE ObjectID = @location AND OperType = 2 AND SrcDocID = @number AND Acct > 0 ORDER BY Acct DESC LIMIT 1",
        new DbParam("location", location.Id), new DbParam("number", number));
    var sale = acct > 0 ? Warehouse.Business.Operations.Sale.GetById(acct) : null;
    if (sale == null)
        return Results.NotFound();
    var text = new StringBuilder();
    // Plain text: company, location, number with date and time, one line per item with quantity,
    // price and total, then the sale's total plus VAT.
    text.AppendLine(BusinessDomain.CurrentCompany.Name).AppendLine(location.Name)
        .AppendLine(Translator.GetString("Sale No. ") + number + " " + BusinessDomain.GetFormattedDateTime(sale.TimeStamp));
    foreach (var line in sale.Details)
        text.AppendLine(line.ItemName + "  " + Quantity.ToString(line.Quantity) + " x " + Currency.ToString(line.PriceOut) + " = " + Currency.ToString(line.Total));
    text.AppendLine(Translator.GetString("Total: ") + Currency.ToString(sale.TotalPlusVAT));
    return Results.Bytes(Encoding.UTF8.GetBytes(text.ToString()), "text/plain; charset=utf-8");
});

// Blocks here serving requests until the host shuts down.
app.Run();
