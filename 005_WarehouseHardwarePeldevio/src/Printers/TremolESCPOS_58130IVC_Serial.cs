using ValtaTro.Addins;
using System.Reflection;
using Warehouse.Business;
using Warehouse.Business.Devices;
using Warehouse.Data;

namespace Warehouse.Hardware.Peldevio.Printers
{
	[Extension("/Warehouse/Business/Drivers")]
	[Obfuscation(Exclude = false, Feature = "-rename")]
	public class TremolESCPOS_58130IVC_Serial : TremolESCPOS
	{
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
			serializableDictionary.Add("DEFAULT_CHARS_IN_LINE", 32);
			serializableDictionary.Add("DEFAULT_DRAWER_COMMAND", "27,112,0,25,250");
			serializableDictionary.Add("HAS_FISCAL_MEMORY", false);
			serializableDictionary.Add("USES_HEADER_AND_FOOTER", true);
			serializableDictionary.Add("USES_ITEMS_DETAILS", true);
			return serializableDictionary;
		}

		public override DeviceInfo[] GetSupportedDevices()
		{
			return new DeviceInfo[1]
			{
				new DeviceInfo("Tremol", "Tremol EP - 58130IVC Serial")
			};
		}
	}
}
