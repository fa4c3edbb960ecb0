/*
 * Registers the manufacturer Telbebex, using the same string for both base name arguments, with
 * three supported models: P1, LP_3120 and VJ_8610.
 */
using System;
using Warehouse.Hardware.Labels.Enums;

namespace Warehouse.Hardware.Labels.Printers.Manufacturers
{
	public class Telbebex : ElabelPrinterManufacturers
	{
		public Telbebex(Int32 enumIndex) : base(enumIndex, "Telbebex", "Telbebex")
		{
			this.SupportedModels = new ELabelPrinters[]
			{
				ELabelPrinters.P1,
				ELabelPrinters.LP_3120,
				ELabelPrinters.VJ_8610,
			};
		}
	}
}
