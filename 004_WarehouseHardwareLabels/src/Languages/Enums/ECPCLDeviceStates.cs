/*
 * CPCL device connection phases; AgentDisconnection takes the implicit value 4.
 */
namespace Warehouse.Hardware.Labels.Languages.Enums
{
    internal enum ECPCLDeviceStates
    {
        PrinterIdle = 0,
        AgentDiscovery = 1,
        AgentConnection = 2,
        ProcessingMessages = 3,
        AgentDisconnection
    }
}
