/*
 * Base for serial displays that share one control-byte scheme: byte 12 clears the screen, bytes 13
 * and 11 precede upper-line text, and bytes 13, 11 and 10 precede lower-line text. Initialize only
 * clears the display. The supported commands add price, name, text and welcome message to the
 * serial engine's list and are cached after the first read.
 */
using System.Collections.Generic;
using System.Linq;
using Warehouse.Business;
using Warehouse.Business.Devices;
using Warehouse.Data;
using Warehouse.Hardware;

namespace Warehouse.Hardware.Peldevio.Displays;

public abstract class VdfSerialPortDisplayBase : SerialPortDisplayEngine
{
  private List<DeviceCommands>? deviceCommands;

  protected VdfSerialPortDisplayBase()
  {
  }

  public override List<DeviceCommands> SupportedCommands
  {
    get
    {
      if (deviceCommands != null)
        return deviceCommands;
      deviceCommands = base.SupportedCommands;
      deviceCommands.Add(DeviceCommands.DisplayPrice);
      deviceCommands.Add(DeviceCommands.DisplayName);
      deviceCommands.Add(DeviceCommands.DisplayText);
      deviceCommands.Add(DeviceCommands.DisplayWelcomeMessage);

      return deviceCommands;
    }
  }

  public override void Initialize()
  {
    DisplayClear();
  }

  public override void DisplayClear()
  {
    SendMessage(new byte[] { 12 });
  }

  public override void DisplayShowDateTime()
  {
    System.DateTime now = BusinessDomain.Now;
    // Hour and minute come from BusinessDomain.Now and fit in one byte each (0–23 and 0–59).
    SendMessage(SerialPortDisplayEngine.CommandCodes.DisplayShowDateTime, (byte)now.Hour, (byte)now.Minute);
  }

  public override void DisplayUpperText(string text)
  {
    text = text.Trim(displayCharsPerLine);

    List<byte> commandArgs = new List<byte> { 13, 11 };
    commandArgs.AddRange(GetTextBytes(text));

    SendMessage(commandArgs.ToArray());
  }

  public override void DisplayLowerText(string text)
  {
    text = text.Trim(displayCharsPerLine);

    // Differs from DisplayUpperText only by the extra byte 10 in the prefix.
    List<byte> commandArgs = new List<byte> { 13, 11, 10 };
    commandArgs.AddRange(GetTextBytes(text));

    SendMessage(commandArgs.ToArray());
  }
}
