/*
 * Registers the XP-323B as a TSPL Bluetooth label printer with 203 by 203 resolution values, 9600
 * for Serial and Bluetooth, no language quirk flags, and the Print, CheckConnection and GetStatus
 * commands. It is the only model here that passes true as the last base argument.
 */
using System.Collections.Generic;
using System.Text;
using Warehouse.Hardware.Labels.Enums;

namespace Warehouse.Hardware.Labels.Printers.Models.Xprinter
{
    public class XP_323B : ELabelPrinters
    {
        private Encoding encoding = null;

        public XP_323B(int index) : base(index, "XP_323B", "XP-323B", 203, 203, new ECommunicationTypes[] { ECommunicationTypes.Bluetooth }, new Dictionary<ECommunicationTypes, int>() { { ECommunicationTypes.Serial, 9600 }, { ECommunicationTypes.Bluetooth, 9600 } }, new ELanguageSpecifications[] { }, new ECommandTypes[] { ECommandTypes.Print, ECommandTypes.CheckConnection, ECommandTypes.GetStatus }, ELanguageTypes.TSPL, true)
        {
        }

        /// <summary>
        /// The windows-1251 encoding is resolved by name on the first read and then cached.
        /// </summary>
        public override Encoding Encoding => encoding ??= System.Text.Encoding.GetEncoding("windows-1251");
    }
}
