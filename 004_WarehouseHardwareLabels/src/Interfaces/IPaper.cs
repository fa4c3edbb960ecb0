/*
 * A paper stock with display and original names, dimensions and offset.
 */
namespace Warehouse.Hardware.Labels.Interfaces
{
    public interface IPaper
    {
        string Name { get; }
        string OriginalName { get; }
        int Width { get; }
        int Height { get; }
        int Offset { get; }
    }
}
