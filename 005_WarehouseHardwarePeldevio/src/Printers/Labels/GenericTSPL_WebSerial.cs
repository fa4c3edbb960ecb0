/*
 * TSPL label printer driver whose connector is a WebSerialDeviceConnector. It implements
 * IBrowserOutputDriver, so the output bytes and baud rate are handed to the caller through
 * TakeOutput and OutputBaudRate. Only the baud rate is configured on connect, defaulting to 9600,
 * and the attributes mark it as needing no license.
 */
using System.Reflection;
using System.Text;
using Warehouse.Business;
using Warehouse.Business.Devices;
using Warehouse.Data;
using Warehouse.Hardware;

namespace Warehouse.Hardware.Peldevio.Printers.Labels;

[Obfuscation(Exclude = false, Feature = "-rename")]
[ValtaTro.Addins.Extension("/Warehouse/Business/Drivers")]
public class GenericTSPL_WebSerial : GenericTSPL<WebSerialDeviceConnector>, IBrowserOutputDriver
{
  /// <summary>
  /// Hands over the connector's collected bytes through TakeBytes.
  /// </summary>
  public byte[] TakeOutput() => this.Connector.TakeBytes();

  public int OutputBaudRate => this.Connector.BaudRate;

  public override SerializableDictionary<string, object> GetAttributes()
  {
    SerializableDictionary<string, object> attributes = new SerializableDictionary<string, object>();
    attributes.Add("DRIVER_LABEL", Translator.GetString("Labels by Web Serial (the browser opens the port)"));
    attributes.Add("USES_BAUD_RATE", true);
    attributes.Add("DEFAULT_BAUD_RATE", 9600);
    attributes.Add("REQUIRES_LICENSE", false);
    return attributes;
  }

  /// <summary>
  /// The baud rate is applied only while disconnected; base.Connect always runs.
  /// </summary>
  public override void Connect(ConnectParametersCollection parameters)
  {
    if (!this.Connector.IsConnected)
    {
      this.Connector.SetBaudRate(parameters);
    }
    base.Connect(parameters);
  }
}
