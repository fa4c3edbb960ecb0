/*
 * Serial driver on DatecsFiscalRomaniaBase that supplies port settings, the model list and line
 * widths. Initialize sets 30-character fiscal text, 32-character item names and a 432 by 96 logo
 * before base.Initialize. Connect applies port, baud rate, password and encoding only while the
 * connector is disconnected, then calls base.Connect.
 */
using System.Reflection;
using ValtaTro.Addins;
using Warehouse.Business.Devices;
using Warehouse.Data;
using Warehouse.Hardware.Drivers;

namespace Warehouse.Hardware.Peldevio.Printers;

[Obfuscation(Exclude = false, Feature = "-rename")]
[Extension("/Warehouse/Business/Drivers")]
public class DatecsFiscalRomaniaDP25Serial : DatecsFiscalRomaniaBase<Warehouse.Hardware.SerialDeviceConnector>
{
	public override SerializableDictionary<string, object> GetAttributes()
	{
		// Defaults are password "1", 115200 baud, 42 characters per line and code page 1251, with
		// a device test on connect.
		SerializableDictionary<string, object> attributes = new SerializableDictionary<string, object>();
		attributes.Add("USES_SERIAL_PORT", true);
		attributes.Add("USES_PASSWORD", true);
		attributes.Add("DEFAULT_PASSWORD", "1");
		attributes.Add("USES_BAUD_RATE", true);
		attributes.Add("DEFAULT_BAUD_RATE", 115200);
		attributes.Add("DEFAULT_CHARS_IN_LINE", 42);
		attributes.Add("USES_CHARS_IN_LINE", true);
		attributes.Add("USES_ENCODING", true);
		attributes.Add("DEFAULT_ENCODING", 1251);
		attributes.Add("DEVICE_TEST_ON_CONNECT", true);
		return attributes;
	}

	public override DeviceInfo[] GetSupportedDevices()
	{
		return new DeviceInfo[8]
		{
			new DeviceInfo("Datecs", "Datecs DP 05 (Romania)"),
			new DeviceInfo("Datecs", "Datecs DP 25 (Romania)"),
			new DeviceInfo("Datecs", "Datecs DP 35 (Romania)"),
			new DeviceInfo("Datecs", "Datecs DP 150 (Romania)"),
			new DeviceInfo("Datecs", "Datecs WP 500 (Romania)"),
			new DeviceInfo("Datecs", "Datecs FP 700 (Romania)"),
			new DeviceInfo("Datecs", "Datecs FP 800 (Romania)"),
			new DeviceInfo("Datecs", "Datecs FM P350 (Romania)")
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
			// On an already open connection these settings are skipped and base.Connect runs with
			// the ones applied earlier.
			Connector.SetPortName(parameters);
			Connector.SetBaudRate(parameters);
			SetPassword(parameters);
			SetEncoding(parameters);
		}
		base.Connect(parameters);
	}
}
