using ValtaTro.Addins;
using System.Collections.Generic;
using System.Reflection;
using Warehouse.Business;
using Warehouse.Business.Devices;
using Warehouse.Data;
using Warehouse.Hardware.Labels;

namespace Warehouse.Hardware.Peldevio.Printers
{
	[Extension("/Warehouse/Business/Drivers")]
	[Obfuscation(Exclude = false, Feature = "-rename")]
	public class TremolESCPOS : GenericESCPOS_Serial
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
			serializableDictionary.Add("DEFAULT_BAUD_RATE", 19200);
			serializableDictionary.Add("DEFAULT_CHARS_IN_LINE", 48);
			serializableDictionary.Add("DEFAULT_DRAWER_COMMAND", "27,112,0,25,250");
			serializableDictionary.Add("HAS_FISCAL_MEMORY", false);
			serializableDictionary.Add("USES_HEADER_AND_FOOTER", true);
			serializableDictionary.Add("USES_ITEMS_DETAILS", true);
			return serializableDictionary;
		}

		public override void Connect(ConnectParametersCollection parameters)
		{
			receiptDocument.CmdLogo = "\u001cp\u0001\0";
			base.Connect(parameters);
		}

		public override DeviceInfo[] GetSupportedDevices()
		{
			return new DeviceInfo[2]
			{
				new DeviceInfo("Tremol", "Tremol EP - 80250 Serial"),
				new DeviceInfo("Tremol", "Generic Tremol Esc POS")
			};
		}

		public override void CloseNonFiscal()
		{
			base.CloseNonFiscal();
			receiptDocument.CmdLogo = "\u001cp\u0001\0";
		}
	}
}
