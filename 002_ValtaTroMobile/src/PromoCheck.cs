using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using ValtaTro.Kiosk;
using ValtaTro.Mobile;

namespace ValtaTro.Mobile;

/// <summary>
/// The promotion cards, checked once after the shell starts. A copy is kept
/// beside the settings; a store that cannot reach the server keeps the cards it
/// already has.
/// </summary>
public static class PromoCheck
{
    private const string ManifestUrl = "https://downloads.example/promos.json";

    private static Task started;

    /// <summary>The kept copy of promos.json, beside the device's own settings.</summary>
    public static string CachePath =>
        Path.Combine(Path.GetDirectoryName(MobileSettings.FilePath)!, "promos.json");

    /// <summary>Starts the one check; safe to call twice.</summary>
    public static Task Begin() => started ??= RunAsync();

    private static async Task RunAsync()
    {
        // Set before any cards are parsed or put in use.
        Promotions.InstalledVersion = PlatformHost.Current?.AppVersion.Version ?? "";
        // The kept cards are put in use before the fetch, so a slow or absent network still shows
        // them.
        LoadKept();
        var json = await FetchAsync();
        if (json is null) return; // without network the kept copy (or the built-ins) is what is there
        if (!Promotions.TryParse(json, out var cards, out var parseError))
        {
            Console.WriteLine("[ValtaTro] promos.json not readable: " + parseError);
            return;
        }
        Promotions.Use(cards);
        // Written only after the download parsed, so an unreadable download never replaces the
        // kept copy.
        Keep(json);
    }

    public static void LoadKept()
    {
        try
        {
            if (!File.Exists(CachePath)) return;
            if (Promotions.TryParse(File.ReadAllText(CachePath), out var cards, out _))
                Promotions.Use(cards);
        }
        catch (Exception) { } // a bad cache falls back to the built-ins the shell came with
    }

    private static void Keep(string json)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            File.WriteAllText(CachePath, json);
        }
        catch (Exception) { } // an unwritable folder is just an uncached store
    }

    private static async Task<string> FetchAsync()
    {
        // An address the promotions do not allow is never fetched, and the kept or built-in cards
        // stay.
        if (!Promotions.IsAllowedLink(ManifestUrl)) return null;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(8));
            return await http.GetStringAsync(ManifestUrl, cts.Token);
        }
        catch (Exception) { return null; } // the store keeps the cards it came with
    }
}
