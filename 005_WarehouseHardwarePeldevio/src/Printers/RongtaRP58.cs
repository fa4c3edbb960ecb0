/*
 * Serial receipt printer driver on the generic serial ESC/POS base, for devices handled without a
 * beep or paper cut command. Connect and CloseNonFiscal both blank CmdBeep and CmdPaperCut on the
 * shared receiptDocument. PaperCut is overridden to feed blank lines instead of cutting. The
 * driver adds fiscal invoice printing to the base commands, defaults to 9600 baud and 32
 * characters per line, and lists four device entries.
 */
using ValtaTro.Addins;
using System.Collections.Generic;
using System.Reflection;
using Warehouse.Business.Devices;
using Warehouse.Data;

namespace Warehouse.Hardware.Peldevio.Printers
{
	[Obfuscation(Exclude = false, Feature = "-rename")]
	[Extension("/Warehouse/Business/Drivers")]
	public class RongtaRP58 : GenericESCPOS_Serial
	{
		public override List<DeviceCommands> SupportedCommands
		{
			get
			{
				// Only PrintFiscalInvoice is appended to the list returned by the base getter.
				List<DeviceCommands> supportedCommands = base.SupportedCommands;
				supportedCommands.Add(DeviceCommands.PrintFiscalInvoice);
				return supportedCommands;
			}
		}

		public override SerializableDictionary<string, object> GetAttributes()
		{
			SerializableDictionary<string, object> attributes = new SerializableDictionary<string, object>();
			attributes.Add("USES_SERIAL_PORT", true);
			attributes.Add("USES_BAUD_RATE", true);
			attributes.Add("USES_BLANK_LINES_BEFORE_CUT", true);
			attributes.Add("DEFAULT_BLANK_LINES_BEFORE_CUT", 4);
			attributes.Add("USES_DRAWER_COMMAND", true);
			attributes.Add("USES_ENCODING", true);
			attributes.Add("USES_CHARS_IN_LINE", true);
			// These defaults differ from the wider serial drivers, which use 19200 baud and 48
			// characters.
			attributes.Add("DEFAULT_BAUD_RATE", 9600);
			attributes.Add("DEFAULT_CHARS_IN_LINE", 32);
			attributes.Add("DEFAULT_DRAWER_COMMAND", "27,112,0,25,250");
			attributes.Add("HAS_FISCAL_MEMORY", false);
			attributes.Add("USES_HEADER_AND_FOOTER", true);
			attributes.Add("USES_ITEMS_DETAILS", true);
			attributes.Add("REQUIRES_LICENSE", true);
			return attributes;
		}

		public override void Connect(ConnectParametersCollection parameters)
		{
			base.Connect(parameters);
			// Cleared after base.Connect, so any beep or cut value set while connecting is
			// overwritten.
			receiptDocument.CmdBeep = "";
			receiptDocument.CmdPaperCut = "";
		}

		public override void PaperCut()
		{
			// Sends one newline per configured blank line and never a cut command. For example, a
			// value of 4 produces four separate one-newline SendMessage calls, and a value of 0 or
			// less sends nothing.
			for (int i = 0; i < linesBeforePaperCut; i++)
			{
				SendMessage(GetTextBytes("\n"));
			}
		}

		public override DeviceInfo[] GetSupportedDevices()
		{
			return new DeviceInfo[4]
			{
				new DeviceInfo("Rongta", "Rongta RP58S Serial"),
				new DeviceInfo("Daisy", "Daisy ESCPOS 1250RP Serial"),
				new DeviceInfo("Daisy", "Daisy ESCPOS 1200 Serial"),
				new DeviceInfo("Scangle", "Scangle 58mm Serial")
			};
		}

		public override void CloseNonFiscal()
		{
			base.CloseNonFiscal();
			// All three commands are reapplied after the base close, so the next receipt again has
			// the logo value and empty beep and cut commands.
			receiptDocument.CmdLogo = "\u001cp\u0001\0";
			receiptDocument.CmdBeep = "";
			receiptDocument.CmdPaperCut = "";
		}
	}
}
