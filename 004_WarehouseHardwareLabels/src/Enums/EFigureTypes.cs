/*
 * Closed shapes that can be drawn on a label.
 */
namespace Warehouse.Hardware.Labels.Enums
{
    public enum EFigureTypes
    {
        Square,
        Circle
    }
}
