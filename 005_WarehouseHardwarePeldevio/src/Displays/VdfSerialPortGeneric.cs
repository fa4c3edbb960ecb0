/*
 * Generic VDF customer display on a serial port, registered as a driver extension. It inherits its
 * display behaviour from VdfSerialPortDisplayBase and adds only its settings, device names and
 * connection setup. Its defaults are 9600 baud and 20 characters per line.
 */
using System.Reflection;
using ValtaTro.Addins;
using Warehouse.Business;
using Warehouse.Business.Devices;
using Warehouse.Data;
using Warehouse.Hardware;

namespace Warehouse.Hardware.Peldevio.Displays;

[ValtaTro.Addins.Extension("/Warehouse/Business/Drivers")]
[Obfuscation(Exclude = false, Feature = "-rename")]
public sealed class VdfSerialPortGeneric : VdfSerialPortDisplayBase
{
  public override SerializableDictionary<string, object> GetAttributes()
  {
    SerializableDictionary<string, object> attributes = new SerializableDictionary<string, object>();
    attributes.Add("USES_SERIAL_PORT", true);
    attributes.Add("USES_BAUD_RATE", true);
    attributes.Add("DEFAULT_BAUD_RATE", 9600);
    attributes.Add("USES_ENCODING", true);
    attributes.Add("USES_CHARS_IN_LINE", true);
    attributes.Add("DEFAULT_CHARS_IN_LINE", 20);
    return attributes;
  }

  public override DeviceInfo[] GetSupportedDevices()
  {
    // The same model name is listed under both SyneVik and Generic.
    return new DeviceInfo[]
    {
      new DeviceInfo("SyneVik", "Generic VDF Display"),
      new DeviceInfo("Generic", "Generic VDF Display")
    };
  }

  /// <summary>
  /// Port, baud rate and encoding are read from the parameters only while disconnected. customEnc
  /// is assigned after SetEncoding, so ENC_USE_LA_437 is the value base.Connect sees.
  /// </summary>
  public override void Connect(ConnectParametersCollection parameters)
  {
    if (!Connector.IsConnected)
    {
      Connector.SetPortName(parameters);
      Connector.SetBaudRate(parameters);
      SetEncoding(parameters);
      customEnc = CustomEncoding.ENC_USE_LA_437;
    }

    base.Connect(parameters);
  }
}
