/*
 * Registers the manufacturer Gainscha, using the same string for both base name arguments, with
 * GS_2408D as its only supported model.
 */
using System;
using Warehouse.Hardware.Labels.Enums;

namespace Warehouse.Hardware.Labels.Printers.Manufacturers
{
	public class Gainscha : ElabelPrinterManufacturers
	{
		public Gainscha(Int32 enumIndex) : base(enumIndex, "Gainscha", "Gainscha")
		{
			this.SupportedModels = new ELabelPrinters[] 
			{
				ELabelPrinters.GS_2408D
			};
		}
	}
}
