/*
 * Network driver for the Port 100F and 600F fiscal printers sold in Russia, built on the shared
 * fiscal base class over an Ethernet connector. GetAttributes lists which settings the driver uses
 * and their default values. Initialize fixes line widths and the logo size before the base setup
 * runs. Connect sets the endpoint, encoding and password before the base connects. ParseStatus
 * drops two status flags from each parsed status.
 */
using System.IO.Ports;
using System.Reflection;
using ValtaTro.Addins;
using Warehouse.Business.Devices;
using Warehouse.Data;

namespace Warehouse.Hardware.Peldevio.Printers
{
	[Obfuscation(Exclude = false, Feature = "-rename")]
	[Extension("/Warehouse/Business/Drivers")]
	public class PostRU100Ethernet : DatecsFiscalRUBase<EthernetDeviceConnector>
	{
		public override SerializableDictionary<string, object> GetAttributes()
		{
			// USES_ entries mark which settings apply and DEFAULT_ entries give starting values;
			// unlike PostRU_Ethernet, this driver also offers a default of 32 characters per line.
			SerializableDictionary<string, object> attributes = new SerializableDictionary<string, object>();
			attributes.Add("USES_NETWORK_ADDRESS", true);
			attributes.Add("USES_NETWORK_PORT", true);
			attributes.Add("USES_PASSWORD", true);
			attributes.Add("DEFAULT_PASSWORD", "1");
			attributes.Add("USES_ENCODING", true);
			attributes.Add("USES_CHARS_IN_LINE", true);
			attributes.Add("DEFAULT_CHARS_IN_LINE", 32);
			attributes.Add("DEFAULT_NETWORK_PORT", 3999);
			attributes.Add("DEFAULT_NETWORK_ADDRESS", "192.168.63.122");
			attributes.Add("DEFAULT_ENCODING", 866111);
			attributes.Add("USES_HEADER_AND_FOOTER", true);
			attributes.Add("REQUIRES_LICENSE", true);
			return attributes;
		}

		public override DeviceInfo[] GetSupportedDevices()
		{
			return new DeviceInfo[]
			{
				new DeviceInfo("Port", "Port 100F Ethernet (Russia)"),
				new DeviceInfo("Port", "Port 600F Ethernet (Russia)")
			};
		}

		public override void Initialize()
		{
			// These are set before base.Initialize so the base setup runs with these widths and
			// the 432 by 96 logo size already in place.
			FiscalTextCharsPerLine = 30;
			NonFiscalTextCharsPerLine = 46;
			itemNameCharsPerLine = 72;
			graphicalLogoWidth = 432;
			graphicalLogoHeight = 96;
			base.Initialize();
		}

		public override void Connect(ConnectParametersCollection parameters)
		{
			// The endpoint is applied only while disconnected, so a new address or port passed in
			// while a connection is open has no effect.
			if (!Connector.IsConnected)
			{
				Connector.SetNetworkAddress(parameters);
				Connector.SetNetworkPort(parameters);
			}
			// Encoding and password are applied on every call, and before base.Connect so the
			// connection uses them.
			SetEncoding(parameters);
			SetPassword(parameters);
			base.Connect(parameters);
			// This runs after base.Connect, so once connected non-fiscal text is 32 characters per
			// line, replacing the 46 set in Initialize.
			NonFiscalTextCharsPerLine = 32;
		}

		protected override void ParseStatus(byte[] statusData)
		{
			// The base parse fills lastErrorState first; clearing LidOpen and LittlePaper
			// afterwards means this driver never reports those two conditions.
			base.ParseStatus(statusData);
			lastErrorState.Unset("LidOpen");
			lastErrorState.Unset("LittlePaper");
		}
	}
}
