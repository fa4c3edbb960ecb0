using System;
using ValtaTro.Sync;

namespace ValtaTro.Mobile;

/// <summary>
/// Reads the shop's minimum-version ask and turns it into the screen's verdict,
/// so the shells cannot read it differently.
/// </summary>
public static class MinimumVersionCheck
{
    /// <summary>The installed version as the platform reports it, or empty when
    /// there is no platform host.</summary>
    public static string Installed =>
        PlatformHost.Current?.AppVersion.Item1 ?? string.Empty;

    /// <summary>The verdict: a mandatory ask blocks; otherwise a reminder is given
    /// on the first check of a session or when the reminder is due, and the
    /// reminder's time is recorded.</summary>
    public static MinimumVersionVerdict Evaluate(bool firstOfSession, DateTime now)
    {
        var ask = MinimumTerminalVersion.Remembered();
        if (!ask.Any || !MinimumTerminalVersion.IsBelow(Installed, ask.Version))
            return MinimumVersionVerdict.Ok;
        if (ask.Mandatory) return MinimumVersionVerdict.Block;
        if (!firstOfSession
            && !MinimumTerminalVersion.ShouldRemind(
                   MinimumTerminalVersion.LastReminded(), now))
            return MinimumVersionVerdict.Ok;
        MinimumTerminalVersion.Reminded(now);
        return MinimumVersionVerdict.Warn;
    }

    /// <summary>The words the asking screens show, so the wording does not
    /// diverge between the shells.</summary>
    public static string Message(MinimumVersionVerdict verdict)
    {
        var ask = MinimumTerminalVersion.Remembered();
        return verdict == MinimumVersionVerdict.Block
            ? Tr.T("This shop works with ValtaTro {0} or newer, and this device has {1}: " +
                "update it to keep selling.", ask.Version, Installed)
            : Tr.T("This shop asks for ValtaTro {0} and this device has {1}: update " +
                "it when you can.", ask.Version, Installed);
    }
}

/// <summary>What the screens do about the shop's minimum version: nothing, remind, or stop.</summary>
public enum MinimumVersionVerdict
{
    Ok,
    Warn,
    Block
}
