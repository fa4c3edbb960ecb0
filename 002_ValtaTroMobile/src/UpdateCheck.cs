using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace ValtaTro.Mobile;

/// <summary>
/// A published release: its version code, version name and download address.
/// </summary>
public sealed class ReleaseManifest
{
    [JsonPropertyName("versionCode")]
    public long VersionCode { get; set; }

    [JsonPropertyName("versionName")]
    public string VersionName { get; set; } = string.Empty;

    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;
}

/// <summary>
/// Asks once for the published release, and opens its download.
/// </summary>
public static class UpdateCheck
{
    public static string ManifestUrl => AppFlavor.ReleaseManifestUrl;

    private static Task<ReleaseManifest> asked;

    /// <summary>Opens the download: the platform's own address if it has one,
    /// otherwise the published release's.</summary>
    public static async Task OpenDownloadAsync()
    {
        var host = PlatformHost.Current;
        var perPlatform = host?.PlatformDownloadUrl;
        if (!string.IsNullOrWhiteSpace(perPlatform))
        {
            // The platform's address wins without asking the server at all.
            host!.OpenLink(perPlatform);
            return;
        }

        var published = await PublishedAsync();
        var url = published is not null && !string.IsNullOrWhiteSpace(published.Url)
            ? published.Url
            : "https://downloads.example/";
        host?.OpenLink(url);
    }
    
    /// <summary>
    /// The first ask is kept for the process. Every later caller shares its result, including a
    /// null from a failed or unreadable response.
    /// </summary>
    public static Task<ReleaseManifest> PublishedAsync() => asked ??= AskAsync();

    private static async Task<ReleaseManifest> AskAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(8));
            // Any network, timeout or JSON error returns null rather than throwing.
            return JsonSerializer.Deserialize<ReleaseManifest>(
                await http.GetStringAsync(ManifestUrl, cts.Token));
        }
        catch (Exception) { return null; }
    }

    /// <summary>The published release if it is newer than the installed version
    /// code and has a download address; null otherwise.</summary>
    public static async Task<ReleaseManifest> NewerThanInstalledAsync()
    {
        var installed = PlatformHost.Current?.AppVersion.Code ?? 0L;
        // An unknown or zero installed code never reports an update, so a host without version
        // information prompts nothing.
        if (installed <= 0L) return null;

        var published = await PublishedAsync();
        return published is not null
            && published.VersionCode > installed
            && !string.IsNullOrWhiteSpace(published.Url)
                ? published
                : null;
    }
}
