/*
 * Known quirks of printer language dialects; each member occupies its own bit (2, 4, 8, 16), so
 * several can be combined with bitwise OR.
 */
namespace Warehouse.Hardware.Labels.Enums
{
    public enum ELanguageSpecifications
    {
        TSPL_IgnoreEscapeCharactedInFamilyFont = 1 << 1,
        TSPL_CenterAlignmentOfHumanReadableBarcodeValueNotSupported = 1 << 2,
        TSPL_CadepageIsMandatory = 1 << 3,
        TSPL_FontSizeNotSupported = 1 << 4
    }
}
