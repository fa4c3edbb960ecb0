using Warehouse.Business;
using Warehouse.Business.Devices;
using Warehouse.Data;
using Warehouse.Hardware;
using Warehouse.Hardware.Peldevio.Printers;

namespace ValtaTro.Kiosk.Devices;

/// <summary>
/// An ESC/POS receipt printer whose bytes go to a file (its device name): a printer shared as a
/// file, or a till without a printer that keeps what it would have printed.
/// </summary>
public class GenericESCPOS_Archivo : GenericESCPOSBase<ArchivoConnector>
{
    public override SerializableDictionary<string, object> GetAttributes() => new()
    {
        { "USES_LINUX_DEV_USB_LP", true }, { "USES_ENCODING", true }, { "DEFAULT_ENCODING", 1252 },
        { "USES_CHARS_IN_LINE", true }, { "DEFAULT_CHARS_IN_LINE", 42 }, { "DEFAULT_BLANK_LINES_BEFORE_CUT", 4 },
        { "DEFAULT_DRAWER_COMMAND", "27,112,0,25,250" }, { "USES_HEADER_AND_FOOTER", true }, { "HAS_FISCAL_MEMORY", false }
    };

    public override DeviceInfo[] GetSupportedDevices() => new[] { new DeviceInfo("ESC/POS", Translator.GetString("File")) };

    public override void Connect(ConnectParametersCollection parameters)
    {
        if (!Connector.IsConnected)
            Connector.SetDevName(parameters);
        base.Connect(parameters);
    }
}

/// <summary>A printer's device that is a plain file: the bytes are appended, and the file and its folder are made when missing.</summary>
public class ArchivoConnector : DevUsbLpConnector
{
    protected override FileStream Open(string path)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder))
            Directory.CreateDirectory(folder);
        return new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
    }
}
