namespace Warehouse.Hardware.Peldevio.Printers;

using System.IO.Ports;
using System.Reflection;
using Warehouse.Business.Devices;
using Warehouse.Business.Entities;
using Warehouse.Data;
using Warehouse.Hardware;
using Warehouse.Hardware.Drivers;
using ValtaTro.Addins;


/// <summary>
/// Fiscal printer "Port" model 100F, protocol "Datecs Fiscal RU"
/// </summary>
[Obfuscation(Exclude = false, Feature = "-rename")]
[Extension("/Warehouse/Business/Drivers")]
public class PortRU100_Serial : DatecsFiscalRUBase<SerialDeviceConnector>
{
    public override SerializableDictionary<string, object> GetAttributes()
    {
        var attributes = new SerializableDictionary<string, object>();
        attributes.Add("USES_SERIAL_PORT", true);
        attributes.Add("USES_PASSWORD", true);
        attributes.Add("DEFAULT_PASSWORD", "1");
        attributes.Add("USES_BAUD_RATE", true);
        attributes.Add("DEFAULT_BAUD_RATE", 115200);
        attributes.Add("USES_ENCODING", true);
        attributes.Add("DEFAULT_ENCODING", 866111);
        attributes.Add("DEVICE_TEST_ON_CONNECT", true);
        attributes.Add("USES_HEADER_AND_FOOTER", true);
        return attributes;
    }

    public override DeviceInfo[] GetSupportedDevices()
    {
        return new DeviceInfo[]
        {
            new("Datecs", "Micro 35G-F (Russia)"),
            new("Port", "Port 100F (Russia)"),
            new("Port", "Port 600F (Russia)"),
        };
    }

    public override void Initialize()
    {
        FiscalTextCharsPerLine = 30;
        NonFiscalTextCharsPerLine = 32; // Advised limit per driver docs
        itemNameCharsPerLine = 72;
        graphicalLogoWidth = 432;
        graphicalLogoHeight = 96;

        base.Initialize();
    }

    public override void Connect(ConnectParametersCollection parameters)
    {
        if (!Connector.IsConnected)
        {
            Connector.SetPortName(parameters);
            Connector.SetBaudRate(parameters);
            SetPassword(parameters);
            SetEncoding(parameters);
        }
        base.Connect(parameters);
        NonFiscalTextCharsPerLine = 32; // Advised limit per driver docs
    }

    protected override void ParseStatus(byte[] statusData)
    {
        base.ParseStatus(statusData);

        // Custom lid open detection logic for this model, since it's incorrectly reported.
        // First bit of second byte ir lid open bit in the docs.
        // Therefore, attempt to unset these statuses to clear any stuck status of a faulty model.
        lastErrorState.Unset("LidOpen");
        lastErrorState.Unset("LittlePaper");
    }
}
