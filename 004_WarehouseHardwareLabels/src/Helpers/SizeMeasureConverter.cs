/*
 * Converts millimetres to printer dots at a given dpi, truncating toward zero; for example, 50 mm
 * at 203 dpi gives 399 dots.
 */
namespace Warehouse.Hardware.Labels.Helpers
{
    public static class SizeMeasureConverter
    {
        #region Methods - Public
        public static int MmToDots(double value, double dpi)
        {
            return (int)((value * dpi) / 25.4);
        }
        #endregion
    }
}
