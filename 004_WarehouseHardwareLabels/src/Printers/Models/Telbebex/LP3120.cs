/*
 * Registers the LP-3120 as a TSPL label printer by passing fixed traits to the base printer class.
 * These are 203 by 203 resolution values, Lan as the only listed connection, 9100 for both Lan and
 * WiFi, two TSPL quirk flags, and only the Print command.
 */
using System.Collections.Generic;
using System.Text;
using Warehouse.Hardware.Labels.Enums;

namespace Warehouse.Hardware.Labels.Printers.Models.Telbebex
{
    public class LP3120 : ELabelPrinters
    {
        private Encoding encoding = null;

        public LP3120(int index) : base(index, "LP_3120", "LP-3120", 203, 203, new ECommunicationTypes[] { ECommunicationTypes.Lan }, new Dictionary<ECommunicationTypes, int>() { { ECommunicationTypes.Lan, 9100 }, { ECommunicationTypes.WiFi, 9100 } }, new ELanguageSpecifications[] { ELanguageSpecifications.TSPL_IgnoreEscapeCharactedInFamilyFont, ELanguageSpecifications.TSPL_CenterAlignmentOfHumanReadableBarcodeValueNotSupported }, new ECommandTypes[] { ECommandTypes.Print }, ELanguageTypes.TSPL, false)
        {
        }

        /// <summary>
        /// Code page 866 is looked up on the first read, cached in the field and reused on later
        /// reads.
        /// </summary>
        public override Encoding Encoding => encoding ??= System.Text.Encoding.GetEncoding(866);
    }
}
