using System.Globalization;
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

/// <summary>Appends the bytes to a file, made with its folder when missing.</summary>
public class ArchivoConnector : OutputDeviceConnector
{
    string path = string.Empty;
    FileStream? file;

    public void SetDevName(ConnectParametersCollection parameters) =>
        path = Convert.ToString(parameters[ConnectParameters.DevName], CultureInfo.InvariantCulture) ?? string.Empty;

    public override bool IsConnected => file != null;

    public override void Connect()
    {
        try
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            file = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            throw new ConnectFailedException(string.Format(Translator.GetString("The file {0} could not be opened."), path), ex);
        }
    }

    public override void Disconnect()
    {
        file?.Dispose();
        file = null;
    }

    public override bool SendMessage(params byte[] message)
    {
        if (file == null)
            Connect();
        try
        {
            file!.Write(message, 0, message.Length);
            file.Flush();
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }
}
