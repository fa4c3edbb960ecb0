/*
 * Printer command languages; the label code targets one of these.
 */
namespace Warehouse.Hardware.Labels.Enums
{
    public enum ELanguageTypes
    {
        CPCL,
        TSPL,
        ZPL,
        EPL
    }
}
