/*
 * Text encodings for printer output; each Description holds the encoding name as written, such as
 * "UTF-8", which an identifier cannot spell.
 */
using System.ComponentModel;

namespace Warehouse.Hardware.Labels.Enums
{
    public enum EEncodingTypes
    {
        [Description("ASCII")]
        ASCII,
        [Description("UTF-8")]
        UTF_8,
        [Description("GB18030")]
        GB18030
    }
}
