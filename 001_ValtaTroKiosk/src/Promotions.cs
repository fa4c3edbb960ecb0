using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Helpers;
using Warehouse.Data;
using ValtaTro.Sync;

namespace ValtaTro.Kiosk;

/// <summary>
/// The promotion cards of the shop attendant: which to show and where.
///
/// The catalogue is data, not code. A release ships with one embedded in the assembly
/// (Promotions.json) and a newer set may be taken in through Use; either way it is one
/// document parsed here. What stays in code is the part that must never be rewritten by the
/// document: every link leaves through the valtatro-light campaign, links only lead to the
/// allowed hosts, and every WhatsApp card carries its message.
///
/// Eligibility, the choice of what to show and the link built for it are functions of the
/// catalogue, the licence, the milestones and the stored counters. The screens only decide
/// WHEN to ask.
///
/// A free till sees every card and cannot dismiss any. Any other till may dismiss cards one
/// at a time, and Promotions.Enabled silences it outright.
/// </summary>
public static class Promotions
{
    // Where a card may appear.
    public const string ShiftClose = "shift-close";
    public const string ReportsFooter = "reports";
    public const string Central = "central";
    public const string More = "more";

    /// <summary>
    /// The till's own sign-in card. Only a till that cannot hide cards gets it, and each
    /// sign-in moves on to the next card in turn.
    /// </summary>
    public const string Login = "login";

    // The limit cards - the money moments.
    public const string LimitSecondShop = "limit-second-shop";
    public const string LimitSupplierCredit = "limit-supplier-credit";
    public const string LimitReports = "limit-reports";
    public const string LimitTables = "limit-tables";

    /// <summary>
    /// UTM source of every link. Deliberately not a field of a card: what comes back from the
    /// network never makes it wrong.
    /// </summary>
    public const string UtmSource = "valtatro-light";

    /// <summary>Where the refreshed set is published.</summary>
    public const string RemoteUrl = "https://descargas.synevik.cloud/promos.json";

    /// <summary>
    /// The single master switch, in the store's hands. Off silences every card on a till that
    /// is not free; a free till shows its cards regardless.
    /// </summary>
    public const string EnabledMark = "promo.enabled";

    /// <summary>Places where a card appears without being asked for.</summary>
    public static readonly IReadOnlyList<string> PushedPlaces =
        new[] { ShiftClose, ReportsFooter, Central, LimitSupplierCredit };

    /// <summary>A pushed card is not shown again before this much time has passed since it was last seen.</summary>
    public static readonly TimeSpan RepeatAfter = TimeSpan.FromDays(7);

    /// <summary>
    /// Any place not listed in PushedPlaces counts as on-demand, including Login, More, three of
    /// the four limit places and any unknown string.
    /// </summary>
    public static bool IsOnDemand(string place) => !PushedPlaces.Contains(place);

    /// <summary>
    /// Days since the first run, customers with sales, live items, users other than the
    /// administrator, and whether both purchases and waste have been recorded.
    /// </summary>
    public static Milestones ReadMilestones(DateTime now)
    {
        var firstRun = KioskMarks.GetLong("firstrun.done", 0);
        // The first run is stored as ticks, and 0 means no first run. Days are floored, so 2.9
        // days gives 2. A clock set back before the first run gives 0, not a negative number.
        var days = firstRun <= 0 ? 0 : Math.Max(0, (int)Math.Floor((now - new DateTime(firstRun)).TotalDays));

        // This counts distinct accounts with at least one sale, not sales. Rows whose Sign is zero
        // are left out.
        long sales = Count("SELECT COUNT(DISTINCT Acct) FROM operations WHERE OperType = @type AND Sign <> 0", (int)OperationType.Sale);
        long items = Item.GetAll(null, false, false, true, false).Count(i => i != null && !i.Deleted);
        long users = User.GetAll().Count(u => u != null && u.Id != 1);

        var purchases = Count("SELECT COUNT(*) FROM operations WHERE OperType = @type", (int)OperationType.Purchase) > 0;
        // Waste is only queried once purchases exist. The result equals purchases && waste, so
        // this saves a query without changing the answer.
        var waste = purchases && Count("SELECT COUNT(*) FROM operations WHERE OperType = @type", (int)OperationType.Waste) > 0;

        return new Milestones(days, sales, items, users, purchases && waste);
    }

