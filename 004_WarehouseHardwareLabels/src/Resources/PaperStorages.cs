/*
 * Supplies one shared list of predefined label papers, built on the first read of Papers and kept
 * in a static field. PaperFactory.GetPapers returns this list unchanged, so every caller sees the
 * same PaperModel instances in the same order.
 */
using System.Collections.Generic;
using Warehouse.Hardware.Labels.Interfaces;
using Warehouse.Hardware.Labels.Models;

namespace Warehouse.Hardware.Labels.Resources
{
    internal static class PaperStorages
    {
        /// <summary>
        /// Null until the first read. No lock guards its creation.
        /// </summary>
        private static IEnumerable<IPaper> papers;

        public static IEnumerable<IPaper> Papers
        {
            get
            {
                if (papers == null)
                {
                    // Each entry passes a display name followed by three integers that repeat the
                    // name's millimetre figures in order; for example, 55x25x5 gives 55, 25, 5.
                    // Some name prefixes repeat, such as Sticker and Medium parcel, so only the
                    // bracketed dimensions tell those entries apart.
                    papers = new IPaper[]
                    {
                        new PaperModel("Micro label (25×20x1 mm)", 25, 20, 1),
                        new PaperModel("Classic small barcode (30×20x1 mm)", 30, 20, 1),
                        new PaperModel("Universal mini-label (32×19x1 mm)", 32, 19, 1),
                        new PaperModel("Small date label (40×20x1 mm)", 40, 20, 1),
                        new PaperModel("Retail price label (40×30x1 mm)", 40, 30, 1),
                        new PaperModel("Product label (50×30x2 mm)", 50, 30, 2),
                        new PaperModel("Sticker (55x25x1 mm)", 55, 25, 1),
                        new PaperModel("Sticker (55x25x5 mm)", 55, 25, 5),
                        new PaperModel("Text + barcode (55x43x3 mm)", 55, 43, 3),
                        new PaperModel("Text + barcode (58×40x2 mm)", 58, 40, 2),
                        new PaperModel("Product name + date + barcode (60×30x2 mm)", 60, 30, 2),
                        new PaperModel("Food industry label (60×40x2 mm)", 60, 40, 2),
                        new PaperModel("Product information + barcode + batch (70×40x2 mm)", 70, 40, 2),
                        new PaperModel("Small inventory label (76x51x2 mm)", 76, 51, 2),
                        new PaperModel("Standard small parcel (100×50x2 mm)", 100, 50, 2),
                        new PaperModel("Medium parcel (100×70x2 mm)", 100, 70, 2),
                        new PaperModel("Medium parcel (100×80x2 mm)", 100, 80, 2),
                        new PaperModel("Medium parcel (104×80x2 mm)", 104, 80, 2),
                        new PaperModel("Universal shipping (100×100x2 mm)", 100, 100, 2),
                        new PaperModel("Large courier labels (100×150x3 mm)", 100, 150, 3)
                    };
                }
                return papers;
            }
        }
    }
}
