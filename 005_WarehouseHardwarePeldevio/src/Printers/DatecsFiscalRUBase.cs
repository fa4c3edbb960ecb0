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
	protected bool? shiftIsOpen;

	public override void OpenFiscal()
	{
		GetStatus();
		SendMessage(57, GetTextBytes("2\t\t"));
		StringBuilder stringBuilder = new StringBuilder();
		if (!string.IsNullOrWhiteSpace(openFiscalParameters))
		{
			int value = (openFiscalParameters.Contains("@") ? 1 : 0);
			stringBuilder.Append(value);
			stringBuilder.Append("\t");
			stringBuilder.Append("");
			stringBuilder.Append("\t");
			SendMessage(57, GetTextBytes(stringBuilder.ToString()));
		}
		stringBuilder.Clear();
		stringBuilder.Append("1");
		stringBuilder.Append("\t");
		stringBuilder.Append(operatorPassword);
		stringBuilder.Append("\t");
		stringBuilder.Append("1");
		stringBuilder.Append("\t");
		stringBuilder.Append(GetOperationTypeString());
		stringBuilder.Append("\t");
		stringBuilder.Append("\t");
		SendMessage(48, GetTextBytes(stringBuilder.ToString()));
		balance = 0.0;
	}

	protected virtual void AutoOpenShift()
	{
		if (!shiftIsOpen.HasValue)
		{
			SendMessage(77, Array.Empty<byte>());
			string[] array = defaultEnc.GetString(receivedArguments).Split('\t');
			shiftIsOpen = array[1] == "1";
		}
		bool? flag = shiftIsOpen;
		bool flag2 = false;
		if (flag.GetValueOrDefault() == flag2 && flag.HasValue)
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("1");
			stringBuilder.Append("\t");
			stringBuilder.Append(operatorPassword);
			stringBuilder.Append("\t");
			stringBuilder.Append("1");
			stringBuilder.Append("\t");
			stringBuilder.Append("4");
			stringBuilder.Append("\t");
			stringBuilder.Append("\t");
			SendMessage(48, GetTextBytes(stringBuilder.ToString()));
			shiftIsOpen = true;
		}
	}

	public override void DailyZReport(bool resetOperations, out string closure, out Dictionary<FiscalPrinterTaxGroup, double> amounts)
	{
		base.DailyZReport(resetOperations, out closure, out amounts);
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
			Payment();
			CloseFiscal();
		}
		else if (lastErrorState.CheckInformation("NonFiscalCheckOpen"))
		{
			SendMessage(39, Array.Empty<byte>());
		}
		if (Block24h())
		{
			if (DFRNeeded())
			{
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
		SendMessage(106, GetTextBytes("\t"));
	}

	public override List<DeviceCommands> SupportedCommands
	{
		get
		{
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
			return "0";
		}
	}
}
