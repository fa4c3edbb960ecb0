/*
 * Defines the GS_2408D model with 203 for both numeric settings, LAN and USB communication, port
 * 9100 mapped for LAN and WiFi, and no language specifications. It supports the Print,
 * CheckConnection and GetStatus commands, uses the TSPL language, and encodes text as UTF-8.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Warehouse.Hardware.Labels.Enums;

namespace Warehouse.Hardware.Labels.Printers.Models.Gainscha
{
	public class GS_2408D : ELabelPrinters
	{
		public GS_2408D(Int32 index) : base(index, "GS_2408D", "GS-2408D", 203, 203,
					new ECommunicationTypes[]
					{
					   ECommunicationTypes.Lan,
					   ECommunicationTypes.USB,
					},
					new Dictionary<ECommunicationTypes, Int32>()
					{
					   { ECommunicationTypes.Lan, 9100 },
                       { ECommunicationTypes.WiFi, 9100 },
					},
					new ELanguageSpecifications[] { },
					new ECommandTypes[] {ECommandTypes.Print, ECommandTypes.CheckConnection, ECommandTypes.GetStatus },
					ELanguageTypes.TSPL,
					false)
		{
		}

        public override Encoding Encoding => Encoding.UTF8;
    }
}
