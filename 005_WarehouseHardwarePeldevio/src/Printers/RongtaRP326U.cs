/*
 * Raw-mode receipt printer driver on the generic ESC/POS RAW base, registered under the same
 * drivers extension path. Its attributes cover encoding, a custom line width (default 34, minimum
 * 20), 48 characters per line and a document-printer setting. It has no serial port or baud rate
 * keys and does not override the command list. Device names depend on the platform, and the logo
 * command is set before connecting and again after each non-fiscal close.
 */
using ValtaTro.Addins;
using System.Reflection;
using Warehouse.Business.Devices;
using Warehouse.Data;

namespace Warehouse.Hardware.Peldevio.Printers
{
	[Obfuscation(Exclude = false, Feature = "-rename")]
	[Extension("/Warehouse/Business/Drivers")]
	public class RongtaRP326U : GenericESCPOS_RAW
	{
		public override SerializableDictionary<string, object> GetAttributes()
		{
			// Built fresh with no call to base.GetAttributes, so no serial or blank-line keys are
			// exposed for this driver.
			SerializableDictionary<string, object> attributes = new SerializableDictionary<string, object>();
			attributes.Add("USES_ENCODING", true);
			attributes.Add("DEFAULT_MIN_CUSTOM_LINE_WIDTH", 20);
			attributes.Add("DEFAULT_CUSTOM_LINE_WIDTH", 34);
			attributes.Add("USES_CUSTOM_LINE_CHARS_WIDTH", true);
			attributes.Add("USES_HEADER_AND_FOOTER", true);
			attributes.Add("USES_DOCUMENT_PRINTER", true);
			attributes.Add("DEFAULT_CHARS_IN_LINE", 48);
			attributes.Add("DEFAULT_DRAWER_COMMAND", "27,112,0,25,250");
			attributes.Add("HAS_FISCAL_MEMORY", false);
			attributes.Add("USES_ITEMS_DETAILS", true);
			attributes.Add("REQUIRES_LICENSE", true);
			return attributes;
		}

		public override DeviceInfo[] GetSupportedDevices()
		{
			// Only PlatformTypes.Windows gets the USB names; every other platform value falls
			// through to the CUPS names.
			if (PlatformHelper.Platform == PlatformTypes.Windows)
			{
				return new DeviceInfo[2]
				{
					new DeviceInfo("Rongta", "Rongta RP326U USB"),
					new DeviceInfo("Rongta", "Rongta RP80U USB")
				};
			}
			return new DeviceInfo[2]
			{
				new DeviceInfo("Rongta", "Rongta RP326U CUPS"),
				new DeviceInfo("Rongta", "Rongta RP80U CUPS")
			};
		}

		public override void Connect(ConnectParametersCollection parameters)
		{
			// Assigned before base.Connect so the connection starts with this logo command already
			// set.
			receiptDocument.CmdLogo = "\u001cp\u0001\0";
			base.Connect(parameters);
		}

		public override void CloseNonFiscal()
		{
			base.CloseNonFiscal();
			// Reassigned after the base close so the next receipt again starts with this logo
			// command.
			receiptDocument.CmdLogo = "\u001cp\u0001\0";
		}
	}
}
