/*
 * Vertical placement of content inside its box.
 */
namespace Warehouse.Hardware.Labels.Enums
{
    public enum EVerticalAlignments
    {
        Top,
        Center,
        Bottom
    }
}
