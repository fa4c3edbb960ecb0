/*
 * Serial driver for a single model built on DatecsFiscalStatus8PrinterBase, using 30-character
 * lines and a 432 by 96 logo. Connect applies port settings only when disconnected, forces the
 * Windows-1252 custom encoding before base.Connect and re-applies the 30-character widths
 * afterwards. Tax groups and payment types are mapped to the numeric codes the device takes.
 * AddItem builds a tab-separated sale line from clamped price, quantity and percent, then updates
 * the balance and sends the line.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using ValtaTro.Addins;
using Warehouse.Business;
using Warehouse.Business.Devices;
using Warehouse.Business.Entities;
using Warehouse.Data;
using Warehouse.Hardware.Drivers;

namespace Warehouse.Hardware.Peldevio.Printers;

[Obfuscation(Exclude = false, Feature = "-rename")]
[Extension("/Warehouse/Business/Drivers")]
public class DatecsFiscalGeorgiaDP25 : DatecsFiscalStatus8PrinterBase<Warehouse.Hardware.SerialDeviceConnector>
{
	public override SerializableDictionary<string, object> GetAttributes()
	{
		SerializableDictionary<string, object> attributes = new SerializableDictionary<string, object>();
		attributes.Add("USES_SERIAL_PORT", true);
		attributes.Add("USES_PASSWORD", true);
		attributes.Add("DEFAULT_PASSWORD", "1");
		attributes.Add("USES_BAUD_RATE", true);
		attributes.Add("DEFAULT_BAUD_RATE", 115200);
		attributes.Add("USES_ENCODING", true);
		attributes.Add("DEFAULT_ENCODING", 1251);
		attributes.Add("DEVICE_TEST_ON_CONNECT", true);
		attributes.Add("USES_HEADER_AND_FOOTER", true);
		return attributes;
	}

	public override DeviceInfo[] GetSupportedDevices()
	{
		return new DeviceInfo[1]
		{
			new DeviceInfo("Datecs", "Datecs DP 25 (Georgia)")
		};
	}

	public override void Initialize()
	{
		FiscalTextCharsPerLine = 30;
		NonFiscalTextCharsPerLine = 30;
		itemNameCharsPerLine = 30;
		graphicalLogoWidth = 432;
		graphicalLogoHeight = 96;
		base.Initialize();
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
		// customEnc is assigned before base.Connect so the connect sequence runs with it already
		// chosen.
		customEnc = CustomEncoding.Windows1252;
		base.Connect(parameters);
		// Re-assigned after base.Connect so both widths are 30 once connecting is done, whatever
		// base.Connect left in them.
		NonFiscalTextCharsPerLine = 30;
		FiscalTextCharsPerLine = 30;
	}

	protected override void ParseStatus(byte[] statusData)
	{
		// After the base parse, the lid-open and low-paper flags are cleared, so this driver never
		// reports either.
		base.ParseStatus(statusData);
		lastErrorState.Unset("LidOpen");
		lastErrorState.Unset("LittlePaper");
	}

	protected override string TaxGroupToString(FiscalPrinterTaxGroup group)
	{
		// Only A, B and C get their own codes; every other group is sent as "1".
		return group switch
		{
			FiscalPrinterTaxGroup.A => "1", 
			FiscalPrinterTaxGroup.B => "2", 
			FiscalPrinterTaxGroup.C => "3", 
			_ => "1", 
		};
	}

	protected override string PaymentTypeToString(BasePaymentType paymentMethod)
	{
		// NonCash and CreditCardNR share code "3"; unlisted types fall back to cash "0".
		return paymentMethod switch
		{
			BasePaymentType.Cash => "0", 
			BasePaymentType.Check => "2", 
			BasePaymentType.FXC => "1", 
			BasePaymentType.NonCash => "3", 
			BasePaymentType.CreditCardNR => "3", 
			_ => "0", 
		};
	}

	public override void AddItem(string itemCode, string itemName, double quantity, string measUnit, double price, double vatPercent, double extraPercent, FiscalPrinterTaxGroup taxGroup)
	{
		// When extraPercent has more than two significant digits as counted by
		// Number.GetNumberOfSignificantDigits, the percent is folded into one line total. For
		// example, price 4, quantity 5 and extraPercent 10.125 give 20 plus Currency.Round(2.025),
		// sent as quantity 1 with no percent.
		if (Number.GetNumberOfSignificantDigits(extraPercent) > 2)
		{
			price *= quantity;
			price += Currency.Round(price * extraPercent / 100.0);
			extraPercent = 0.0;
			quantity = 1.0;
		}
		itemName = Str.FilterControlCharacters(itemName);
		itemName = Str.Trim(itemName, itemNameCharsPerLine);
		StringBuilder text = new StringBuilder(itemName);
		text.Append("\t");
		text.Append(TaxGroupToString(taxGroup));
		NumberFormatInfo provider = new NumberFormatInfo
		{
			NumberDecimalSeparator = priceDecimalSeparator,
			NumberGroupSeparator = string.Empty
		};
		// Price is rounded to two places away from zero and capped at maxItemPrice; quantity is
		// rounded to three places and held between 0 and maxItemQuantity.
		price = Math.Round(price, 2, MidpointRounding.AwayFromZero);
		price = Math.Min(price, maxItemPrice);
		text.Append("\t");
		text.Append(price.ToString("F2", provider));
		quantity = Math.Round(quantity, 3, MidpointRounding.AwayFromZero);
		quantity = Math.Min(quantity, maxItemQuantity);
		quantity = Math.Max(quantity, 0.0);
		provider.NumberDecimalSeparator = quantityDecimalSeparator;
		text.Append("\t");
		text.Append(quantity.ToString("F3", provider));
		extraPercent = Math.Round(extraPercent, 2, MidpointRounding.AwayFromZero);
		extraPercent = Math.Min(extraPercent, 99.99);
		extraPercent = Math.Max(extraPercent, -99.99);
		// A nonzero percent, clamped to ±99.99, is sent as a sign code and its absolute value: +5
		// gives "1" and "5.00", and -7.5 gives "2" and "7.50". Zero leaves both fields empty.
		if (!Number.IsZero(extraPercent))
		{
			provider.NumberDecimalSeparator = priceDecimalSeparator;
			text.AppendFormat("\t{0}\t{1}", (extraPercent > 0.0) ? "1" : "2", Math.Abs(extraPercent).ToString("F2", provider));
		}
		else
		{
			text.Append("\t\t");
		}
		text.Append("\t1\t");
		// The balance is updated with the rounded and clamped values, so it matches what the line
		// sends.
		IncrementBalance(quantity, price, extraPercent);
		SendMessage(CommandCodes.AddItem, GetTextBytes(text.ToString()));
	}
}
