/*
 * Drives a network display by sending pipe-delimited text messages over the base engine's
 * connection. Product lines end with CREATE_PRODUCT, and a clear is sent as DELETE_ALL. Connect
 * sets port, address and encoding only while not yet connected, then defers to the base Connect
 * either way.
 */
using System.Collections.Generic;
using System.Reflection;
using ValtaTro.Addins;
using Warehouse.Business;
using Warehouse.Business.Devices;
using Warehouse.Data;
using Warehouse.Hardware;
using Warehouse.Hardware.Drivers;

namespace Warehouse.Hardware.Peldevio.Displays;

[ValtaTro.Addins.Extension("/Warehouse/Business/Drivers")]
[Obfuscation(Exclude = false, Feature = "-rename")]
public sealed class SyneVikScreenAds : EthernetDisplayEngine
{
  private List<DeviceCommands>? deviceCommands;

  public override List<DeviceCommands> SupportedCommands
  {
    get
    {
      if (deviceCommands != null)
        return deviceCommands;
      // The base list is extended in place and cached, so the two commands are added only on the
      // first read.
      deviceCommands = base.SupportedCommands;
      deviceCommands.Add(DeviceCommands.DisplayNameQttyPrice);
      deviceCommands.Add(DeviceCommands.DisplayText);

      return deviceCommands;
    }
  }

  public override DeviceInfo[] GetSupportedDevices()
  {
    return new DeviceInfo[]
    {
      new DeviceInfo("SyneVik", "SyneVik ScreenAds App"),
    };
  }

  public override void Connect(ConnectParametersCollection parameters)
  {
    if (!Connector.IsConnected)
    {
      Connector.SetNetworkPort(parameters);
      Connector.SetNetworkAddress(parameters);
      SetEncoding(parameters);
      // Assigned after SetEncoding, so this value wins over anything that call set.
      customEnc = DriverBase.CustomEncoding.ENC_NONE;
    }

    base.Connect(parameters);
  }

  public override void DisplayClear()
  {
    SendMessage(base.GetTextBytes("|DELETE_ALL"));
  }

  public override void DisplayNameQttyPriceText(string name, double qtty, double price)
  {
    // For name "Milk", qtty 2 and price 1.5 this sends "Milk|2|1.5|CREATE_PRODUCT", with the
    // numbers formatted in the current culture.
    SendMessage(base.GetTextBytes($"{name}|{qtty}|{price}|CREATE_PRODUCT"));
  }
}
