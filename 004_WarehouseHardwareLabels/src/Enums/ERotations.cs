/*
 * Rotation of a label element in 90-degree steps.
 */
namespace Warehouse.Hardware.Labels.Enums
{
    public enum ERotations
    {
        Angle_0,
        Angle_90,
        Angle_180,
        Angle_270
    }
}
