/*
 * Kinds of elements a label can contain.
 */
namespace Warehouse.Hardware.Labels.Enums
{
    public enum ELabelContentTypes
    {
        Text,
        Barcode,
        Image,
        Line,
        Square,
        Circle
    }
}
