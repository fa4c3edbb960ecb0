/*
 * Implements a fiscal receipt printer driver for several Incotex models on top of a shared
 * Datecs-style status base class that talks over a serial connector. The host reads the driver's
 * capabilities and defaults from GetAttributes and the model list from GetSupportedDevices.
 * Initialize fixes every line width to 28 characters. Connect applies port, baud rate, password
 * and encoding before the base connection runs. ParseStatus turns the printer's six status bytes
 * into errors, warnings and information flags in the shared lastErrorState. A subclass reuses all
 * of this for the 300-series models and changes only the default baud rate and the model list.
 */
using System.Reflection;
using Warehouse.Business.Devices;
using Warehouse.Data;
using ValtaTro.Addins;

namespace Warehouse.Hardware.Peldevio.Printers
{
    /// <summary>
    /// Представлява принтер за фискални бонове IncoTex 133 KL, 131F KL, 180F KL и 181 KL (Bulgaria) с възможност за автоматично разпознаване
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = false, Feature = "-rename")]
    [Extension("/Warehouse/Business/Drivers")]
    public class IncoTexFiscalBulgaria : DatecsFiscalStatus6BGBase<SerialDeviceConnector>
    {
        /// <summary>
        /// Връща зададените атрибути за драйвера
        /// </summary>
        public override SerializableDictionary<string, object> GetAttributes()
        {
            // Builds a new dictionary on every call, so callers can change their copy without
            // affecting later calls. The defaults given here are a password of "0", 9600 baud, 28
            // characters per line and code page 1251.
            var atrs = new SerializableDictionary<string, object>();
            atrs.Add("USES_SERIAL_PORT", true);
            atrs.Add("USES_PASSWORD", true);
            atrs.Add("DEFAULT_PASSWORD", "0");
            atrs.Add("USES_BAUD_RATE", true);
            atrs.Add("DEFAULT_BAUD_RATE", 9600);
            atrs.Add("DEFAULT_CHARS_IN_LINE", 28);
            atrs.Add("USES_ENCODING", true);
            atrs.Add("DEFAULT_ENCODING", 1251);
            atrs.Add("DEVICE_TEST_ON_CONNECT", true);
            atrs.Add("USES_HEADER_AND_FOOTER", true);
            atrs.Add("USES_ITEMS_DETAILS", true);
            return atrs;
        }

        /// <summary>
        /// Връща списък от поддържаните устройства
        /// </summary>
        public override DeviceInfo[] GetSupportedDevices()
        {
            return new DeviceInfo[]
            {
               new DeviceInfo("Incotex", "Incotex 133 KL (Bulgaria)"),
               new DeviceInfo("Incotex", "Incotex 131F KL (Bulgaria)"),
               new DeviceInfo("Incotex", "Incotex 180F KL (Bulgaria)"),
               new DeviceInfo("Incotex", "Incotex 181 KL (Bulgaria)")
            };
        }

        /// <summary>
        /// The base is initialized first and the widths are set after it. Reversing the order would
        /// let the base's own values overwrite these 28-character settings.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            itemNameCharsPerLine = 28;
            this.FiscalTextCharsPerLine = 28;
            this.NonFiscalTextCharsPerLine = 28;
        }

        /// <summary>
        /// The connection settings are applied only while the connector is closed, so calling
        /// Connect on an open port leaves its configuration alone. base.Connect still runs in both
        /// cases.
        /// </summary>
        public override void Connect(ConnectParametersCollection parameters)
        {
            if (!this.Connector.IsConnected)
            {
                this.Connector.SetPortName(parameters);
                this.Connector.SetBaudRate(parameters);
                this.SetPassword(parameters);
                this.SetEncoding(parameters);
            }

            base.Connect(parameters);
        }

        protected override void PlayMusic(string s)
        {
        }

        /// <summary>
        /// Each status byte is read as a bit mask, and every set bit adds one entry at the severity
        /// chosen here. For example, a byte 2 of 0x09 sets bits 0x01 and 0x08, which gives a
        /// NoPaper error and FiscalCheckOpen information.
        /// </summary>
        protected override void ParseStatus(byte[] statusData)
        {
            // Earlier flags are cleared before anything else, so the state always reflects only
            // this status reply, including when the reply is rejected.
            lastErrorState.Clear();

            // A null reply, or one whose length differs from StatusLength, gives only a warning
            // and no per-bit flags. The length check also protects the fixed reads of indexes 0
            // through 5 below.
            if (statusData == null || statusData.Length != StatusLength)
            {
                lastErrorState.SetWarning("BadPrinterStatusReceived");
                return;
            }

            byte status0 = statusData[0];

            //byte 0
            if ((status0 & 0x01) != 0) lastErrorState.SetError("SyntaxError");
            if ((status0 & 0x02) != 0) lastErrorState.SetError("InvalidOperationCode");
            if ((status0 & 0x04) != 0) lastErrorState.SetWarning("ClockNotSet");
            if ((status0 & 0x10) != 0) lastErrorState.SetError("PrintHeadFault");
            if ((status0 & 0x20) != 0) lastErrorState.SetError("GeneralError");

            byte status1 = statusData[1];

            //byte 1
            if ((status1 & 0x01) != 0) lastErrorState.SetError("SumOverflow");
            if ((status1 & 0x02) != 0) lastErrorState.SetError("CmdNotAllowed");
            if ((status1 & 0x04) != 0) lastErrorState.SetError("RAM_IsReset");
            if ((status1 & 0x20) != 0) lastErrorState.SetError("AutoCutPaper");
            if ((status1 & 0x40) != 0) lastErrorState.SetError("BadPassword");

            byte status2 = statusData[2];

            //byte 2
            if ((status2 & 0x01) != 0) lastErrorState.SetError("NoPaper");
            if ((status2 & 0x02) != 0) lastErrorState.SetWarning("LittlePaper");
            if ((status2 & 0x04) != 0) lastErrorState.SetError("EKL_NoPaper");
            if ((status2 & 0x08) != 0) lastErrorState.SetInformation("FiscalCheckOpen");
            if ((status2 & 0x10) != 0) lastErrorState.SetWarning("EKL_LittlePaper");
            if ((status2 & 0x20) != 0) lastErrorState.SetInformation("NonFiscalCheckOpen");

            byte status3 = statusData[3];

            //byte 3
            if ((status3 & 0x01) != 0) lastErrorState.SetInformation("Switch1IsOn");
            if ((status3 & 0x02) != 0) lastErrorState.SetInformation("Switch2IsOn");
            if ((status3 & 0x04) != 0) lastErrorState.SetInformation("Switch3IsOn");
            if ((status3 & 0x08) != 0) lastErrorState.SetInformation("Switch4IsOn");

            byte status4 = statusData[4];

            //byte 4
            if ((status4 & 0x01) != 0) lastErrorState.SetError("FiscalMemWriteError");
            if ((status4 & 0x04) != 0) lastErrorState.SetError("FiscalMemWriteError");
            if ((status4 & 0x08) != 0) lastErrorState.SetInformation("FiscalMemLowSpace");
            if ((status4 & 0x10) != 0) lastErrorState.SetError("FiscalMemFull");
            if ((status4 & 0x20) != 0) lastErrorState.SetError("FiscalMemGeneralError");

            byte status5 = statusData[5];

            //byte 5
            if ((status5 & 0x01) != 0) lastErrorState.SetError("FiscalMemIsReadOnly");
            if ((status5 & 0x02) != 0) lastErrorState.SetInformation("FiscalMemIsFormatted");
            if ((status5 & 0x08) != 0) lastErrorState.SetInformation("FiscalMode");
            if ((status5 & 0x10) != 0) lastErrorState.SetInformation("TaxValuesAreSet");
            if ((status5 & 0x20) != 0) lastErrorState.SetInformation("SerialNumbersAreSet");
        }

        public override void OpenNonFiscal(bool isKitchenReceipt)
        {
            // GetStatus is called before the base opens the receipt, so the current printer status
            // is requested first.
            this.GetStatus();

            base.OpenNonFiscal(isKitchenReceipt);
        }

        public override void OpenFiscal()
        {
            // Follows the same order as OpenNonFiscal, asking for status before the base opens a
            // fiscal receipt.
            this.GetStatus();

            base.OpenFiscal();
        }

    }

    /// <summary>
    /// Спец клас за INCOTEX 300 (нов принтер, различна комуникация)
    /// </summary>
    [Extension("/Warehouse/Business/Drivers")]
    class IncoTexFiscalBulgaria300 : IncoTexFiscalBulgaria
    {
        /// <summary>
        /// Връща зададените атрибути за драйвера
        /// </summary>
        public override SerializableDictionary<string, object> GetAttributes()
        {
            // Matches the parent's attributes except for the default baud rate, which is 115200
            // instead of 9600. Everything else, including ParseStatus and Connect, is inherited
            // unchanged.
            var atrs = new SerializableDictionary<string, object>();
            atrs.Add("USES_SERIAL_PORT", true);
            atrs.Add("USES_PASSWORD", true);
            atrs.Add("DEFAULT_PASSWORD", "0");
            atrs.Add("USES_BAUD_RATE", true);
            atrs.Add("DEFAULT_BAUD_RATE", 115200);
            atrs.Add("DEFAULT_CHARS_IN_LINE", 28);
            atrs.Add("USES_ENCODING", true);
            atrs.Add("DEFAULT_ENCODING", 1251);
            atrs.Add("DEVICE_TEST_ON_CONNECT", true);
            atrs.Add("USES_HEADER_AND_FOOTER", true);
            atrs.Add("USES_ITEMS_DETAILS", true);
            return atrs;
        }

        /// <summary>
        /// Връща списък от поддържаните устройства
        /// </summary>
        public override DeviceInfo[] GetSupportedDevices()
        {
            // Lists only the 300-series models, so the parent's four models are not offered again
            // through this driver.
            return new DeviceInfo[]
            {
               new DeviceInfo("Incotex", "Incotex 300SM KL (Bulgaria)"),
               new DeviceInfo("Incotex", "Incotex 300S KL (Bulgaria)")
            };
        }
    }
}
