/*
 * Adapts the generic serial ESC/POS driver for a Datecs EP700 printer by overriding a few hooks.
 * It adds paper cutting to the inherited command list and publishes the settings and defaults the
 * driver exposes. It also sends extra ESC/POS sequences before a non-fiscal title and sets the
 * receipt document's cut and logo commands after connecting and after closing a non-fiscal
 * receipt. The same cut string appears in three places, so changing it means editing each one.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Reflection;
using Warehouse.Business.Devices;
using Warehouse.Data;
using ValtaTro.Addins;

namespace Warehouse.Hardware.Peldevio.Printers
{
	[Extension("/Warehouse/Business/Drivers")] 
	[Obfuscation(Exclude = false, Feature = "-rename")]
	public class DatecsBaseEscposSerial :  GenericESCPOS_Serial
	{
	
		public override List<DeviceCommands> SupportedCommands  
		{
			get
			{
				List<DeviceCommands> commands = base.SupportedCommands;
				// PaperCut below handles this command.
				commands.Add(DeviceCommands.PAPER_CUT); 
				return commands;
			}
		}
		
		public override SerializableDictionary<string, object> GetAttributes()
		{
			SerializableDictionary<string, object> values = new SerializableDictionary<string, object>();
			
			
			values.Add("USES_SERIAL_PORT", true);
			values.Add("USES_BAUD_RATE", true);
			values.Add("USES_BLANK_LINES_BEFORE_CUT", true);
			values.Add("DEFAULT_BLANK_LINES_BEFORE_CUT", 4);
			values.Add("USES_DRAWER_COMMAND", true);
			values.Add("USES_ENCODING", true);
			values.Add("USES_CHARS_IN_LINE", true);
			
			values.Add("DEFAULT_BAUD_RATE", 115200);
			values.Add("DEFAULT_CHARS_IN_LINE", 48);
			
			// Decimal byte values separated by commas, stored as one string.
			values.Add("DEFAULT_DRAWER_COMMAND", "27,112,0,25,250");
			
			values.Add("HAS_FISCAL_MEMORY", false);
			
			values.Add("USES_HEADER_AND_FOOTER", true);
			values.Add("USES_ITEMS_DETAILS", true);


			return values;
		}
		
		public override DeviceInfo[] GetSupportedDevices()
		{
			return new DeviceInfo[] { new DeviceInfo("Datecs", "Datecs EP700 Serial") };
		}
		
		
		public override void PrintTitleNonFiscal(string text)
		{
			
			// This raw sequence goes out before the base class prints the title text, so the
			// printer receives it first.
			SendMessage(GetTextBytes(Convert.ToChar(0x1D)+"\x2F"+Convert.ToChar(0x00)+"0"));
			
			base.PrintTitleNonFiscal(text);
			
		}
		
		public override void PaperCut()
		{
			// With the default of 4, four newlines are sent before GS V 1. A value of zero or less
			// sends no newlines and cuts at once.
			for(int i=0; i < linesBeforePaperCut; i++)
				SendMessage(GetTextBytes("\n"));
			SendMessage(GetTextBytes(Convert.ToChar(0x1D)+ "V"+Convert.ToChar(0x01)));
		}
		
		public override void Connect(ConnectParametersCollection parameters)
		{
			base.Connect(parameters);
			// This is assigned after base.Connect, so it replaces any cut command the base class
			// set up.
			receiptDocument.CmdPaperCut = Convert.ToChar(0x1D)+"V"+Convert.ToChar(0x01);
		}
		
		public override void CloseNonFiscal()
		{
			base.CloseNonFiscal();
			
			// Both values are set after base.CloseNonFiscal returns, so the base close uses the
			// earlier values and these apply only to later uses of receiptDocument.
			receiptDocument.CmdLogo = Convert.ToChar(0x1C)+"p"+Convert.ToChar(0x01)+Convert.ToChar(0x00);
			
			receiptDocument.CmdPaperCut = Convert.ToChar(0x1D)+"V"+Convert.ToChar(0x01);
		}
		
		
	}
}
