/*
 * Serial ESC/POS driver that is also the parent of two other drivers here, which inherit its
 * command list, Connect and CloseNonFiscal. It adds fiscal invoice printing to the base commands
 * and defaults to 19200 baud and 48 characters per line. The logo command is set before connecting
 * and again after each non-fiscal close. Its attributes omit REQUIRES_LICENSE.
 */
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
				// Subclasses do not override this getter, so they also get PrintFiscalInvoice
				// added.
				List<DeviceCommands> supportedCommands = base.SupportedCommands;
				supportedCommands.Add(DeviceCommands.PrintFiscalInvoice);
				return supportedCommands;
			}
		}

		public override SerializableDictionary<string, object> GetAttributes()
		{
			// Subclasses replace this whole method rather than extending it, so a key added here
			// does not reach them.
			SerializableDictionary<string, object> attributes = new SerializableDictionary<string, object>();
			attributes.Add("USES_SERIAL_PORT", true);
			attributes.Add("USES_BAUD_RATE", true);
			attributes.Add("USES_BLANK_LINES_BEFORE_CUT", true);
			attributes.Add("DEFAULT_BLANK_LINES_BEFORE_CUT", 4);
			attributes.Add("USES_DRAWER_COMMAND", true);
			attributes.Add("USES_ENCODING", true);
			attributes.Add("USES_CHARS_IN_LINE", true);
			attributes.Add("DEFAULT_BAUD_RATE", 19200);
			attributes.Add("DEFAULT_CHARS_IN_LINE", 48);
			attributes.Add("DEFAULT_DRAWER_COMMAND", "27,112,0,25,250");
			attributes.Add("HAS_FISCAL_MEMORY", false);
			attributes.Add("USES_HEADER_AND_FOOTER", true);
			attributes.Add("USES_ITEMS_DETAILS", true);
			return attributes;
		}

		public override void Connect(ConnectParametersCollection parameters)
		{
			// Assigned before base.Connect so the logo command is in place while the base
			// connects.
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
			// Reassigned after the base close so the next receipt starts with this logo command
			// again.
			receiptDocument.CmdLogo = "\u001cp\u0001\0";
		}
	}
}
