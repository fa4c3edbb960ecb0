/*
 * A cached font lookup: the requested family and size, plus the chosen device font and scale.
 */
using Warehouse.Hardware.Labels.Resources.Models;

namespace Warehouse.Hardware.Labels.Interfaces
{
    public interface IFontCompare
    {
        string Family { get; }
        int Size { get; }
        FontParametersModel Font { get; }
        int Scale { get; }
    }
}
