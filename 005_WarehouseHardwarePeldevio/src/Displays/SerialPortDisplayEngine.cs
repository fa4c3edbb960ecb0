/*
 * Generic serial display driver that frames every command as ESC-prefixed bytes and writes them
 * through a SerialDeviceConnector. Each display method picks a CommandCodes value, GetCommands
 * builds the frame, and SendMessage passes it on if the connector is connected. A second
 * SendMessage overload sends caller-built bytes unframed and logs them, and LEDSyneVikPCPOS relies
 * on it. Initialize sends the init, character-set, font and clear commands in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Warehouse.Business;
using Warehouse.Business.Devices;
using Warehouse.Data;
using Warehouse.Hardware;
using Warehouse.Hardware.Drivers;

namespace Warehouse.Hardware.Peldevio.Displays;

[Obfuscation(Exclude = false, Feature = "-rename")]
public class SerialPortDisplayEngine : DisplayBase<SerialDeviceConnector>
{
  protected readonly int displayCharsPerLine = 20;

  public override int DisplayCharsPerLine => this.displayCharsPerLine;

  public override SerializableDictionary<string, object> GetAttributes()
  {
    SerializableDictionary<string, object> attributes = new SerializableDictionary<string, object>();
    attributes.Add("USES_SERIAL_PORT", true);
    attributes.Add("USES_BAUD_RATE", true);
    attributes.Add("USES_ENCODING", true);
    attributes.Add("DEFAULT_BAUD_RATE", 9600);
    attributes.Add("DEFAULT_CHARS_IN_LINE", 32);
    return attributes;
  }

  public override DeviceInfo[] GetSupportedDevices()
  {
    return new DeviceInfo[]
    {
      new DeviceInfo("SyneVik", "VDF Generic Display"),
    };
  }

  protected SerialPortDisplayEngine()
  {
  }

  /// <summary>
  /// Init goes first, the character-code and font commands each carry the argument 82, and the
  /// display is cleared last.
  /// </summary>
  public override void Initialize()
  {
    this.SendMessage(SerialPortDisplayEngine.CommandCodes.DisplayInit, new byte[0]);
    this.SendMessage(SerialPortDisplayEngine.CommandCodes.DisplaySetCharactersCode, new byte[1]
    {
      82
    });
    this.SendMessage(SerialPortDisplayEngine.CommandCodes.DisplaySetFontsCode, new byte[1]
    {
      82
    });
    this.SendMessage(SerialPortDisplayEngine.CommandCodes.DisplayClear, new byte[0]);
  }

  public override void DisplayClear()
  {
    this.SendMessage(SerialPortDisplayEngine.CommandCodes.DisplayClear, new byte[0]);
  }

  public override void DisplayShowDateTime()
  {
    DateTime now = BusinessDomain.Now;
    // Hour and minute are sent as raw bytes, e.g. 14:05 gives 27, 84, 14, 5.
    this.SendMessage(SerialPortDisplayEngine.CommandCodes.DisplayShowDateTime, (byte) now.Hour, (byte) now.Minute);
  }

  public override void DisplayLowerText(string text)
  {
    // If trimming leaves nothing, the translated WELCOME string is sent instead of an empty line.
    text = text.Trim(this.displayCharsPerLine);
    if (text.Length == 0)
      text = Translator.GetString("WELCOME");
    this.SendMessage(SerialPortDisplayEngine.CommandCodes.DisplaySetLowerText, this.GetTextBytes(text));
  }

  public override void DisplayUpperText(string text)
  {
    // Same trim and WELCOME fallback as the lower line, but sent with the upper-text code.
    text = text.Trim(this.displayCharsPerLine);
    if (text.Length == 0)
      text = Translator.GetString("WELCOME");
    this.SendMessage(SerialPortDisplayEngine.CommandCodes.DisplaySetUpperText, this.GetTextBytes(text));
  }

  /// <summary>
  /// Virtual so subclasses can intercept enum-based commands; by default it casts the code to its
  /// byte and frames it.
  /// </summary>
  protected virtual void SendMessage(SerialPortDisplayEngine.CommandCodes command, params byte[] commandArgs)
  {
    this.SendMessage((byte) command, commandArgs);
  }

  /// <summary>
  /// Every frame starts with ESC (27). Only codes 65 and 66 (upper and lower text) get 81 after ESC
  /// and a closing 13. For example, upper text "AB" becomes 27, 81, 65, 'A', 'B', 13, while clear
  /// becomes just 27, 12.
  /// </summary>
  protected byte[] GetCommands(byte command, params byte[] commandArgs)
  {
    List<byte> commands = new List<byte> { 27 };
    bool isTextCommand = command == 65 || command == 66;
    if (isTextCommand)
      commands.Add(81);
    commands.Add(command);
    commands.AddRange(commandArgs);
    if (isTextCommand)
      commands.Add(13);
    return commands.ToArray();
  }

  protected void SendMessage(byte command, params byte[] commandArgs)
  {
    // The frame is built even when the port is down. This path does not log to the port monitor,
    // and it discards any exception from the send.
    byte[] commands = this.GetCommands(command, commandArgs);
    if (!this.Connector.IsConnected)
    {
      return;
    }

    try
    {
      this.Connector.SendMessage(commands);
    }
    catch
    {
    }
  }

  /// <summary>
  /// Sends the bytes exactly as given, with no ESC framing. It logs them first and swallows any
  /// exception from the connector.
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

  /// <summary>
  /// Byte values written to the display. Escape opens every frame, and DisplayStringMode and
  /// CursorLeftMost (13) wrap the two text commands.
  /// </summary>
  protected enum CommandCodes
  {
    CursorDown = 10, // 0x0000000A
    CursorHome = 11, // 0x0000000B
    DisplayClear = 12, // 0x0000000C
    CursorLeftMost = 13, // 0x0000000D
    Escape = 27, // 0x0000001B
    DisplaySetUpperText = 65, // 0x00000041
    DisplaySetLowerText = 66, // 0x00000042
    DisplayStringMode = 81, // 0x00000051
    DisplayShowDateTime = 84, // 0x00000054
    DisplayInit = 64, // 0x00000040
    DisplaySetCharactersCode = 102, // 0x00000066
    DisplaySetFontsCode = 99, // 0x00000063
  }
}
