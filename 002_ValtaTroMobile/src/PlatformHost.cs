namespace ValtaTro.Mobile;

/// <summary>A printer the operating system already knows by name.</summary>
public sealed record UsbPrinter(string Name, string Id);

/// <summary>A device on the Bluetooth pairing list, by its name and address.</summary>
public sealed record BluetoothPeer(string Name, string Address);

/// <summary>Where the shell reaches the platform's own devices. Null where no
/// platform host has been set.</summary>
public static class PlatformHost
{
    public static IPlatformHost Current { get; set; }
}
