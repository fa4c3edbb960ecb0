namespace ValtaTro.Kiosk;

/// <summary>Keyboard-wedge scanners type fast — a quiet gap means a human.</summary>
public sealed class ScanBuffer
{
    public static readonly TimeSpan MaxGap = TimeSpan.FromMilliseconds(120);
    public const int MinLength = 3;

    private readonly System.Text.StringBuilder text = new();
    private DateTime last = DateTime.MinValue;

    public void Push(string chars, DateTime now)
    {
        if (string.IsNullOrEmpty(chars))
            return;
        if (now - last > MaxGap)
            text.Clear();
        foreach (var c in chars)
            if (!char.IsControl(c))
                text.Append(c);
        last = now;
    }

    /// <summary>True when the buffered text arrived fast enough to be a scan; the text is cleared either way.</summary>
    public bool TryComplete(DateTime now, out string code)
    {
        code = text.ToString().Trim();
        var fast = code.Length >= MinLength && now - last <= MaxGap;
        text.Clear();
        last = DateTime.MinValue;
        if (!fast)
            code = string.Empty;
        return fast;
    }
}
