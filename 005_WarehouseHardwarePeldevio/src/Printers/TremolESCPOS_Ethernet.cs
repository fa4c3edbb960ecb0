/*
 * Network ESC/POS driver on the generic Ethernet base with configurable address and port, default
 * port 9100, and 48 characters per line. It keeps the base command list and lists two device
 * entries. Connect assigns the logo command after base.Connect. CloseNonFiscal is not overridden,
 * so no logo reassignment happens after a non-fiscal close, and the attributes carry no
 * REQUIRES_LICENSE key.
 */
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
			// Built from scratch on each call, so only these keys, with no base ones, define this
			// driver's settings.
			SerializableDictionary<string, object> attributes = new SerializableDictionary<string, object>();
			attributes.Add("USES_NETWORK_ADDRESS", true);
			attributes.Add("USES_NETWORK_PORT", true);
			attributes.Add("USES_BLANK_LINES_BEFORE_CUT", true);
			attributes.Add("DEFAULT_BLANK_LINES_BEFORE_CUT", 4);
			attributes.Add("USES_DRAWER_COMMAND", true);
			attributes.Add("USES_ENCODING", true);
			attributes.Add("HAS_FISCAL_MEMORY", false);
			attributes.Add("USES_CHARS_IN_LINE", true);
			attributes.Add("DEFAULT_DRAWER_COMMAND", "27,112,0,25,250");
			attributes.Add("DEFAULT_CHARS_IN_LINE", 48);
			attributes.Add("DEFAULT_NETWORK_PORT", 9100);
			attributes.Add("DEFAULT_NETWORK_ADDRESS", "192.168.1.200");
			attributes.Add("USES_HEADER_AND_FOOTER", true);
			attributes.Add("USES_ITEMS_DETAILS", true);
			return attributes;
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
			// Set once per connection after base.Connect, so it overrides any logo value assigned
			// while connecting.
			receiptDocument.CmdLogo = "\u001cp\u0001\0";
		}
	}
}
