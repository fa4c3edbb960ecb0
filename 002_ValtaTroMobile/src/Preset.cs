namespace ValtaTro.Mobile;

/// <summary>
/// A central written in advance for the central screen: its address, the
/// user and password the terminal signs in with, and the location codes it
/// takes. The screen starts from it instead of the terminal's saved settings.
/// </summary>
public sealed record Preset(string Name, string CloudUrl, string User, string Password, string LocationCodes);

/// <summary>The demo: a central that answers for anyone trying the terminal.</summary>
public static class DemoTenant
{
    public static readonly Preset Card =
        new("Demo", "https://demo.synevik.cloud", "demo", "demo", string.Empty);
}
