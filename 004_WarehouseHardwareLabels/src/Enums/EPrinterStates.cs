/*
 * Printer conditions that a status query can report, with Unknown as the default.
 */
namespace Warehouse.Hardware.Labels.Enums
{
    public enum EPrinterStates
    {
        Unknown,
        ReadyToPrint,
        PrinterBusy,
        OutOfPaper,
        RibbonOut,
        LatchOpen,
        LowBattery,
        PrinterReset
    }
}
