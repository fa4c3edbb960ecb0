namespace ValtaTro.Mobile;

/// <summary>
/// In-process flags set once at startup by each head, before Avalonia init.
/// </summary>
public static class AppFlavor
{
    /// <summary>True only for the desktop window shell. Set before Avalonia init.</summary>
    public static bool Desktop { get; set; }

    /// <summary>True only for the puesto instalacion liviana (head setea este flag antes de Avalonia).</summary>
    public static bool PuestoOnly { get; set; }

    /// <summary>
    /// Single URL source of truth. Light desktop vs std Android release manifests.
    /// <see cref="Desktop"/> checked first so a desktop exe never uses the Android channel.
    /// </summary>
    public static string ReleaseManifestUrl
    {
        get
        {
            if (Desktop) return "https://descargas.example/light.json";
            return PuestoOnly
                ? "https://descargas.example/android-puesto.json"
                : "https://descargas.example/android.json";
        }
    }
}
