/*
 * An error raised by a printer language, with its category and readable text.
 */
using Warehouse.Hardware.Labels.Enums;

namespace Warehouse.Hardware.Labels.Interfaces
{
    public interface IError
    {
        EErrorTypes Type { get; }
        string Description { get; }
    }
}
