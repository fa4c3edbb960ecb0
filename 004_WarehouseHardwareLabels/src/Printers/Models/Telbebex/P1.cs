/*
 * Registers the P1 as a TSPL Bluetooth label printer. It has 203 by 203 resolution values, 9600
 * for Serial and Bluetooth, the TSPL_CadepageIsMandatory and TSPL_FontSizeNotSupported flags, and
 * the Print, CheckConnection and GetStatus commands.
 */
using System.Collections.Generic;
using System.Text;
using Warehouse.Hardware.Labels.Enums;

namespace Warehouse.Hardware.Labels.Printers.Models.Telbebex
{
    public class P1 : ELabelPrinters
    {
        private Encoding encoding = null;

        public P1(int index) : base(index, "P1", "P1", 203, 203, new ECommunicationTypes[] { ECommunicationTypes.Bluetooth }, new Dictionary<ECommunicationTypes, int>() { { ECommunicationTypes.Serial, 9600 }, { ECommunicationTypes.Bluetooth, 9600 } }, new ELanguageSpecifications[] { ELanguageSpecifications.TSPL_CadepageIsMandatory, ELanguageSpecifications.TSPL_FontSizeNotSupported }, new ECommandTypes[] { ECommandTypes.Print, ECommandTypes.CheckConnection, ECommandTypes.GetStatus }, ELanguageTypes.TSPL, false)
        {
        }

        /// <summary>
        /// Uses UTF-8 rather than the single-byte code pages chosen by LP3120 and XP_323B, and
        /// caches it after the first read.
        /// </summary>
        public override Encoding Encoding => encoding ??= System.Text.Encoding.UTF8;
    }
}
