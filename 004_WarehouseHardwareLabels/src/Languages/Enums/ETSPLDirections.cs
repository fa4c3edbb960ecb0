/*
 * Two TSPL print direction values, numbered zero and one.
 */
namespace Warehouse.Hardware.Labels.Languages.Enums
{
    internal enum ETSPLDirections
    {
        Direction_0 = 0,
        Direction_1 = 1
    }
}
