/*
 * Reads a whole .mo catalogue in the constructor into Dictionary: the magic number sets the byte
 * order, the header gives the entry count and the two descriptor tables, and each entry is found
 * by seeking to its descriptor and then to its text. Disposing the reader closes the stream.
 */
using System.Text;

namespace Warehouse.Business.MOTranslator
{
    /// <summary>Reads a GNU gettext .mo catalogue: original text to translated text.</summary>
    public class MOParser
    {
        public MOParser(Stream stream)
        {
            using var reader = new BinaryReader(stream);
            var magic = reader.ReadUInt32();
            // BinaryReader reads little-endian, so a big-endian file shows the magic byte-swapped.
            var bigEndian = magic == 0xde120495;
            if (!bigEndian && magic != 0x950412de)
                throw new InvalidDataException("Not a .mo file.");

            uint Read() => bigEndian ? BitConverter.ToUInt32(reader.ReadBytes(4).Reverse().ToArray(), 0) : reader.ReadUInt32();

            Read(); // revision
            var count = Read();
            var originals = Read();
            var translations = Read();

            string StringAt(uint table, uint index)
            {
                // Each descriptor is 8 bytes, the length and then the offset.
                stream.Seek(table + index * 8, SeekOrigin.Begin);
                var length = Read();
                var offset = Read();
                stream.Seek(offset, SeekOrigin.Begin);
                return Encoding.UTF8.GetString(reader.ReadBytes((int)length));
            }

            for (uint i = 0; i < count; i++)
            {
                // Only the text before the first NUL is kept, and an empty original, the catalogue
                // header, is skipped.
                var key = StringAt(originals, i).Split('\0')[0];
                var value = StringAt(translations, i).Split('\0')[0];
                if (key.Length > 0)
                    Dictionary[key] = value;
            }
        }

        public IDictionary<string, string> Dictionary { get; } = new Dictionary<string, string>();
    }
}
