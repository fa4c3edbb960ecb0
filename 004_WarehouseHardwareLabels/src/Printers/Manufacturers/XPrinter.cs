/*
 * Registers the manufacturer XPrinter, using the same string for both base name arguments, with
 * XP_323B as its only supported model.
 */
using System;
using Warehouse.Hardware.Labels.Enums;

namespace Warehouse.Hardware.Labels.Printers.Manufacturers
{
	public class XPrinter : ElabelPrinterManufacturers
	{
		public XPrinter(Int32 enumIndex) : base(enumIndex, "XPrinter", "XPrinter")
		{
			this.SupportedModels = new ELabelPrinters[]
			{
				ELabelPrinters.XP_323B,
			};
		}
	}
}
