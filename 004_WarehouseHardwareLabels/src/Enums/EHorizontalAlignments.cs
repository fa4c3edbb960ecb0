/*
 * Horizontal placement of content inside its box.
 */
namespace Warehouse.Hardware.Labels.Enums
{
    public enum EHorizontalAlignments
    {
        Left,
        Center,
        Right
    }
}
