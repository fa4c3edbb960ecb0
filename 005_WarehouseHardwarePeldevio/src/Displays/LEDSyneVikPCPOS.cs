/*
 * Driver for an 8-bit LED display on a serial port, built on SerialPortDisplayEngine and
 * registered as an extension under /Warehouse/Business/Drivers. Connect applies port, baud rate
 * and encoding before delegating to the base. SupportedCommands adds price and text to the base
 * list. Numbers are shown by clearing the display and then sending one hand-built text frame,
 * while the upper and lower text overrides do nothing.
 */
using System.Collections.Generic;
using System.Linq;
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
public sealed class LEDSyneVikPCPOS : SerialPortDisplayEngine
{
  /// <summary>
  /// Null until SupportedCommands first runs; every later call returns this same list.
  /// </summary>
  private List<DeviceCommands>? deviceCommands;

  public override SerializableDictionary<string, object> GetAttributes()
  {
    SerializableDictionary<string, object> attributes = new SerializableDictionary<string, object>();
    attributes.Add("USES_SERIAL_PORT", true);
    attributes.Add("USES_BAUD_RATE", true);
    attributes.Add("DEFAULT_BAUD_RATE", 2400);
    attributes.Add("USES_ENCODING", false);
    attributes.Add("USES_CHARS_IN_LINE", false);
    attributes.Add("DEFAULT_CHARS_IN_LINE", 15);
    return attributes;
  }

  public override List<DeviceCommands> SupportedCommands
  {
    get
    {
      if (deviceCommands != null)
        return deviceCommands;
      deviceCommands = base.SupportedCommands;
      deviceCommands.Add(DeviceCommands.DisplayPrice);
      deviceCommands.Add(DeviceCommands.DisplayText);

      return deviceCommands;
    }
  }

  public override DeviceInfo[] GetSupportedDevices()
  {
    return new DeviceInfo[]
    {
      new DeviceInfo("SyneVik", "SyneVik 8bit LED Display"),
    };
  }

  /// <summary>
  /// Port settings are applied only while disconnected; base.Connect runs in both cases.
  /// </summary>
  public override void Connect(ConnectParametersCollection parameters)
  {
    if (!Connector.IsConnected)
    {
      Connector.SetPortName(parameters);
      Connector.SetBaudRate(parameters);
      SetEncoding(parameters);
      // Assigned after SetEncoding, so ENC_NONE is the value in effect when base.Connect runs.
      customEnc = DriverBase.CustomEncoding.ENC_NONE;
    }

    base.Connect(parameters);
  }

  public override void DisplayClear()
  {
    // Sent as the single raw byte 12, with no ESC prefix.
    SendMessage(new byte[] { 12 });
  }

  public override void DisplayNumber(string number)
  {
    DisplayClear();
    // Commas become dots, e.g. "12,50" is sent as "12.50".
    string target = number.Replace(',', '.');
    // Builds 27, 81, 65, the text bytes, then 13, which is the same frame GetCommands builds for
    // an upper-text command. It goes out through the raw overload, which logs it.
    List<byte> commandArgs = new List<byte> { 27, 81, 65 };
    commandArgs.AddRange(GetTextBytes(target));
    commandArgs.Add(13);
    SendMessage(commandArgs.ToArray());
  }

  public override void DisplayUpperText(string text)
  {
  }

  public override void DisplayLowerText(string text)
  {
  }
}
