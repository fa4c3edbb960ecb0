/*
 * Outcomes of one exchange with a printer over its communication channel.
 */
namespace Warehouse.Hardware.Labels.Enums
{
    public enum ECommunicationStates
    {
        Success,
        TimeOut,
        PortClosed,
        InternalError
    }
}
