/*
 * Adapts the serial fiscal printer driver to a K101 USB model. It fixes item names to 30
 * characters, drops transfer receipts and the paper-cut flag, and uses its own formats for opening
 * a receipt and adding an item. OpenFiscal reads the status and closes any fiscal or non-fiscal
 * receipt left open before opening a new one, then resets the running balance that AddItem
 * increases for each line. AddItem folds a percent with more than two significant digits into a
 * single-quantity line price, then rounds, clamps and formats price and quantity. Every command
 * sent is followed by a 50 ms pause.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Warehouse.Business.Devices;
using Warehouse.Business.Entities;
using Warehouse.Data;
using Warehouse.Hardware;
using signed = System.Int32;
using unsigned = System.UInt32;
using System.Reflection;

namespace Warehouse.Hardware.Peldevio.Printers
{
    [Obfuscation(Exclude = false, Feature = "-rename")]
    [ValtaTro.Addins.Extension("/Warehouse/Business/Drivers")]
    public class TremolFiscalCubaK101 : TremolFiscalSerial
    {
        public override Warehouse.Data.SerializableDictionary<string, object> GetAttributes()
        {
            Warehouse.Data.SerializableDictionary<string, object> attributes = new Warehouse.Data.SerializableDictionary<string, object>();

            attributes.Add("USES_SERIAL_PORT", true);
            attributes.Add("USES_PASSWORD", true);
            attributes.Add("DEFAULT_PASSWORD", "0");
            attributes.Add("USES_BAUD_RATE", true);
            attributes.Add("DEFAULT_BAUD_RATE", 115200);
            attributes.Add("USES_CHARS_IN_LINE", true);
            attributes.Add("USES_CUSTOM_LINE_CHARS_WIDTH", 30);
            attributes.Add("DEFAULT_CHARS_IN_LINE", 30);
            attributes.Add("DEFAULT_ENCODING", 1251);
            attributes.Add("DEVICE_TEST_ON_CONNECT", true);
            attributes.Add("USES_HEADER_AND_FOOTER", true);
            attributes.Add("USES_ITEMS_DETAILS", true);
            return attributes;
        }

        public override Warehouse.Business.Devices.DeviceInfo[] GetSupportedDevices()
        {
            return new DeviceInfo[] { 
                new DeviceInfo("Tremol", "Tremol K101 USB (Cuba)")};
        }

        public override List<DeviceCommands> SupportedCommands
        {
            get
            {
                List<DeviceCommands> commands = base.SupportedCommands;
                
                // Transfer receipts are removed from the inherited list, so they are not offered
                // for this model.
                commands.Remove(DeviceCommands.PrintTransferReceipt);
                return commands;
            }
        }

        public override void Initialize()
        {
            base.Initialize();
            // Set after the base call so the 30-character width stays in effect whatever the base
            // assigns; it matches DEFAULT_CHARS_IN_LINE.
            itemNameCharsPerLine = 30;
        }

        public override void Connect(ConnectParametersCollection parameters)
        {
            base.Connect(parameters);
            // Reapplied after connecting for the same reason as in Initialize.
            itemNameCharsPerLine = 30;
        }

        protected override void ParseStatus(byte[] statusData)
        {
            base.ParseStatus(statusData);
            // Clears AutoCutPaper after the base decodes the status bytes, so the flag is never
            // reported for this model.
            lastErrorState.Unset("AutoCutPaper");
        }

        public override void OpenFiscal()
        {
            // Refreshes lastErrorState so the open-receipt checks below reflect the printer's
            // current state.
            GetStatus();
            if (lastErrorState.CheckWarning("FiscalCheckOpen"))
            {
                SendMessage(CommandCodes.CloseFiscal);
            }
            if (lastErrorState.CheckWarning("NonFiscalCheckOpen"))
            {
                SendMessage(CommandCodes.CloseNonFiscal);
            }
            StringBuilder messageBuilder = new StringBuilder();
            // Builds the payload "1;" followed by the operator password.
            messageBuilder.Append("1");
            messageBuilder.Append(";");
            messageBuilder.Append(operatorPassword);
            SendMessage(CommandCodes.OpenFiscal, GetTextBytes(messageBuilder.ToString()));
            // The balance restarts at zero for the new receipt; AddItem adds to it through
            // IncrementBalance.
            this.balance = 0;
        }

        public override void AddItem(string itemCode, string itemName, double quantity, string measUnit, double price, double vatPercent, double extraPercent, FiscalPrinterTaxGroup taxGroup)
        {
            // Example: extraPercent 12.5 has three significant digits, so quantity 2 at price 10
            // becomes one unit priced at 20 plus the rounded 2.5, and no percent is sent.
            if (Number.GetNumberOfSignificantDigits(extraPercent) > 2)
            {
                // send the price intead the extra percent
                price *= quantity;
                price += Warehouse.Business.Entities.Currency.Round(price * extraPercent / 100, PriceType.ItemPrice);
                extraPercent = 0;
                quantity = 1;
            }
            itemName = Str.FilterControlCharacters(itemName);
            // The name is trimmed to itemNameCharsPerLine and then space-padded to that width
            // below.
            itemName = Str.Trim(itemName, itemNameCharsPerLine, false);
            StringBuilder message = new StringBuilder(itemCode + ";" + itemName.PadRight(itemNameCharsPerLine));
            message.Append(";");
            message.Append("E");
            message.Append(";");

            // Separators come from the driver settings and no digit grouping is used, so 1234.5
            // prints as 1234.50 with the configured decimal separator.
            NumberFormatInfo formatInfo = new NumberFormatInfo { NumberDecimalSeparator = priceDecimalSeparator, NumberGroupSeparator = string.Empty };
            // The price rounds half away from zero to two decimals and is capped at maxItemPrice.
            // The quantity rounds to three decimals and is held between 0 and maxItemQuantity.
            price = Math.Round(price, 2, MidpointRounding.AwayFromZero);
            price = Math.Min(price, maxItemPrice);
            message.Append(";");
            message.Append(price.ToString("F2", formatInfo));
            quantity = Math.Round(quantity, 3, MidpointRounding.AwayFromZero);
            quantity = Math.Min(quantity, maxItemQuantity);
            quantity = Math.Max(quantity, 0);
            // The same formatter switches to the quantity separator before the quantity is
            // written.
            formatInfo.NumberDecimalSeparator = quantityDecimalSeparator;
            message.Append("*");
            message.Append(quantity.ToString("F3", formatInfo));
            // A percent is appended only when it is nonzero, after the marker separator.
            if (!Number.IsZero(extraPercent))
                message.Append(MARKER_DATA_SEPARATOR).Append(Format(extraPercent, "F2", priceDecimalSeparator));
            // The balance uses the rounded, clamped values actually sent to the printer.
            IncrementBalance(quantity, price, extraPercent);
            SendMessage(CommandCodes.AddItem, GetTextBytes(message.ToString()));
        }

        protected override string TaxGroupToString(FiscalPrinterTaxGroup group)
        {
            // Every tax group maps to an empty string for this model.
            return "";
        }

        public override void SendMessage(byte command, params byte[] commandArgs)
        {
            // Every command, including the close commands in OpenFiscal, is followed by a 50 ms
            // pause once the base send returns.
            base.SendMessage(command, commandArgs);
            // delay for at least 50ms between commands
            System.Threading.Thread.Sleep(50);
        }
    }
}
