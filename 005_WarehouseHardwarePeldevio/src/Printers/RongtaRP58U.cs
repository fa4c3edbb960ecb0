/*
 * Wraps the generic raw ESC/POS driver: it adds fiscal invoice printing to the inherited commands
 * and lists four models, named for USB on Windows and CUPS elsewhere. Paper cuts become line
 * feeds, and after the base connect or non-fiscal close it blanks the beep and cut commands on
 * receiptDocument.
 */
using ValtaTro.Addins;
using System.Collections.Generic;
using System.Reflection;
using Warehouse.Business.Devices;
using Warehouse.Data;

namespace Warehouse.Hardware.Peldevio.Printers
{
	[Obfuscation(Exclude = false, Feature = "-rename")]
	[Extension("/Warehouse/Business/Drivers")]
	public class RongtaRP58U : GenericESCPOS_RAW
	{
		public override List<DeviceCommands> SupportedCommands
		{
			get
			{
				List<DeviceCommands> supportedCommands = base.SupportedCommands;
				// Extends whatever list the base returns with this one extra command.
				supportedCommands.Add(DeviceCommands.PrintFiscalInvoice);
				return supportedCommands;
			}
		}

		public override DeviceInfo[] GetSupportedDevices()
		{
			if (PlatformHelper.Platform == PlatformTypes.Windows)
			{
				return new DeviceInfo[4]
				{
					new DeviceInfo("Rongta", "Rongta RP58U USB"),
					new DeviceInfo("Daisy", "Daisy ESCPOS 1250RP USB"),
					new DeviceInfo("Daisy", "Daisy ESCPOS 1200 USB"),
					new DeviceInfo("Scangle", "Scangle 58USB")
				};
			}
			return new DeviceInfo[4]
			{
				new DeviceInfo("Rongta", "Rongta RP58U CUPS"),
				new DeviceInfo("Daisy", "Daisy ESCPOS 1250RP CUPS"),
				new DeviceInfo("Daisy", "Daisy ESCPOS 1200 CUPS"),
				new DeviceInfo("Scangle", "Scangle 58mm CUPS")
			};
		}

		public override void PaperCut()
		{
			// With linesBeforePaperCut at zero or below, nothing is sent.
			for (int i = 0; i < linesBeforePaperCut; i++)
			{
				SendMessage(GetTextBytes("\n"));
			}
		}

		public override void Connect(ConnectParametersCollection parameters)
		{
			// The blanks are set after the base call so they override what it configured.
			base.Connect(parameters);
			receiptDocument.CmdBeep = "";
			receiptDocument.CmdPaperCut = "";
		}

		public override void CloseNonFiscal()
		{
			// The logo, beep and cut values are set after the base close, replacing any it leaves.
			base.CloseNonFiscal();
			receiptDocument.CmdLogo = "\u001cp\u0001\0";
			receiptDocument.CmdBeep = "";
			receiptDocument.CmdPaperCut = "";
		}
	}
}
