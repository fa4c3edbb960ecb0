/*
 * Contract for one printer command language. It supplies the status query and connection check
 * commands, maps each printer state to a bit position, and turns a label definition into command
 * byte arrays for a given offset and copy count. Problems found while building commands are raised
 * through ErrorOccurred.
 */
using System;
using System.Collections.Generic;

using Warehouse.Business.Labels;
using Warehouse.Hardware.Labels.Enums;

namespace Warehouse.Hardware.Labels.Interfaces
{
    public interface ILanguage
    {
        #region Properties
        IEnumerable<EBarcodeTypes> SupportedBarcodes { get; }
        #endregion

        #region Methods - Public
        string GetStatesCommand();
        int GetBitPosition(EPrinterStates printerState);
        string GetConnectionStateCommand();
        IEnumerable<byte[]> GetLabelCommands(LabelDefinition label, int offset, int copies);
        #endregion

        #region Events
        event Action<IError> ErrorOccurred;
        #endregion
    }
}
