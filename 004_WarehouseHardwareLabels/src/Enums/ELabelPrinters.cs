/*
 * Describes each supported label printer model as a fixed set of shared instances, with its
 * resolution, communication channels, supported commands and printer language. Each model subclass
 * supplies its own text encoding. Label, status and protocol requests are answered by building a
 * fresh language object from the printer's settings and asking it for the command bytes or
 * strings. GetValues and TryParse find a printer among the five static instances, and a printer
 * equals another printer or an int by index, and a string by type or model name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

using Warehouse.Business.Labels;
using Warehouse.Hardware.Labels.Interfaces;
using Warehouse.Hardware.Labels.Services;

namespace Warehouse.Hardware.Labels.Enums
{
    public abstract class ELabelPrinters
    {
        #region Constructors
        /// <summary>
        /// Registering the code-pages provider lets .NET Core resolve legacy single-byte and
        /// double-byte encodings by code page, which the model encodings may depend on.
        /// </summary>
        static ELabelPrinters()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        protected ELabelPrinters(int index, string type, string model, ushort horizontalResolution, ushort verticalResolution, IEnumerable<ECommunicationTypes> supportedCommunicators, IDictionary<ECommunicationTypes, int> defaultChannelSpecifications, IEnumerable<ELanguageSpecifications> languageSpecifications, IEnumerable<ECommandTypes> supportedCommands, ELanguageTypes protocol, bool preventCloseCommunicator = false)
        {
            this.index = index;
            this.type = type;
            this.preventCloseCommunicator = preventCloseCommunicator;
            this.defaultChannelSpecifications = defaultChannelSpecifications;
            ModelName = model;
            Language = protocol;
            HorizontalResolution = horizontalResolution;
            VerticalResolution = verticalResolution;
            SupportedCommunicators = supportedCommunicators;
            // Language specifications and supported commands are each folded into a single byte by
            // OR-ing their values, so each flag is expected to be a distinct bit; only the low
            // eight bits of each value are kept.
            foreach (var languageSpecification in languageSpecifications)
            {
                this.languageSpecifications |= (byte)languageSpecification;
            }
            foreach (var supportedCommand in supportedCommands)
            {
                this.supportedCommands |= (byte)supportedCommand;
            }
        }
        #endregion

        #region Properties
        private readonly int index;
        private readonly string type;
        private readonly byte supportedCommands;
        private readonly bool preventCloseCommunicator;
        private readonly IDictionary<ECommunicationTypes, int> defaultChannelSpecifications;
        private readonly byte languageSpecifications;

        public string ModelName { get; private set; }
        public ELanguageTypes Language { get; private set; }
        public ushort VerticalResolution { get; private set; }
        public ushort HorizontalResolution { get; private set; }
        public IEnumerable<ECommunicationTypes> SupportedCommunicators { get; private set; }
        #endregion

        #region Methods - Public
        public abstract Encoding Encoding { get; }

        public int GetDefaultChannelSpecification(ECommunicationTypes type)
        {
            // A communication type with no configured default yields 0.
            return defaultChannelSpecifications.ContainsKey(type) ? defaultChannelSpecifications[type] : 0;
        }

        public bool CheckCommand(ECommandTypes command)
        {
            // Any shared bit counts as support: with a mask of 0b0101, a command valued 0b0100
            // passes and one valued 0b0010 fails.
            return (supportedCommands & (byte)command) > 0;
        }

        public IEnumerable<byte[]> GetLabelCommands(LabelDefinition label, int offset, int copies, out IEnumerable<IError> errors, Encoding encodingOverride = null)
        {
            // A new language per call keeps the error subscription local to this request.
            var language = NewLanguage(encodingOverride);
            var errorsList = new List<IError>();
            Action<IError> errorHandler = errorsList.Add;
            language.ErrorOccurred += errorHandler;
            try
            {
                // The results are copied into a list inside the try block, so a lazily produced
                // sequence runs while the error handler is still attached.
                var commands = new List<byte[]>(language.GetLabelCommands(label, offset, copies));
                // Errors raised during generation are returned through the out parameter; if
                // generation throws, the exception propagates and the handler is still removed in
                // finally.
                errors = errorsList;
                return commands;
            }
            finally
            {
                language.ErrorOccurred -= errorHandler;
            }
        }

        public string GetConnectionStateCommand()
        {
            // Models that do not support the command get null instead of a command string.
            if (!CheckCommand(ECommandTypes.CheckConnection))
            {
                return null;
            }
            return NewLanguage().GetConnectionStateCommand();
        }

        public string GetStatesCommand()
        {
            if (!CheckCommand(ECommandTypes.GetStatus))
            {
                return null;
            }
            return NewLanguage().GetStatesCommand();
        }

        public EPrinterStates ReadPrinterState(int status)
        {
            var language = NewLanguage();
            // States are checked in the order Enum.GetValues returns them, and the first one whose
            // bit is set in status wins. If the language maps a state to bit 2, a status of 4
            // returns that state.
            foreach (EPrinterStates value in Enum.GetValues(typeof(EPrinterStates)))
            {
                if (IsBitSet(status, language.GetBitPosition(value)))
                {
                    return value;
                }
            }
            // A status with none of the mapped bits set is treated as ready to print.
            return EPrinterStates.ReadyToPrint;
        }

        public string GetSetProtocolCommand(ELanguageTypes type)
        {
            if (!CheckCommand(ECommandTypes.SetProtocol))
            {
                return null;
            }
            // The enum name is lower-cased before being inserted, so a value named Abc produces
            // "abc" inside the setvar command.
            return string.Format(@"! U1 setvar ""device.languages"" ""{0}""", type.ToString().ToLower());
        }

        public override string ToString()
        {
            return type;
        }

        public override bool Equals(object obj)
        {
            // A printer compares by index, a string by type or model name, and an int by index.
            // Anything else, including null, falls through to reference equality.
            switch (obj)
            {
                case null:
                    break;
                case ELabelPrinters enumeration:
                    return this.index == enumeration.index;
                case string name:
                    return this.type == name || this.ModelName == name;
                case int index:
                    return this.index == index;
                default:
                    break;
            }
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // Hashing by index agrees with printer-to-printer equality, where printers with the
            // same index are equal.
            return index;
        }
        #endregion

        #region Methods - Private
        private bool IsBitSet(int value, int bitPosition)
        {
            // A bit position of 3 builds the mask 8, so a value of 12 reports the bit as set.
            return (value & (1 << bitPosition)) != 0;
        }
        private ILanguage NewLanguage(Encoding encodingOverride = null)
        {
            // Without an override, the model's own Encoding is used.
            return LanguagesFactory.CreateProtocol(Language, encodingOverride ?? Encoding, languageSpecifications, HorizontalResolution, VerticalResolution);
        }
        #endregion

        #region Methods - Static
        public static ELabelPrinters TryParse(string name)
        {
            // Matching uses either the type string or the model name, and null is returned when no
            // printer matches.
            return GetValues().FirstOrDefault(elem => elem.type == name || elem.ModelName == name);
        }

        static ELabelPrinters[] values;
        public static IEnumerable<ELabelPrinters> GetValues()
        {
            // The array is built on first use and reused afterwards, and its order follows the
            // indexes 0 to 4.
            if (values == null)
            {
                values = new ELabelPrinters[]
                {
                    P1,
                    XP_323B,
                    LP_3120,
                    VJ_8610,
                    GS_2408D
                };
            }
            return values;
        }
        #endregion

        #region Printers
        /// <summary>
        /// Each model receives a distinct index, which drives equality and hashing.
        /// </summary>
        public static readonly ELabelPrinters P1 = new Printers.Models.Telbebex.P1(0);
        public static readonly ELabelPrinters XP_323B = new Printers.Models.Xprinter.XP_323B(1);
        public static readonly ELabelPrinters LP_3120 = new Printers.Models.Telbebex.LP3120(2);
        public static readonly ELabelPrinters VJ_8610 = new Printers.Models.Telbebex.VJ8610(3);
        public static readonly ELabelPrinters GS_2408D = new Printers.Models.Gainscha.GS_2408D(4);
        #endregion
    }
}
