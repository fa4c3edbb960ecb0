/*
 * Variant of TremolESCPOS that inherits its command list, Connect and CloseNonFiscal, and
 * overrides only the settings defaults and the device list. Its attributes keep the parent's 19200
 * baud but default to 32 characters per line. The dictionary is built anew rather than taken from
 * the parent, so parent keys do not carry over automatically.
 */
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
			// Differs from the 5890 variant only in DEFAULT_BAUD_RATE, 19200 instead of 9600; all
			// other keys and values match.
			SerializableDictionary<string, object> attributes = new SerializableDictionary<string, object>();
			attributes.Add("USES_SERIAL_PORT", true);
			attributes.Add("USES_BAUD_RATE", true);
			attributes.Add("USES_BLANK_LINES_BEFORE_CUT", true);
			attributes.Add("DEFAULT_BLANK_LINES_BEFORE_CUT", 4);
			attributes.Add("USES_DRAWER_COMMAND", true);
			attributes.Add("USES_ENCODING", true);
			attributes.Add("USES_CHARS_IN_LINE", true);
			attributes.Add("DEFAULT_BAUD_RATE", 19200);
			attributes.Add("DEFAULT_CHARS_IN_LINE", 32);
			attributes.Add("DEFAULT_DRAWER_COMMAND", "27,112,0,25,250");
			attributes.Add("HAS_FISCAL_MEMORY", false);
			attributes.Add("USES_HEADER_AND_FOOTER", true);
			attributes.Add("USES_ITEMS_DETAILS", true);
			return attributes;
		}

		public override DeviceInfo[] GetSupportedDevices()
		{
			// One device entry, so this configuration applies to a single listed device.
			return new DeviceInfo[1]
			{
				new DeviceInfo("Tremol", "Tremol EP - 58130IVC Serial")
			};
		}
	}
}
