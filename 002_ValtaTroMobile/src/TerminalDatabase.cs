using ValtaTro.Kiosk;
using Warehouse.Business;

namespace ValtaTro.Mobile;

/// <summary>
/// The screens a start shortcut can open before the terminal's own opening
/// (the central screen, the first run) open its database themselves, as
/// KioskSync does before each pass.
/// </summary>
internal static class TerminalDatabase
{
    public static void EnsureOpen()
    {
        if (BusinessDomain.DataAccessProvider is null)
            KioskDatabase.Open(line => DeviceLog.Write("database", line));
    }
}
