using System.Globalization;
using System.Reflection;
using System.Threading;
using Warehouse.Business;
using Warehouse.Business.MOTranslator;
using Warehouse.Data;

namespace ValtaTro.Kiosk;

/// <summary>The interface's own catalogue, kept out of the drawer layer's provider.</summary>
public sealed class KioskTranslations : ITranslationProvider
{
    public static readonly KioskTranslations Provider = new();

    /// <summary>"" is the English the strings already are, not a missing language.</summary>
    public const string Original = "";
    public string Locale { get; private set; } = Original;

    private const string Prefix = "ValtaTro.Kiosk.Locale.";
    private const string Suffix = ".mo";
    private const char EndOfTransmission = '\u0004';
    private Dictionary<string, string> catalog = new();

    private static IReadOnlyList<KioskLanguage>? available;

    public int Count => catalog.Count;

    /// <summary>Built once, because every language switcher needs the same list.</summary>
    public static IReadOnlyList<KioskLanguage> Available => available ??= BuildAvailable();

    private static IReadOnlyList<KioskLanguage> BuildAvailable()
    {
        // English stays first, outside the sorted part of the list.
        var languages = new List<KioskLanguage> { new(Original, "English (original)") };

        var codes = typeof(KioskTranslations).Assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith(Prefix, StringComparison.Ordinal) && n.EndsWith(Suffix, StringComparison.Ordinal))
            .Select(n => n[Prefix.Length..^Suffix.Length]);

        // The language's own name, because that is how a tourist recognises a language
        // in a list that is not in theirs.
        languages.AddRange(codes
            .Select(code => new KioskLanguage(code, NameOf(code)))
            .OrderBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase));

        return languages;
    }

    private static string NameOf(string code)
    {
        try
        {
            // Resource names use underscores, while culture names take hyphens.
            var culture = CultureInfo.GetCultureInfo(code.Replace('_', '-'));
            var name = culture.NativeName;

            // The first letter is capitalised by the language's own rules. Names of one character
            // or none stay as they are.
            return name.Length > 1
                ? char.ToUpper(name[0], culture) + name[1..]
                : name;
        }
        catch (CultureNotFoundException)
        {
            // A code with no known culture is listed under the code itself.
            return code;
        }
    }

    /// <summary>The device's full language if there is one, then its general language, then English.</summary>
    public static string DeviceLanguage()
    {
        // Converted back to the underscore form that the resource names use.
        var full = CultureInfo.CurrentUICulture.Name.Replace('-', '_');
        if (Has(full)) return full;

        var code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return Has(code) ? code : Original;
    }

    private static bool Has(string code)
        => !string.IsNullOrEmpty(code) && Available.Any(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase));

    /// <summary>A full code keeps its dialect and falls back to the general language under it, because a catalogue is sparse and a mixture beats English for everything.</summary>
    public void Use(string locale)
    {
        // A null locale means English, the same as "".
        var wanted = (locale ?? Original).Trim();

        // Re-parsing the same file on every call would throw away the previous catalogue
        // while its replacement is unfinished.
        if (string.Equals(wanted, Locale, StringComparison.Ordinal))
            if (catalog.Count > 0 || wanted.Length == 0) return;

        var merged = new Dictionary<string, string>();

        var separator = wanted.IndexOf('_');
        // The general language is read first so the full code's entries overwrite it: "pt_BR"
        // reads "pt", then "pt_BR". A code with no underscore, or one starting with it, is read
        // once.
        if (separator > 0) Read(wanted[..separator], merged);
        Read(wanted, merged);

        // Swapped whole rather than emptied first, because a screen drawing mid-switch into
        // an emptied catalogue would draw English and keep it.
        catalog = merged;
        Locale = wanted;
    }

    private static void Read(string code, Dictionary<string, string> into)
    {
        if (string.IsNullOrEmpty(code)) return;

        try
        {
            using var stream = typeof(KioskTranslations).Assembly.GetManifestResourceStream(Prefix + code + Suffix);
            
            if (stream is null) return;

            foreach (var pair in new MOParser(stream).Dictionary)
                if (!string.IsNullOrEmpty(pair.Value)) into[pair.Key] = pair.Value;
        }

        // An unreadable catalogue is a catalogue without that part of the language, not a
        // catalogue that stops the till starting.
        catch (Exception) { }
    }

    // The interface does not run on the threads that read the text, so the thread is not kept.
    public void Init(string packageName, Thread thread, CultureInfo culture) { }

    // The language in use is read again from its files: Use skips a language that is already in use.
    public void Reload()
    {
        var locale = Locale;
        // Clearing Locale first defeats the same-language check in Use, which would otherwise
        // return without reading.
        Locale = Original;
        Use(locale);
    }

    public string GetString(string message, string context = null)
    {
        if (string.IsNullOrEmpty(message) || catalog.Count == 0) return message;

        var key = context is null ? message : context + EndOfTransmission + message;
        return catalog.TryGetValue(key, out var translated) ? translated : message;
    }
}
