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
				List<DeviceCommands> supportedCommands = base.SupportedCommands;
				supportedCommands.Add(DeviceCommands.PrintFiscalInvoice);
				return supportedCommands;
			}
		}

		public override SerializableDictionary<string, object> GetAttributes()
		{
			SerializableDictionary<string, object> serializableDictionary = new SerializableDictionary<string, object>();
			serializableDictionary.Add("USES_SERIAL_PORT", true);
			serializableDictionary.Add("USES_BAUD_RATE", true);
			serializableDictionary.Add("USES_BLANK_LINES_BEFORE_CUT", true);
			serializableDictionary.Add("DEFAULT_BLANK_LINES_BEFORE_CUT", 4);
			serializableDictionary.Add("USES_DRAWER_COMMAND", true);
			serializableDictionary.Add("USES_ENCODING", true);
			serializableDictionary.Add("USES_CHARS_IN_LINE", true);
			serializableDictionary.Add("DEFAULT_BAUD_RATE", 9600);
			serializableDictionary.Add("DEFAULT_CHARS_IN_LINE", 32);
			serializableDictionary.Add("DEFAULT_DRAWER_COMMAND", "27,112,0,25,250");
			serializableDictionary.Add("HAS_FISCAL_MEMORY", false);
			serializableDictionary.Add("USES_HEADER_AND_FOOTER", true);
			serializableDictionary.Add("USES_ITEMS_DETAILS", true);
			serializableDictionary.Add("REQUIRES_LICENSE", true);
			return serializableDictionary;
		}

		public override void Connect(ConnectParametersCollection parameters)
		{
			base.Connect(parameters);
			receiptDocument.CmdBeep = "";
			receiptDocument.CmdPaperCut = "";
		}

		public override void PaperCut()
		{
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
			receiptDocument.CmdLogo = "\u001cp\u0001\0";
			receiptDocument.CmdBeep = "";
			receiptDocument.CmdPaperCut = "";
		}
	}
}