    static long Count(string sql, int type)
    {
        var value = BusinessDomain.DataAccessProvider.ExecuteScalar(sql, new[] { new DbParam("type", type) });

        // Both a null and a DBNull scalar count as zero.
        return value != null && value is not DBNull
                   ? Convert.ToInt64(value, CultureInfo.InvariantCulture)
                   : 0;
    }

    public static bool TryParse(string json, out List<Card> cards, out string error)
    {
        try
        {
            cards = Parse(json);
            error = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            cards = new List<Card>();
            // On failure the out list is empty, never null, so callers may enumerate it without
            // checking.
            error = ex.GetBaseException().Message;
            return false;
        }
    }

    public static List<Card> Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        if (root.ValueKind != JsonValueKind.Object)
            throw new FormatException("The promotions file is not an object.");

        if (!root.TryGetProperty("cards", out var list) || list.ValueKind != JsonValueKind.Array)
            throw new FormatException("The promotions file has no cards.");

        var cards = new List<Card>();
        // Ids that differ only in case count as duplicates. The first one in document order wins.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var el in list.EnumerateArray())
        {
            var card = ReadCard(el);
            if (card == null) continue;

            // A duplicate id would share its counters with the first card of that id - skip it
            // rather than fail the whole set.
            if (seen.Add(card.Id)) cards.Add(card);
        }

