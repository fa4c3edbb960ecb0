/*
 * Serial-port fiscal printer driver that supplies its settings, model list and line widths to
 * DatecsFiscalStatus6BGBase and plays a short note sequence after connecting. Connect applies
 * port, baud rate, password and encoding only while the connector is disconnected. It then hands
 * over to base.Connect and finally calls PlayMusic, which sends one command per note.
 */
using System.Reflection;
using System.Text;
using System.Threading;
using ValtaTro.Addins;
using Warehouse.Business;
using Warehouse.Business.Devices;
using Warehouse.Business.Entities;
using Warehouse.Data;
using Warehouse.Hardware.Drivers;

namespace Warehouse.Hardware.Peldevio.Printers;

[Obfuscation(Exclude = false, Feature = "-rename")]
[Extension("/Warehouse/Business/Drivers")]
public class DatecsFiscalBulgariaDP25Serial : DatecsFiscalStatus6BGBase<Warehouse.Hardware.SerialDeviceConnector>
{
	/// <summary>
	/// The keys declare which settings the configuration offers and their defaults: password "1",
	/// 38400 baud and code page 1251, with a device test on connect and header, footer and item
	/// details enabled.
	/// </summary>
	public override SerializableDictionary<string, object> GetAttributes()
	{
		SerializableDictionary<string, object> attributes = new SerializableDictionary<string, object>();
		attributes.Add("USES_SERIAL_PORT", true);
		attributes.Add("USES_PASSWORD", true);
		attributes.Add("DEFAULT_PASSWORD", "1");
		attributes.Add("USES_BAUD_RATE", true);
		attributes.Add("DEFAULT_BAUD_RATE", 38400);
		attributes.Add("USES_ENCODING", true);
		attributes.Add("DEFAULT_ENCODING", 1251);
		attributes.Add("DEVICE_TEST_ON_CONNECT", true);
		attributes.Add("USES_HEADER_AND_FOOTER", true);
		attributes.Add("USES_ITEMS_DETAILS", true);
		return attributes;
	}

	public override DeviceInfo[] GetSupportedDevices()
	{
		return new DeviceInfo[8]
		{
			new DeviceInfo("Datecs", "Datecs DP 05 (Bulgaria)"),
			new DeviceInfo("Datecs", "Datecs DP 15 (Bulgaria)"),
			new DeviceInfo("Datecs", "Datecs DP 25 (Bulgaria)"),
			new DeviceInfo("Datecs", "Datecs DP 35 (Bulgaria)"),
			new DeviceInfo("Datecs", "Datecs DP 45 (Bulgaria)"),
			new DeviceInfo("Datecs", "Datecs DP 50 (Bulgaria)"),
			new DeviceInfo("Datecs", "Datecs DP 150 (Bulgaria)"),
			new DeviceInfo("Datecs", "Datecs WP-50 (Bulgaria)")
		};
	}

	public override void Initialize()
	{
		// Widths are set before base.Initialize so the base starts with them; the zigzag barcode
		// command is removed only after the base has run.
		itemNameCharsPerLine = 22;
		FiscalTextCharsPerLine = 30;
		NonFiscalTextCharsPerLine = 40;
		base.Initialize();
		base.SupportedCommands.Remove(DeviceCommands.PrintZigZagBarcode);
	}

	public override void Connect(ConnectParametersCollection parameters)
	{
		if (!base.Connector.IsConnected)
		{
			Connector.SetPortName(parameters);
			Connector.SetBaudRate(parameters);
			SetPassword(parameters);
			SetEncoding(parameters);
		}
		base.Connect(parameters);
		// Runs on every Connect, including when the connector was already connected.
		PlayMusic("C4E4G4C5");
	}

	protected override void PlayMusic(string s)
	{
		// The debug flag is switched off while the notes play and restored in finally, so an
		// exception from SendMessage still leaves it as it was.
		bool debugDevices = DriverHelper.DEBUG_DEVICES;
		DriverHelper.DEBUG_DEVICES = false;
		try
		{
			string[] musicNotes = GetMusicNotes(s);
			for (int i = 0; i < musicNotes.Length; i++)
			{
				// Empty entries from GetMusicNotes are skipped instead of being sent.
				if (string.IsNullOrEmpty(musicNotes[i]))
				{
					continue;
				}
				StringBuilder dataBuffer = new StringBuilder();
				dataBuffer.Append(musicNotes[i]);
				// Each note goes out as "<note>,200" under command 80, with a 100 ms pause after
				// it before the next note.
				dataBuffer.AppendFormat(",{0}", 200);
				SendMessage(80, GetTextBytes(dataBuffer.ToString()));
				Thread.Sleep(100);
			}
		}
		finally
		{
			DriverHelper.DEBUG_DEVICES = debugDevices;
		}
	}
}
