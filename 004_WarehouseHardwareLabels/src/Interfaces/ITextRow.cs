/*
 * One wrapped line of text: its height, line spacing, x and y gaps, and the inline runs it holds.
 */
using System.Collections.Generic;

namespace Warehouse.Hardware.Labels.Interfaces
{
    public interface ITextRow
    {
        #region Properties
        double Height { get; }
        double LineSpacing { get; }
        double XGap { get; }
        double YGap { get; }
        IEnumerable<ITextInline> Text { get; }
        #endregion
    }
}
