/*
 * Puts paper presets and paper creation behind IPaperFactory. Lookups return the shared
 * PaperStorages list, and creation builds standalone PaperModel objects.
 */
using System.Collections.Generic;
using Warehouse.Hardware.Labels.Interfaces;
using Warehouse.Hardware.Labels.Interfaces.Services;
using Warehouse.Hardware.Labels.Models;
using Warehouse.Hardware.Labels.Resources;

namespace Warehouse.Hardware.Labels.Services
{
    public class PaperFactory : IPaperFactory
    {
        public IEnumerable<IPaper> GetPapers()
        {
            return PaperStorages.Papers;
        }

        /// <summary>
        /// The new paper is not added to the shared list, so GetPapers never returns it.
        /// </summary>
        public IPaper CreatePaperInstance(string name, string originalName, int width, int height, int offset)
        {
            return new PaperModel(name, originalName, width, height, offset);
        }
    }
}