        return cards;
    }

    static Card? ReadCard(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;

        var id = GetString(el, "id", "").Trim();
        if (id.Length == 0) return null;

        var places = ReadPlaces(el);
        if (places.Count == 0) return null;

        // A missing action means OpenWeb, while an unknown action drops the card. A missing or
        // unknown kind falls back to Erp and keeps it. IsDefined rejects numeric text naming no
        // member, which Enum.TryParse alone would accept.
        if (!TryEnum(GetString(el, "action", nameof(Action.OpenWeb)), out Action action)) return null;
        // Only a JSON true counts. The string "true" or the number 1 leaves the card open to every
        // till.
        var freeOnly = el.TryGetProperty("freeOnly", out var f) && f.ValueKind == JsonValueKind.True;
        if (!TryEnum(GetString(el, "kind", nameof(Kind.Erp)), out Kind kind)) kind = Kind.Erp;

        var url = GetString(el, "url", "").Trim();
        // Only digits are kept, so "+34 600 112 233" becomes "34600112233".
        var phone = new string(GetString(el, "phone", "").Where(char.IsDigit).ToArray());

        // A card whose only way out is not allowed is not a card: better it never appears than
        // it sends the manager somewhere the program does not vouch for.
        switch (action)
        {
            case Action.OpenWeb:
            case Action.OpenLink:
                if (!IsAllowedLink(url)) return null;
                break;

            case Action.WhatsApp:
                // Fewer than six digits after stripping drops the card.
                if (phone.Length < 6 || !IsAllowedLink("https://wa.me/" + phone)) return null;
                break;

            case Action.AdoptCentral:
            case Action.License:
                // The destination is the program's own; nothing from the document leaves here.
                url = string.Empty;
                break;
        }

        return new Card
        {
            Id = id,
            Places = places,
            Kind = kind,
            Priority = GetInt(el, "priority"),

            Title = ReadText(el, "title"),
            Line = ReadText(el, "line"),
            Button = ReadText(el, "button"),

            Action = action,
            Url = url,
            Phone = phone,
            Message = ReadText(el, "message"),

            MinDays = GetInt(el, "minDays"),
            MinSales = GetInt(el, "minSales"),
            MinItems = GetInt(el, "minItems"),
            MinUsers = GetInt(el, "minUsers"),
            PurchasesAndWaste = el.TryGetProperty("purchasesAndWaste", out var p)
                                && p.ValueKind == JsonValueKind.True,

            FreeOnly = freeOnly,
            MinVersion = GetString(el, "minVersion", "").Trim(),
            MaxVersion = GetString(el, "maxVersion", "").Trim(),

            ValidFrom = GetDate(el, "from"),
            ValidTo = GetDate(el, "to"),
        };
    }

    static List<string> ReadPlaces(JsonElement el)
    {
        var list = new List<string>();

        // A "places" array takes precedence over "place". If that array holds only blanks the
        // result is empty and the card is dropped; "place" is not consulted.
        if (el.TryGetProperty("places", out var p) && p.ValueKind == JsonValueKind.Array)
        {
            foreach (var v in p.EnumerateArray())
            {
                if (v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString()))
                    list.Add(v.GetString()!.Trim());
            }
        }
        else if (el.TryGetProperty("place", out var s) && s.ValueKind == JsonValueKind.String
                 && !string.IsNullOrWhiteSpace(s.GetString()))
        {
            list.Add(s.GetString()!.Trim());
        }

        return list;
    }

    /// <summary>
    /// The bare shape is a msgid and is resolved through Translator exactly as every string
    /// the user reads is; the object shape is already in the store's language.
    /// </summary>
    static Text ReadText(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v)) return Text.Empty;

        if (v.ValueKind == JsonValueKind.String)
            return new Text(v.GetString() ?? string.Empty);

        if (v.ValueKind == JsonValueKind.Object)
        {
            var by = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in v.EnumerateObject())
            {
                if (p.Value.ValueKind == JsonValueKind.String)
                    by[p.Name.Trim().ToLowerInvariant().Replace('-', '_')] = p.Value.GetString() ?? string.Empty;
            }

            return new Text(by);
        }

        return Text.Empty;
    }

    static string GetString(JsonElement el, string name, string fallback = "")
    {
        return el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                   ? (v.GetString() ?? fallback)
                   : fallback;
    }

    static int GetInt(JsonElement el, string name)
    {
        // A missing value, a non-number, a fraction or a value outside int becomes 0. For a
        // threshold, 0 means no requirement.
        return el.TryGetProperty(name, out var v)
               && v.ValueKind == JsonValueKind.Number
               && v.TryGetInt32(out var n)
                   ? n
                   : 0;
    }

    static DateTime? GetDate(JsonElement el, string name)
    {
        var text = GetString(el, name).Trim();
        if (text.Length == 0) return null;

        // Dates are read in the invariant culture and taken as local time. Unparsable text yields
        // null, which leaves that end of the validity window open.
        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal,
                   out var d)
                   ? d
                   : null;
    }

    static bool TryEnum<T>(string text, out T value) where T : struct, Enum
    {
        return Enum.TryParse(text.Trim(), ignoreCase: true, out value) && Enum.IsDefined(value);
    }

    /// <summary>
    /// The only hosts a card may link to: WhatsApp's link and the program's own cloud.
    /// Everything about a card may come off the network, so where it leads is the one thing
    /// it must never be allowed to choose. A subdomain of the cloud counts; a host that merely
    /// ends with the letters does not.
    /// </summary>
    public static bool IsAllowedHost(string host)
    {
        var h = (host ?? string.Empty).Trim().ToLowerInvariant();
        // The leading dot is what keeps "evilsynevik.cloud" out. An empty or null host never
        // passes.
        return h == "synevik.cloud"
               || h.EndsWith(".synevik.cloud", StringComparison.Ordinal)
               || h == "wa.me";
    }

    public static bool IsAllowedLink(string url)
    {
        // Only absolute https links pass; http and every other scheme are refused.
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
               && uri.Scheme == Uri.UriSchemeHttps
               && IsAllowedHost(uri.Host);
    }

    /// <summary>
    /// The card to show at <paramref name="place"/> right now, or null when nothing of the
    /// catalogue applies.
    /// </summary>
    public static Pick? Choose(string place, string fingerprint, DateTime now)
    {
        return Candidates(place, fingerprint, now).FirstOrDefault();
    }

    /// <summary>
    /// Chooses and immediately remembers the card as shown, so the pacing of a pushed place
    /// closes once per card. Nothing is remembered when nothing is shown.
    /// </summary>
    public static Pick? Show(string place, string fingerprint, DateTime now)
    {
        var pick = Choose(place, fingerprint, now);
        // Only Show and ForLogin record a showing. Choose, ForLimit and ForPage leave every
        // counter untouched.
        if (pick != null) Shown(pick, now);
        return pick;
    }

    /// <summary>The card for a limit place: the same choice as for any other place.</summary>
    public static Pick? ForLimit(string place, string fingerprint, DateTime now) => Choose(place, fingerprint, now);

    /// <summary>The cards of the tab, most relevant first.</summary>
    public static IReadOnlyList<Pick> ForPage(string fingerprint, DateTime now)
    {
        return Candidates(More, fingerprint, now).ToList();
    }

    static IEnumerable<Pick> Candidates(string place, string fingerprint, DateTime now)
    {
        var audience = CurrentAudience(fingerprint, now);
        var visibility = audience.Visibility;
        // A silenced till returns here, before any database work.
        if (visibility == Visibility.None) return Enumerable.Empty<Pick>();

        // The sign-in card belongs to tills that cannot hide cards.
        if (place == Login && audience.CanHide) return Enumerable.Empty<Pick>();

        var onDemand = IsOnDemand(place);
        if (visibility == Visibility.OnDemandOnly && !onDemand) return Enumerable.Empty<Pick>();

        // A pushed card at most once a day: somebody reopening the close screen three times
        // should not make three promotions of it.
        if (!onDemand && LastShownAt(place).Date == now.Date) return Enumerable.Empty<Pick>();

        var hasCentral = KioskSync.HasCentral();
        var cards = Active.Where(c => c.Places.Contains(place)).ToList();
        if (cards.Count == 0) return Enumerable.Empty<Pick>();

        // The milestone queries run only when some card needs them. Milestones.None is all zeros,
        // which every card without thresholds still reaches.
        var milestones = cards.Any(c => c.NeedsMilestones) ? ReadMilestones(now) : Milestones.None;
        var shop = ShopName();
        var language = KioskDatabase.Language;

        return cards
               .Where(c => visibility != Visibility.NewsOnly || c.Kind == Kind.News)
               .Where(c => !hasCentral || c.Action != Action.AdoptCentral)
               .Where(c => !c.FreeOnly || !audience.CanHide)
               .Where(c => c.IsValidOn(now))
               .Where(c => c.FitsVersion(InstalledVersion))
               .Where(c => c.Reached(milestones))
               .Where(c => !audience.CanHide || !IsDismissed(c, now))
               .Where(c => onDemand || LastSeen(c) + RepeatAfter <= now)
               .OrderByDescending(c => c.Priority)
               .ThenBy(c => c.Id, StringComparer.Ordinal)
               .Select(c => Resolve(c, place, milestones, shop, language))
               .ToList();
    }

    /// <summary>Translate, fill and build the link in the store's language.</summary>
    public static Pick Resolve(Card card, string place, Milestones milestones, string shop, string language)
    {
        return new Pick(
            card,
            place,
            Title: Fill(card.Title.Resolve(language), milestones, shop),
            Line: Fill(card.Line.Resolve(language), milestones, shop),
            Button: Fill(card.Button.Resolve(language), milestones, shop),
            Link: Link(card, place, milestones, shop, language));
    }

    /// <summary>The store's name, which is what every message is allowed to say it by.</summary>
    static string ShopName()
    {
        try
        {
            var own = CompanyCard.Load().Name ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(own)) return own.Trim();

            // When the company card has no name, the first live location by id is used. Any
            // failure yields an empty name, and {shop} is then replaced by nothing.
            return Location.GetAll().Where(l => !l.Deleted).OrderBy(l => l.Id).FirstOrDefault()?.Name
                   ?? string.Empty;
        }
        catch (Exception) { return string.Empty; }
    }

    /// <summary>
    /// {sales} {days} {items} {users} {shop}. An unknown one is left alone rather than erased.
    /// </summary>
    public static string Fill(string text, Milestones m, string shop)
    {
        // Text without a brace is returned unchanged, and null becomes empty.
        if (string.IsNullOrEmpty(text) || !text.Contains('{')) return text ?? string.Empty;

        // Sales and items get group separators in the current culture, so 12345 becomes "12,345"
        // in English. Days and users are written plainly.
        return text
               .Replace("{sales}", m.Sales.ToString("N0", CultureInfo.CurrentCulture))
               .Replace("{days}", m.Days.ToString(CultureInfo.CurrentCulture))
               .Replace("{items}", m.Items.ToString("N0", CultureInfo.CurrentCulture))
               .Replace("{users}", m.Users.ToString(CultureInfo.CurrentCulture))
               .Replace("{shop}", shop ?? string.Empty);
    }

    /// <summary>
    /// The destination with its campaign. WhatsApp carries the message of the card, fills and
    /// all; AdoptCentral and License never leave the program at all.
    /// </summary>
    public static string Link(Card card, string place, Milestones milestones, string shop, string language)
    {
        var url = card.Action switch
        {
            Action.WhatsApp =>
                "https://wa.me/" + card.Phone + "?text=" +
                Uri.EscapeDataString(Fill(card.Message.Resolve(language), milestones, shop)),

            Action.AdoptCentral or Action.License => string.Empty,

            _ => card.Url,
        };

        // An empty destination stays empty and gets no campaign appended.
        return url.Length == 0 ? string.Empty : WithUtm(url, place, card.Id);
    }

    /// <summary>
    /// The campaign goes before any #fragment, so the fragment never swallows the query
    /// string; an existing query is extended rather than replaced.
    /// </summary>
    public static string WithUtm(string url, string place, string campaign)
    {
        // The place and the card id are escaped; the source is a fixed literal.
        var query = "utm_source=valtatro-light" +
                    "&utm_medium=" + Uri.EscapeDataString(place) +
                    "&utm_campaign=" + Uri.EscapeDataString(campaign);

        var hash = url.IndexOf('#');
        var fragment = hash >= 0 ? url.Substring(hash) : string.Empty;
        var head = hash >= 0 ? url.Substring(0, hash) : url;

        return head + (head.Contains('?') ? "&" : "?") + query + fragment;
    }

    // - the counters, stored as the rest of the kiosk's marks ---------------------------------

    static string SeenMark(Card c) => "promo." + c.Id + ".seen";
    static string TappedMark(Card c) => "promo." + c.Id + ".tapped";
    /// <summary>Set by Dismiss: the card will not be offered again where cards may be hidden.</summary>
    static string DismissedMark(Card c) => "promo." + c.Id + ".dismissed";
    static string PlaceMark(string place) => "promo.place." + place;

    public static DateTime LastSeen(Card card) => new DateTime(KioskMarks.GetLong(SeenMark(card), 0));
    public static DateTime LastShownAt(string place) => new DateTime(KioskMarks.GetLong(PlaceMark(place), 0));

    public static bool IsDismissed(Card card, DateTime now)
    {
        // A stored time later than now hides the card. Dismiss stores the largest possible time,
        // so the card stays hidden until ResetCounters writes 0.
        return KioskMarks.GetLong(DismissedMark(card), 0) > now.Ticks;
    }

    /// <summary>Remembers the card as seen and, for a pushed place, when that place last showed a card.</summary>
    public static void Shown(Pick pick, DateTime now)
    {
        KioskMarks.Set(SeenMark(pick.Card), now.Ticks);
        // On-demand places never get a place mark, so they are never paced.
        if (!IsOnDemand(pick.Place)) KioskMarks.Set(PlaceMark(pick.Place), now.Ticks);
    }

    public static void Tapped(Pick pick, DateTime now)
    {
        KioskMarks.Set(TappedMark(pick.Card), now.Ticks);
    }

    /// <summary>
    /// The card the LOGIN screen shows now, never twice running: each sign-in moves on to the
    /// next candidate, so a card comes back only after every other card has had its turn.
    /// </summary>
    public static Pick? ForLogin(string fingerprint, DateTime now)
    {
        var candidates = Candidates(Login, fingerprint, now).ToList();
        if (candidates.Count == 0) return null;

        var last = KioskMarks.GetText(LoginLastMark, string.Empty);
        // When the last card is not found (first sign-in, or that card has since gone), the index
        // is -1 and the rotation starts at 0. With three candidates and the last at index 2, the
        // next is index 0.
        var at = candidates.FindIndex(p => p.Card.Id == last);
        var pick = candidates[(at + 1) % candidates.Count];

        KioskMarks.SetText(LoginLastMark, pick.Card.Id);
        Shown(pick, now);
        return pick;
    }

    const string LoginLastMark = "promo.login.last";

    public static void Dismiss(Card card)
    {
        KioskMarks.Set(DismissedMark(card), DateTime.MaxValue.Ticks);
    }

    /// <summary>Clears every counter of the cards in use, the places and the sign-in rotation.</summary>
    public static void ResetCounters()
    {
        // Only cards in the active set are cleared. Marks of cards no longer in it stay stored.
        foreach (var card in Active)
        {
            KioskMarks.Set(SeenMark(card), 0);
            KioskMarks.Set(TappedMark(card), 0);
            KioskMarks.Set(DismissedMark(card), 0);
        }

        foreach (var p in new[] { ShiftClose, ReportsFooter, Central, More, Login,
                                  LimitSecondShop, LimitSupplierCredit, LimitReports, LimitTables })
            KioskMarks.Set(PlaceMark(p), 0);

        KioskMarks.SetText(LoginLastMark, string.Empty);
    }

    // - the catalogue and the remote --------------------------------------------------------

    static readonly object gate = new();
    static IReadOnlyList<Card>? embedded;
    static IReadOnlyList<Card>? active;

    /// <summary>The version of the terminal the cards answer to; empty in a test.</summary>
    public static string InstalledVersion { get; set; } = string.Empty;

    /// <summary>The catalogue shipped inside the assembly.</summary>
    public static IReadOnlyList<Card> Embedded()
    {
        lock (gate)
        {
            // The set is parsed once and kept. If parsing or the resource read throws, nothing is
            // cached and the next call tries again. Active calls this while already holding gate,
            // which works because C# lock is re-entrant.
            return embedded ??= Parse(ReadEmbeddedJson());
        }
    }

    static string ReadEmbeddedJson()
    {
        using var stream = typeof(Promotions).Assembly
                               .GetManifestResourceStream("ValtaTro.Kiosk.Promotions.json")
                           ?? throw new InvalidOperationException("The embedded promotions set is missing from the assembly.");

        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>The cards actually in use: the embedded set until a newer one is taken.</summary>
    public static IReadOnlyList<Card> Active
    {
        get
        {
            lock (gate) { return active ?? Embedded(); }
        }
    }

    public static void Use(IReadOnlyList<Card> cards)
    {
        // This replaces the whole set at once. Counters are keyed by id, so a card that keeps its
        // id keeps its history.
        lock (gate) { active = cards; }
    }

    // - the master switch --------------------------------------------------------------------

    /// <summary>
    /// Promotion mode is ON by default. Switching it off silences every card on a till that
    /// is not free. One flag, never a localised string.
    /// </summary>
    public static bool Enabled
    {
        // Anything other than "0", including a missing mark, reads as on.
        get => KioskMarks.GetText(EnabledMark, "1") != "0";
        set => KioskMarks.SetText(EnabledMark, value ? "1" : "0");
    }

    /// <summary>
    /// How a till may be shown cards and silenced, for this licence: a free till sees every
    /// card and may hide none; any other sees nothing while switched off, only news with a
    /// central, only on-demand places without one, and may dismiss cards.
    /// </summary>
    public static Audience AudienceFor(KioskLicense.Kind licence, bool hasCentral, bool enabled)
    {
        // Free is tested before the switch, so switching off never silences a free till.
        if (licence == KioskLicense.Kind.Free) return new Audience(Visibility.All, false);
        if (!enabled) return new Audience(Visibility.None, true);

        return new Audience(hasCentral ? Visibility.NewsOnly : Visibility.OnDemandOnly, true);
    }

    /// <summary>How cards may be shown for this licence, central and switch.</summary>
    public static Visibility VisibilityFor(KioskLicense.Kind licence, bool hasCentral, bool enabled)
    {
        return AudienceFor(licence, hasCentral, enabled).Visibility;
    }

    /// <summary>
    /// The audience NOW, for this terminal: its licence, whether it has a central, and the
    /// store's switch.
    /// </summary>
    public static Audience CurrentAudience(string fingerprint, DateTime now)
    {
        var hasCentral = KioskSync.HasCentral();
        var licence = KioskLicense.Evaluate(fingerprint, now, hasCentral).Kind;

        return AudienceFor(licence, hasCentral, Enabled);
    }

    public static Visibility CurrentVisibility(string fingerprint, DateTime now)
    {
        return CurrentAudience(fingerprint, now).Visibility;
    }

    // - the model ----------------------------------------------------------------------------

    public sealed class Card
    {
        /// <summary>Stable forever: the counters are keyed on it.</summary>
        public string Id { get; init; } = string.Empty;

        public IReadOnlyList<string> Places { get; init; } = Array.Empty<string>();

        public Kind Kind { get; init; } = Kind.Erp;
        public int Priority { get; init; }

        public Text Title { get; init; } = Text.Empty;
        public Text Line { get; init; } = Text.Empty;
        public Text Button { get; init; } = Text.Empty;

        public Action Action { get; init; } = Action.OpenWeb;
        public string Url { get; init; } = string.Empty;
        public string Phone { get; init; } = string.Empty;
        public Text Message { get; init; } = Text.Empty;

        public int MinDays { get; init; }
        public long MinSales { get; init; }
        public long MinItems { get; init; }
        public long MinUsers { get; init; }
        public bool PurchasesAndWaste { get; init; }

        /// <summary>A card only a free till may be shown.</summary>
        public bool FreeOnly { get; init; }
        public string MinVersion { get; init; } = string.Empty;
        public string MaxVersion { get; init; } = string.Empty;

        public DateTime? ValidFrom { get; init; }
        public DateTime? ValidTo { get; init; }

        public bool HasMilestones =>
            MinDays > 0 || MinSales > 0 || MinItems > 0 || MinUsers > 0 || PurchasesAndWaste;

        public bool NeedsMilestones =>
            HasMilestones || Title.HasFigures || Line.HasFigures || Button.HasFigures || Message.HasFigures;

        public bool IsValidOn(DateTime now) =>
            (ValidFrom == null || now >= ValidFrom.Value) &&
            (ValidTo == null || now < ValidTo.Value);

        /// <summary>
        /// Where no installed version is known - a test, for instance - no card is withheld
        /// for it.
        /// </summary>
        public bool FitsVersion(string installed)
        {
            if (string.IsNullOrWhiteSpace(installed)) return true;

            if (MinVersion.Length > 0 && MinimumTerminalVersion.IsBelow(installed, MinVersion)) return false;
            // The arguments are swapped here: the card is withheld when its MaxVersion is below
            // the installed version.
            if (MaxVersion.Length > 0 && MinimumTerminalVersion.IsBelow(MaxVersion, installed)) return false;

            return true;
        }

        public bool Reached(Milestones m) =>
            m.Days >= MinDays &&
            m.Sales >= MinSales &&
            m.Items >= MinItems &&
            m.Users >= MinUsers &&
            (!PurchasesAndWaste || m.PurchasesAndWaste);
    }

    /// <summary>
    /// A message in every language it exists in. One that is a bare string in the document is
    /// a msgid: it is sent through Translator like any other string the program speaks.
    /// </summary>
    public sealed class Text
    {
        public static readonly Text Empty = new(string.Empty);

        readonly string msgid;
        readonly IReadOnlyDictionary<string, string>? byLanguage;

        public Text(string msgid) => this.msgid = msgid;
        public Text(IReadOnlyDictionary<string, string> byLanguage) => this.byLanguage = byLanguage;

        public bool IsEmpty => string.IsNullOrWhiteSpace(msgid) && (byLanguage == null || byLanguage.Count == 0);
        /// <summary>
        /// Any brace counts, even one that Fill does not know. That is enough to make the
        /// milestones be read.
        /// </summary>
        public bool HasFigures => msgid?.Contains('{') == true ||
                                  byLanguage?.Values.Any(v => v.Contains('{')) == true;

        /// <summary>
        /// Exact language, then language without the country, then English, then anything at
        /// all: a shop in a variant or language no publisher has written still gets a card, in
        /// English, rather than none.
        /// </summary>
        public string Resolve(string language)
        {
            // A msgid ignores the language argument and goes through Translator.
            if (byLanguage == null) return string.IsNullOrWhiteSpace(msgid) ? string.Empty : Translator.GetString(msgid);

            var want = (language ?? string.Empty).Trim().ToLowerInvariant().Replace('-', '_');
            if (want.Length > 0 && byLanguage.TryGetValue(want, out var hit)) return hit;

            var cut = want.IndexOf('_');
            // "pt_br" falls back to "pt". Requiring cut > 0 keeps "_x" from looking up an empty
            // key.
            if (cut > 0 && byLanguage.TryGetValue(want.Substring(0, cut), out var root)) return root;

            if (byLanguage.TryGetValue("en", out var english)) return english;

            // The last resort is whichever entry the dictionary yields first.
            return byLanguage.Values.FirstOrDefault() ?? string.Empty;
        }
    }

    /// <param name="Title">Already filled and translated.</param>
    public sealed record Pick(
        Card Card,
        string Place,
        string Title,
        string Line,
        string Button,
        string Link)
    {
        public Action Action => Card.Action;
    }

    public sealed record Milestones(int Days, long Sales, long Items, long Users, bool PurchasesAndWaste)
    {
        public static readonly Milestones None = new(0, 0, 0, 0, false);
    }

    /// <summary>
    /// What a terminal is shown, and whether it may dismiss cards.
    /// </summary>
    public sealed record Audience(Visibility Visibility, bool CanHide);

    /// <summary>
    /// None is the default value of Visibility.
    /// </summary>
    public enum Visibility { None, NewsOnly, OnDemandOnly, All }

    public enum Action { OpenWeb, OpenLink, WhatsApp, AdoptCentral, License }

    public enum Kind { Erp, News }
}
