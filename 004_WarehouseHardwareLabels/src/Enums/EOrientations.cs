/*
 * Horizontal or vertical layout direction of label content.
 */
namespace Warehouse.Hardware.Labels.Enums
{
    public enum EOrientations
    {
        Horizontal,
        Vertical
    }
}
