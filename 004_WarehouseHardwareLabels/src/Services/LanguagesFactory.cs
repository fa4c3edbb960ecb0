/*
 * Maps a label language enum value to its language implementation, passing the encoding, the
 * specification byte and both resolutions through unchanged.
 */
using System;
using System.Text;
using Warehouse.Hardware.Labels.Enums;
using Warehouse.Hardware.Labels.Interfaces;
using Warehouse.Hardware.Labels.Languages;

namespace Warehouse.Hardware.Labels.Services
{
    public static class LanguagesFactory
    {
        /// <summary>
        /// Only CPCL and TSPL are handled. Any other value, including an undefined integer cast to
        /// the enum, throws NotSupportedException with the value in its message.
        /// </summary>
        public static ILanguage CreateProtocol(ELanguageTypes protocol, Encoding encoding, byte languageSpecifications, ushort horizontalResolution, ushort verticalResolution)
        {
            switch (protocol)
            {
                case ELanguageTypes.CPCL:
                    return new CPCL(encoding, languageSpecifications, horizontalResolution, verticalResolution);

                case ELanguageTypes.TSPL:
                    return new TSPL(encoding, languageSpecifications, horizontalResolution, verticalResolution);

                default:
                    throw new NotSupportedException($"Label language {protocol} is not implemented.");
            }
        }
    }
}
