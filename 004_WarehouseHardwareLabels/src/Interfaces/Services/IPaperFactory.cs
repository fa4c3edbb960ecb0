/*
 * Lists the available papers and creates a paper from a name, original name, dimensions and
 * offset.
 */
using System.Collections.Generic;

namespace Warehouse.Hardware.Labels.Interfaces.Services
{
    public interface IPaperFactory
    {
        #region Methods - Public
        IEnumerable<IPaper> GetPapers();
        IPaper CreatePaperInstance(string name, string originalName, int width, int height, int offset);
        #endregion
    }
}
