/*
 * Network driver on DatecsFiscalRomaniaBase that offers address, port, password, encoding and
 * line-width settings and lists the supported models. Before the base initializes, it sets
 * 30-character fiscal text, 32-character item names and a 432 by 96 logo. Connect applies address
 * and port only when disconnected, but sets encoding and password on every call, before
 * base.Connect.
 */
using System.Reflection;
using ValtaTro.Addins;
using Warehouse.Business.Devices;
using Warehouse.Data;
using Warehouse.Hardware.Drivers;

namespace Warehouse.Hardware.Peldevio.Printers;

[Obfuscation(Exclude = false, Feature = "-rename")]
[Extension("/Warehouse/Business/Drivers")]
public class DatecsFiscalRomaniaDP25Ethernet : DatecsFiscalRomaniaBase<Warehouse.Hardware.EthernetDeviceConnector>
{
	public override SerializableDictionary<string, object> GetAttributes()
	{
		// Defaults include port 3999, 42 characters per line and code page 1251; REQUIRES_LICENSE
		// marks this driver as needing a license.
		SerializableDictionary<string, object> attributes = new SerializableDictionary<string, object>();
		attributes.Add("USES_NETWORK_ADDRESS", true);
		attributes.Add("USES_NETWORK_PORT", true);
		attributes.Add("USES_PASSWORD", true);
		attributes.Add("DEFAULT_PASSWORD", "1");
		attributes.Add("USES_ENCODING", true);
		attributes.Add("USES_CHARS_IN_LINE", true);
		attributes.Add("DEFAULT_NETWORK_PORT", 3999);
		attributes.Add("DEFAULT_NETWORK_ADDRESS", "192.168.63.181");
		attributes.Add("DEFAULT_CHARS_IN_LINE", 42);
		attributes.Add("DEFAULT_ENCODING", 1251);
		attributes.Add("DEVICE_TEST_ON_CONNECT", true);
		attributes.Add("REQUIRES_LICENSE", true);
		return attributes;
	}

	public override DeviceInfo[] GetSupportedDevices()
	{
		return new DeviceInfo[7]
		{
			new DeviceInfo("Datecs", "Datecs DP 25 Ethernet (Romania)"),
			new DeviceInfo("Datecs", "Datecs DP 35 Ethernet (Romania)"),
			new DeviceInfo("Datecs", "Datecs DP 150 Ethernet (Romania)"),
			new DeviceInfo("Datecs", "Datecs WP 500 Ethernet (Romania)"),
			new DeviceInfo("Datecs", "Datecs WP 650 Ethernet (Romania)"),
			new DeviceInfo("Datecs", "Datecs WP 700 Ethernet (Romania)"),
			new DeviceInfo("Datecs", "Datecs WP 800 Ethernet (Romania)")
		};
	}

	public override void Initialize()
	{
		FiscalTextCharsPerLine = 30;
		itemNameCharsPerLine = 32;
		graphicalLogoWidth = 432;
		graphicalLogoHeight = 96;
		base.Initialize();
	}

	public override void Connect(ConnectParametersCollection parameters)
	{
		if (!base.Connector.IsConnected)
		{
			Connector.SetNetworkAddress(parameters);
			Connector.SetNetworkPort(parameters);
		}
		// Runs even when already connected, so base.Connect always starts with the current
		// encoding and password.
		SetEncoding(parameters);
		SetPassword(parameters);
		base.Connect(parameters);
	}
}
