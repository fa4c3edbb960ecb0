using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValtaTro.Mobile;

/// <summary>What the mobile client needs to know where to point, saved from the first start screen.</summary>
public sealed class MobileSettings
{
    public string Mode { get; set; } = "";
    public string Url { get; set; } = "";

    public bool Pin { get; set; }

    /// <summary>The operator's theme choice, remembered.</summary>
    public bool LightTheme { get; set; }

    public bool CustomerScreen { get; set; }
    public string CustomerDisplayId { get; set; } = "";

    public const string PuestoMode = "puesto";
    public const string KioskMode = "kiosco";

    [JsonIgnore]
    public bool IsPuesto => Mode == PuestoMode && !string.IsNullOrWhiteSpace(Url);
    [JsonIgnore]
    public bool IsKiosk => Mode == KioskMode;

    // The settings file's folder can be moved with this environment variable.
    public const string DataFolderVariable = "VALTATRO_DATA";

    public static string FilePath
    {
        get
        {
            var folder = Environment.GetEnvironmentVariable(DataFolderVariable);
            var root = string.IsNullOrWhiteSpace(folder)
                ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                : Path.GetFullPath(folder);
            return Path.Combine(root, "valtatro-mobile.json");
        }
    }

    public static MobileSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<MobileSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { }
        return new MobileSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }

    /// <summary>
    /// Forgets the puesto/kiosco choice so the next start shows the choice screen
    /// again.
    /// </summary>
    public static void ClearMode()
    {
        var settings = Load();
        settings.Mode = "";
        settings.Save();
    }

    /// <summary>
    /// Trims the address, adds http:// when no scheme is given, and drops any
    /// trailing slashes.
    /// </summary>
    public static string NormalizeUrl(string raw)
    {
        var url = (raw ?? "").Trim();
        if (url.Length == 0) return "";
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            url = "http://" + url;
        return url.TrimEnd('/');
    }
}
