/*
 * Holds a font family name and a ushort size, set once by a constructor; the private parameterless
 * constructor gives an empty family and size 0.
 */
namespace Warehouse.Hardware.Labels.Resources.Models
{
    public class FontModel
    {
        private FontModel() : this(string.Empty, 0) { }
        
        public FontModel(string family, ushort size)
        {
            Family = family;
            Size = size;
        }

        public string Family { get; private set; }
        public ushort Size { get; private set; }
    }
}
