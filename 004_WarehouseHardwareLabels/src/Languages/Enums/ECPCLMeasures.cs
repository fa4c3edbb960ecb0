/*
 * Units of measure for CPCL; each Description holds the unit keyword text, from inches to dots,
 * that is written to the printer for that unit.
 */
using System.ComponentModel;

namespace Warehouse.Hardware.Labels.Languages.Enums
{
    internal enum ECPCLMeasures
    {
        [Description("IN-INCHES")]
        Inches,
        [Description("IN-CENTIMETERS")]
        Centimeters,
        [Description("IN-MILLIMETERS")]
        Millimeters,
        [Description("IN-DOTS")]
        Dots
    }
}
