/*
 * Describes a display driver that talks to its device through an Ethernet connector. It advertises
 * network port, address and encoding settings with their defaults, lists one supported device, and
 * sends raw byte arrays through the connector once that connector is connected. The display
 * operations here do no work, so only the raw SendMessage overload reaches the connector.
 */
using System.Reflection;
using Warehouse.Business;
using Warehouse.Business.Devices;
using Warehouse.Data;
using Warehouse.Hardware;
using Warehouse.Hardware.Drivers;

namespace Warehouse.Hardware.Peldevio.Displays;

[Obfuscation(Exclude = false, Feature = "-rename")]
public class EthernetDisplayEngine : DisplayBase<EthernetDeviceConnector>
{
  public override SerializableDictionary<string, object> GetAttributes()
  {
    SerializableDictionary<string, object> attributes = new SerializableDictionary<string, object>();
    attributes.Add("USES_NETWORK_PORT", true);
    attributes.Add("USES_NETWORK_ADDRESS", true);
    attributes.Add("USES_ENCODING", true);
    attributes.Add("DEFAULT_NETWORK_PORT", 4000);
    attributes.Add("DEFAULT_NETWORK_ADDRESS", "127.0.0.1");
    return attributes;
  }

  public override DeviceInfo[] GetSupportedDevices()
  {
    return new DeviceInfo[]
    {
      new DeviceInfo("SyneVik", "ScreenAds App on second Display"),
    };
  }

  /// <summary>
  /// Protected, so only derived classes construct this engine.
  /// </summary>
  protected EthernetDisplayEngine()
  {
  }

  public override void Initialize()
  {
  }

  public override void DisplayClear()
  {
  }

  public override void DisplayShowDateTime()
  {
  }

  public override void DisplayLowerText(string text)
  {
  }

  public override void DisplayUpperText(string text)
  {
  }

  protected void SendMessage(byte command, params byte[] commandArgs)
  {
    if (!this.Connector.IsConnected)
    {
      return;
    }
  }

  /// <summary>
  /// Returns without logging or sending when the connector is down. Otherwise it logs the bytes
  /// with DriverBase.LogDriverPortMonitorData, then sends them, and discards any exception so
  /// callers never see a send failure.
  /// </summary>
  protected void SendMessage(params byte[] commandArgs)
  {
    if (!this.Connector.IsConnected)
    {
      return;
    }

    try
    {
      DriverBase.LogDriverPortMonitorData(commandArgs, false);

      this.Connector.SendMessage(commandArgs);
    }
    catch
    {
    }
  }
}
