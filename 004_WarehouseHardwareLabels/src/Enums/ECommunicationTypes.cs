/*
 * Physical or network channels over which a label printer can be reached.
 */
namespace Warehouse.Hardware.Labels.Enums
{
    public enum ECommunicationTypes
    {
        USB,
        Serial,
        Bluetooth,
        Lan,
        WiFi
    }
}
