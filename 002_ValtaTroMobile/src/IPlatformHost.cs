using System.Collections.Generic;
using System.Threading.Tasks;
using ValtaTro.Sync;

namespace ValtaTro.Mobile;

/// <summary>What the host can do that real-world devices (printers, BT scanners) need. Each
/// platform project supplies its own: Android (Bluetooth) or Windows (USB/LPT/COM).</summary>
public interface IPlatformHost
{
    /// <summary>Open the web (puesto) version in a kiosk/fullscreen webview. `pin` re-prompts
    /// the codigo-de-acceso after idle (desatendido).</summary>
    void OpenPuesto(string url, bool pin);

    Task<IReadOnlyList<UsbPrinter>> ListUsbPrintersAsync();
    Task<IReadOnlyList<BluetoothPeer>> ListBluetoothPeersAsync();
    IReadOnlyList<string> ListSerialPorts() => ValtaTro.Kiosk.Devices.KioskDevices.SerialPorts();
    IReadOnlyList<CustomerScreen> ListCustomerScreens() => System.Array.Empty<CustomerScreen>();
    void ShowCustomerFrame(string screenId, CustomerFrame frame) { }

    (string Version, long Code) AppVersion { get; }
    /// <summary>Primer despliegue: identificador único del dispositivo.</summary>
    string DeviceFingerprint { get; }
    /// <summary>URL de descarga directa del instalador (separado del APK firmado).</summary>
    string? PlatformDownloadUrl => null;
    void OpenLink(string url);
    void OpenPdf(byte[] pdf, string name);
    /// <summary>Abre la página web dentro de la app (barra mínima) — para el portal de pedidos.</summary>
    void OpenWeb(string url, bool pin);
    /// <summary>Share text through the OS (wa.me link or a readable summary). Opens the chooser when
    /// the platform supports the share sheet; otherwise it copies the text to memory.</summary>
    void ShareText(string text, string name);
    /// <summary>Save a file (CSV, XML, …) to the device's standard Downloads folder, no save-dialog.
    /// Returns true on success.</summary>
    Task<bool> SaveFile(byte[] bytes, string name);
    /// <summary>Abre el picker nativo del SO y devuelve los bytes del archivo elegido.</summary>
    Task<byte[]?> PickFile(string extension);
}
