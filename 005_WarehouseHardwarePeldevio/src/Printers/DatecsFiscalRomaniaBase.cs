/*
 * Base for a family of fiscal printers. It opens receipts with a padded operator password and
 * optional extra fields, maps tax groups A to E and Exempted to device codes, and formats sale
 * lines that include a unit of measure. ParseStatus suppresses the lid-open and low-paper flags,
 * and SupportedCommands adds cash drawer opening to the base list. The concrete serial and
 * Ethernet drivers only supply connection settings and line widths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using Warehouse.Business;
using Warehouse.Business.Devices;
using Warehouse.Business.Entities;
using Warehouse.Data;
using Warehouse.Hardware.Drivers;

namespace Warehouse.Hardware.Peldevio.Printers;

[Obfuscation(Exclude = false, Feature = "-rename")]
public abstract class DatecsFiscalRomaniaBase<TCon> : DatecsFiscalStatus8PrinterBase<TCon> where TCon : DeviceConnector, new()
{
	protected override void ParseStatus(byte[] statusData)
	{
		// Lid-open and low-paper flags are cleared after the base parse, so they never reach the
		// caller as errors.
		base.ParseStatus(statusData);
		lastErrorState.Unset("LidOpen");
		lastErrorState.Unset("LittlePaper");
	}

	public override void OpenFiscal()
	{
		// GetStatus runs before the receipt is opened.
		GetStatus();
		StringBuilder text = new StringBuilder();
		text.Append("1");
		text.Append("\t");
		// The password is left-padded with zeros to at least four characters: "1" becomes "0001",
		// while "12345" is sent unchanged.
		text.Append(operatorPassword.PadLeft(4, '0'));
		text.Append("\t");
		text.Append("1");
		text.Append("\t");
		// An empty openFiscalParameters leaves both trailing fields blank; otherwise the first
		// field carries "I" and the second carries the parameters.
		text.Append((openFiscalParameters == "") ? "" : "I");
		text.Append("\t");
		text.Append((openFiscalParameters == "") ? "" : openFiscalParameters);
		text.Append("\t");
		SendMessage(CommandCodes.OpenFiscal, GetTextBytes(text.ToString()));
		balance = 0.0;
	}

	public override List<DeviceCommands> SupportedCommands
	{
		get
		{
			List<DeviceCommands> supportedCommands = base.SupportedCommands;
			supportedCommands.Add(DeviceCommands.OpenCashDrawer);
			return supportedCommands;
		}
	}

	public override void AddItem(string itemCode, string itemName, double quantity, string measUnit, double price, double vatPercent, double extraPercent, FiscalPrinterTaxGroup taxGroup)
	{
		// Extra percents with more than two significant digits, as
		// Number.GetNumberOfSignificantDigits counts them, are folded into the price. For example,
		// price 4, quantity 5 and 10.125 percent give 20 plus Currency.Round(2.025), sent as one
		// unit with no percent.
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
		NumberFormatInfo nFI = new NumberFormatInfo
		{
			NumberDecimalSeparator = priceDecimalSeparator,
			NumberGroupSeparator = string.Empty
		};
		// Price is rounded to two places away from zero and capped at maxItemPrice; quantity is
		// rounded to three places and held between 0 and maxItemQuantity.
		price = Math.Round(price, 2, MidpointRounding.AwayFromZero);
		price = Math.Min(price, maxItemPrice);
		text.Append("\t");
		text.Append(price.ToString("F2", nFI));
		quantity = Math.Round(quantity, 3, MidpointRounding.AwayFromZero);
		quantity = Math.Min(quantity, maxItemQuantity);
		quantity = Math.Max(quantity, 0.0);
		nFI.NumberDecimalSeparator = quantityDecimalSeparator;
		text.Append("\t");
		text.Append(quantity.ToString("F3", nFI));
		extraPercent = Math.Round(extraPercent, 2, MidpointRounding.AwayFromZero);
		extraPercent = Math.Min(extraPercent, 99.99);
		extraPercent = Math.Max(extraPercent, -99.99);
		// A nonzero percent, kept within ±99.99, becomes a sign code ("1" when positive, "2" when
		// negative) followed by its absolute value; zero sends two empty fields.
		if (!Number.IsZero(extraPercent))
		{
			nFI.NumberDecimalSeparator = priceDecimalSeparator;
			text.AppendFormat("\t{0}\t{1}", (extraPercent > 0.0) ? "1" : "2", Math.Abs(extraPercent).ToString("F2", nFI));
		}
		else
		{
			text.Append("\t\t");
		}
		text.Append("\t0\t");
		// A blank unit is sent as "buc"; longer units are cut to their first six characters.
		text.Append(string.IsNullOrWhiteSpace(measUnit) ? "buc" : new string(measUnit.Take(6).ToArray()));
		text.Append("\t");
		IncrementBalance(quantity, price, extraPercent);
		SendMessage(CommandCodes.AddItem, GetTextBytes(text.ToString()));
	}

	protected override string TaxGroupToString(FiscalPrinterTaxGroup group)
	{
		// Groups without a listed code fall back to "1".
		return group switch
		{
			FiscalPrinterTaxGroup.A => "1", 
			FiscalPrinterTaxGroup.B => "2", 
			FiscalPrinterTaxGroup.C => "3", 
			FiscalPrinterTaxGroup.D => "4", 
			FiscalPrinterTaxGroup.E => "5", 
			FiscalPrinterTaxGroup.Exempted => "7", 
			_ => "1", 
		};
	}
}
