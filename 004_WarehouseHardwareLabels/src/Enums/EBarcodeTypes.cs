/*
 * Lists the barcode symbologies a label element can request.
 */
namespace Warehouse.Hardware.Labels.Enums
{
    public enum EBarcodeTypes
    {
        UPC,
        EAN8,
        EAN13,
        Code39,
        Code93,
        Code128,
        ITF,
        Codabar,
        MSI,
        QRCode,
        DataMatrix,
        PDF417,
        Aztec
    }
}
