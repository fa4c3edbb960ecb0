/*
 * Printer command kinds, stored as bytes; each value is a distinct power of two.
 */
namespace Warehouse.Hardware.Labels.Enums
{
    public enum ECommandTypes : byte
    {
        Print = 2,
        CheckConnection = 4,
        GetStatus = 8,
        SetProtocol = 16
    }
}
