using System;
using Avalonia;
using Avalonia.Styling;

namespace ValtaTro.Mobile;

/// <summary>
/// The client's appearance in one place: whether the light or the dark theme
/// is showing, and an event for whatever must repaint when it changes.
/// </summary>
public static class Theme
{
    private static MobileSettings settings;

    /// <summary>Fired after the theme has been changed.</summary>
    public static event Action Changed;

    /// <summary>Whether the light theme is showing right now.</summary>
    public static bool IsLight { get; private set; }

    /// <summary>Starts the session on the remembered theme, unless the
    /// VALTATRO_THEME environment variable names one.</summary>
    public static void Apply(MobileSettings deviceSettings)
    {
        settings = deviceSettings;
        var ambient = Environment.GetEnvironmentVariable("VALTATRO_THEME");
        var light = string.IsNullOrWhiteSpace(ambient)
            ? deviceSettings.LightTheme
            : ambient.Trim().Equals("light", System.StringComparison.OrdinalIgnoreCase);
        Set(light, save: false);
    }

    /// <summary>The setting's own button: flips the theme and remembers it.</summary>
    public static void Toggle() => Set(!IsLight, save: true);

    private static void Set(bool light, bool save)
    {
        IsLight = light;
        if (Application.Current is { } app)
            app.RequestedThemeVariant = light ? ThemeVariant.Light : ThemeVariant.Dark;
        if (save && settings is not null)
        {
            settings.LightTheme = light;
            try { settings.Save(); } catch { }
        }
        Changed?.Invoke();
    }
}
