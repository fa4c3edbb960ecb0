/*
 * Error categories reported through IError, from opening the communicator to unsupported barcodes,
 * fonts, commands and elements.
 */
namespace Warehouse.Hardware.Labels.Enums
{
    public enum EErrorTypes
    {
        CommunicatorCanNotBeOpened,
        UnsupportedBarcodeType,
        UnsupportedFontFamily,
        UnsupportedCommand,
        UnsupportedElementType,
        UnsupportedElementValue
    }
}
