using ValtaTro.Addins;
using System.IO.Ports;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using Warehouse.Business.Devices;
using Warehouse.Data;
using Warehouse.Hardware.Labels;

namespace Warehouse.Hardware.Peldevio.Printers
{
	[Extension("/Warehouse/Business/Drivers")]
	[Obfuscation(Exclude = false, Feature = "-rename")]
	public class TremolESCPOS_Ethernet : GenericESCPOS_Ethernet
	{
		public override SerializableDictionary<string, object> GetAttributes()
		{
			SerializableDictionary<string, object> serializableDictionary = new SerializableDictionary<string, object>();
			serializableDictionary.Add("USES_NETWORK_ADDRESS", true);
			serializableDictionary.Add("USES_NETWORK_PORT", true);
			serializableDictionary.Add("USES_BLANK_LINES_BEFORE_CUT", true);
			serializableDictionary.Add("DEFAULT_BLANK_LINES_BEFORE_CUT", 4);
			serializableDictionary.Add("USES_DRAWER_COMMAND", true);
			serializableDictionary.Add("USES_ENCODING", true);
			serializableDictionary.Add("HAS_FISCAL_MEMORY", false);
			serializableDictionary.Add("USES_CHARS_IN_LINE", true);
			serializableDictionary.Add("DEFAULT_DRAWER_COMMAND", "27,112,0,25,250");
			serializableDictionary.Add("DEFAULT_CHARS_IN_LINE", 48);
			serializableDictionary.Add("DEFAULT_NETWORK_PORT", 9100);
			serializableDictionary.Add("DEFAULT_NETWORK_ADDRESS", "192.168.1.200");
			serializableDictionary.Add("USES_HEADER_AND_FOOTER", true);
			serializableDictionary.Add("USES_ITEMS_DETAILS", true);
			return serializableDictionary;
		}

		public override DeviceInfo[] GetSupportedDevices()
		{
			return new DeviceInfo[2]
			{
				new DeviceInfo("Tremol", "Tremol EP - 80250 Ethernet"),
				new DeviceInfo("Tremol", "Generic Tremol Esc POS Ethernet")
			};
		}

		public override void Connect(ConnectParametersCollection parameters)
		{
			base.Connect(parameters);
			receiptDocument.CmdLogo = "\u001cp\u0001\0";
		}
	}
}
