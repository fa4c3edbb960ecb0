/*
 * Splits styled text blocks into rows that fit a width and height box, using the given horizontal
 * and vertical alignments to place them.
 */
using System.Collections.Generic;
using Warehouse.Hardware.Labels.Enums;
using Warehouse.Hardware.Labels.Interfaces;

namespace Warehouse.Hardware.Labels.Interfaces.Services
{
    public interface ITextWrap
    {
        #region Methods - Public
        IEnumerable<ITextRow> WrapLines(double width, double height, EHorizontalAlignments horizontalAlignment, EVerticalAlignments verticalAlignment, IEnumerable<ITextBlock> text);
        #endregion
    }
}
