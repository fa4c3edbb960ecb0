/*
 * Drives a fiscal cash-receipt printer on top of the Peldevio receipt printer base, with the
 * connector type chosen by the type parameter. The constructor marks the receipt document as
 * fiscal and sets a comma as the separator that ends text payloads. The list of accepted commands
 * is built once, on first read. Connect stores the header, footer and detail text, then hands the
 * parameters to the base. Status handling clears two error flags after the base parses them, and a
 * status query also finishes any receipt left open on the device.
 */
namespace Warehouse.Hardware.Peldevio.Printers
{
    using System;
    using System.Collections.Generic;
    using Warehouse.Business.Devices;
    using Warehouse.Data;
    using Warehouse.Hardware.Drivers;

    [System.Reflection.Obfuscation(Exclude = false, Feature = "-rename")]
    public class DatecsFiscalStatus6BGBase<TCon> : PeldevioCashReceiptPrinterBase<TCon>, IAddinDriver
        where TCon : DeviceConnector, new()
    {
        /// <summary>
        /// Cached command list; it stays null until SupportedCommands is first read.
        /// </summary>
        private List<DeviceCommands> supportedCommands = null;

        protected DatecsFiscalStatus6BGBase() : base()
        {
            // PrintTextFiscal appends this separator to every text it sends.
            MARKER_DATA_SEPARATOR = ",";
            receiptDocument.IsFiscalPrinter = true;
        }

        /// <summary>
        /// Gets the supported commands.
        /// </summary>
        public override List<DeviceCommands> SupportedCommands
        {
            get
            {
                // Later reads return the same list instance, so any change a caller makes to it
                // also changes this driver's list.
                if (supportedCommands != null)
                {
                    return supportedCommands;
                }

                supportedCommands = new List<DeviceCommands>() {
                    // Commands that can be send to all Neo printers
                    DeviceCommands.Status,
                    DeviceCommands.OpenCashReceipt,
                    DeviceCommands.OpenNonFiscalReceipt,
                    DeviceCommands.AddFiscalTextLine,
                    DeviceCommands.AddNonFiscalTextLine,
                    DeviceCommands.AddItemToReceipt,
                    DeviceCommands.CloseCashReceipt,
                    DeviceCommands.DailyClosure,
                    DeviceCommands.CashIn,
                    DeviceCommands.CashOut,
                    DeviceCommands.Payment,
                    DeviceCommands.OpenCasheDrawer,
                    DeviceCommands.CloseCasheDrawer,
                    DeviceCommands.PrintBarcode,
                    DeviceCommands.CancelCheck,
                    DeviceCommands.CancelCheckProgress,

                    DeviceCommands.LastDocNoFiscalTax,
                    DeviceCommands.PrintReceiptCopy,
                    DeviceCommands.SubTotal,
                    DeviceCommands.TransactionStatus,
                    DeviceCommands.PrintLastReceiptInfo,

                    // Commands that can be send to datecs printers
                    DeviceCommands.DisplayText,
                    DeviceCommands.DisplayTextAndTime,
                    DeviceCommands.SetAmountColumnPosition,
                    DeviceCommands.DisplayClear,
                    DeviceCommands.DisplayLowerText,

                    DeviceCommands.GetLastDock,
                    DeviceCommands.GetOptionValue,
                    DeviceCommands.ProgrammingAccessRequest,

                    DeviceCommands.PrintFiscalMemoryReport,
                    DeviceCommands.PrintFiscalReport,
                    DeviceCommands.PrintShortFiscalMemoryReport,
                    DeviceCommands.AddFiscalTextLineBold
                };

                return supportedCommands;
            }
        }

        /// <summary>
        /// Connect to Neo printers, which support formatted print commands
        /// </summary>
        /// <param name="parameters">The connect parameters.</param>
        public override void Connect(ConnectParametersCollection parameters)
        {
            // A null value stays null, but a value that is not a string makes the cast throw
            // InvalidCastException before base.Connect runs.
            this.header = (string)parameters[ConnectParameters.Header];
            this.footer = (string)parameters[ConnectParameters.Footer];
            this.detailsText = (string)parameters[ConnectParameters.FooterHeader];
            base.Connect(parameters);
        }

        /// <summary>
        /// Prints the fiscal text.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="align">The align.</param>
        public override void PrintTextFiscal(string text, DriverBase.TextAlign align)
        {
            text = DriverBase.GetAlignedString(text, this.FiscalTextCharsPerLine, align);
            // If the aligned text is null or empty, a single space is sent instead, so the payload
            // is never just the separator.
            if (string.IsNullOrEmpty(text))
            {
                text = " ";
            }

            // The separator ends the text field, so aligned text "ABC" is sent as "ABC,".
            text = text + this.MARKER_DATA_SEPARATOR;
            this.SendMessage(CommandCodes.PrintTextFiscal, this.GetTextBytes(text));
        }

        /// <summary>
        /// Parses the status.
        /// </summary>
        /// <param name="statusData">The status data.</param>
        protected override void ParseStatus(byte[] statusData)
        {
            base.ParseStatus(statusData);
            // The base result is kept except for these two flags, so lid-open and low-paper
            // conditions are never reported as errors by this printer.
            this.lastErrorState.Unset("LidOpen");
            this.lastErrorState.Unset("LittlePaper");
        }

        /// <summary>
        /// Gets the status.
        /// </summary>
        public override void GetStatus()
        {
            base.GetStatus();
            // A status query has side effects. An open fiscal receipt gets a payment and is then
            // closed, in that order. An open non-fiscal receipt is closed with an empty payload.
            if (this.lastErrorState.CheckInformation("FiscalCheckOpen"))
            {
                this.Payment();
                this.CloseFiscal();
            }
            else if (this.lastErrorState.CheckInformation("NonFiscalCheckOpen"))
            {
                this.SendMessage(CommandCodes.CloseNonFiscal, Array.Empty<byte>());
            }
        }
    }
}
