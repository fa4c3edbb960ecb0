/*
 * Shared logic for a family of fiscal printers that must have a shift open before selling.
 * GetStatus closes any receipt left open, runs an X or Z report when Block24h requires one and
 * then calls AutoOpenShift, which uses the cached shiftIsOpen to open the shift once. OpenFiscal
 * and OpenCashDrawer both start with GetStatus. DailyZReport marks the shift closed so the next
 * GetStatus reopens it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Warehouse.Business;
using Warehouse.Business.Devices;
using Warehouse.Data;
using Warehouse.Hardware.Drivers;

namespace Warehouse.Hardware.Peldevio.Printers;

[Obfuscation(Exclude = false, Feature = "-rename")]
public abstract class DatecsFiscalRUBase<TCon> : DatecsFiscalStatus8PrinterBase<TCon>, IAddinDriver where TCon : DeviceConnector, new()
{
	/// <summary>
	/// Null means the state has not yet been read from the device; true and false are cached
	/// results, updated when the shift is opened or a Z report runs.
	/// </summary>
	protected bool? shiftIsOpen;

	public override void OpenFiscal()
	{
		GetStatus();
		// Command 57 is sent with "2" first; a second 57 follows only when openFiscalParameters
		// has text, carrying 1 if it contains "@" and 0 otherwise.
		SendMessage(57, GetTextBytes("2\t\t"));
		StringBuilder text = new StringBuilder();
		if (!string.IsNullOrWhiteSpace(openFiscalParameters))
		{
			text.Append(openFiscalParameters.Contains("@") ? 1 : 0);
			text.Append("\t");
			text.Append("");
			text.Append("\t");
			SendMessage(57, GetTextBytes(text.ToString()));
		}
		text.Clear();
		text.Append("1");
		text.Append("\t");
		text.Append(operatorPassword);
		text.Append("\t");
		text.Append("1");
		text.Append("\t");
		text.Append(GetOperationTypeString());
		text.Append("\t");
		text.Append("\t");
		SendMessage(CommandCodes.OpenFiscal, GetTextBytes(text.ToString()));
		// balance restarts at zero for each new receipt.
		balance = 0.0;
	}

	protected virtual void AutoOpenShift()
	{
		if (!shiftIsOpen.HasValue)
		{
			SendMessage(77, Array.Empty<byte>());
			// The reply is split on tabs and its second field decides the state: "1" means open,
			// anything else means closed.
			string[] fields = defaultEnc.GetString(receivedArguments).Split('\t');
			shiftIsOpen = fields[1] == "1";
		}
		if (shiftIsOpen == false)
		{
			StringBuilder text = new StringBuilder();
			text.Append("1");
			text.Append("\t");
			text.Append(operatorPassword);
			text.Append("\t");
			text.Append("1");
			text.Append("\t");
			// Same frame as OpenFiscal, but with operation type "4" instead of
			// GetOperationTypeString.
			text.Append("4");
			text.Append("\t");
			text.Append("\t");
			SendMessage(CommandCodes.OpenFiscal, GetTextBytes(text.ToString()));
			shiftIsOpen = true;
		}
	}

	public override void DailyZReport(bool resetOperations, out string closure, out Dictionary<FiscalPrinterTaxGroup, double> amounts)
	{
		base.DailyZReport(resetOperations, out closure, out amounts);
		// Marks the shift closed so the next AutoOpenShift opens a new one.
		shiftIsOpen = false;
	}

	protected override void ParseStatus(byte[] statusData)
	{
		base.ParseStatus(statusData);
		lastErrorState.Unset("LidOpen");
		lastErrorState.Unset("LittlePaper");
	}

	public override void GetStatus()
	{
		base.GetStatus();
		if (lastErrorState.CheckInformation("FiscalCheckOpen"))
		{
			// A fiscal receipt left open is finished with Payment and CloseFiscal before any
			// report runs.
			Payment();
			CloseFiscal();
		}
		else if (lastErrorState.CheckInformation("NonFiscalCheckOpen"))
		{
			SendMessage(CommandCodes.CloseNonFiscal, Array.Empty<byte>());
		}
		if (Block24h())
		{
			if (DFRNeeded())
			{
				// After a Z report shiftIsOpen is false, so AutoOpenShift below opens a fresh
				// shift straight away.
				DailyZReport(resetOperations: true, out var _, out var _);
			}
			else
			{
				DailyXReport(resetOperations: true, out var _, out var _);
			}
		}
		AutoOpenShift();
	}

	public override void OpenCashDrawer()
	{
		GetStatus();
		SendMessage(CommandCodes.OpenDrawer, GetTextBytes("\t"));
	}

	public override List<DeviceCommands> SupportedCommands
	{
		get
		{
			// Adds two commands to whatever list the base returns.
			List<DeviceCommands> supportedCommands = base.SupportedCommands;
			supportedCommands.Add(DeviceCommands.OpenMoneyBox);
			supportedCommands.Add(DeviceCommands.GetLastFiscalMemoryRecord);
			return supportedCommands;
		}
	}

	public virtual string GetOperationTypeString()
	{
		try
		{
			return OperationType switch
			{
				OperationType.RevertReceipt => "2", 
				OperationType.Receipt => "0", 
				OperationType.ReceiptDelivery => "1", 
				OperationType.BarterReceiptRetail => "3", 
				_ => "0", 
			};
		}
		catch
		{
			// If reading OperationType throws, the sale type "0" is used.
			return "0";
		}
	}
}
