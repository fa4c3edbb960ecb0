/*
 * Lays out text blocks for a label text box by collecting styled inline runs into rows. While a
 * row is open, AddInline adds to its width and UpdateRowParameters keeps the tallest height and
 * largest line spacing seen. AddRow closes the row with a horizontal offset taken from the
 * alignment and adds its line spacing to a running total. Once all rows are added, SetYGap uses
 * that total to place the rows vertically. Reset clears all state before the next text box.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Warehouse.Hardware.Labels.Enums;
using Warehouse.Hardware.Labels.Interfaces;
using Warehouse.Hardware.Labels.Models;

namespace Warehouse.Hardware.Labels.Helpers
{
    internal class TextWrapHelper
    {
        #region Constructors
        public TextWrapHelper()
        {
            Rows = new List<TextRowModel>();
            row = new List<ITextInline>();
        }
        #endregion

        #region Properties
        public IList<TextRowModel> Rows { get; private set; }
        private IList<ITextInline> row;
        public float Width { get; private set; }
        public float Height { get; private set; }
        public double LineSpacing { get; private set; }
        public double LinesSpacing { get; private set; }
        /// <summary>
        /// True while the open row has no inlines yet.
        /// </summary>
        public bool BlocksEmpty { get { return !row.Any(); } }
        #endregion

        #region Methods - Public
        /// <summary>
        /// Reset the variables
        /// </summary>
        public void Reset()
        {
            Rows.Clear();
            row = new List<ITextInline>();
            Height = 0;
            Width = 0;
            LineSpacing = 0;
            LinesSpacing = 0;
        }

        /// <summary>
        /// Update the row parameters
        /// </summary>
        public void UpdateRowParameters(float height, float lineSpacing)
        {
            // Only larger values replace the current ones, so a row's height and spacing are the
            // maximum of its inlines.
            if (Height < height)
            {
                Height = height;
            }

            if (LineSpacing < lineSpacing)
            {
                LineSpacing = lineSpacing;
            }
        }

        /// <summary>
        /// Add new inline to the row
        /// </summary>
        public void AddInline(double width, string text, string fontFamily, int fontSize, int scale, string foreground, bool isBold, bool isItalic, bool isUnderline)
        {
            row.Add(new TextInlineModel(width, text, fontFamily, fontSize, scale, foreground, isBold, isItalic, isUnderline));
            Width += (float)width;
        }

        /// <summary>
        /// Add new row
        /// </summary>
        public void AddRow(float height, float lineSpacing, double textBoxWidth, EHorizontalAlignments horizontalAlignment)
        {
            double xGap = 0;
            switch (horizontalAlignment)
            {
                case EHorizontalAlignments.Center:
                    // The offset uses the open row's accumulated width. With a box width of 100
                    // and a row width of 60, Center gives 20 and Right gives 40.
                    xGap = (textBoxWidth - Width) / 2;
                    break;
                case EHorizontalAlignments.Right:
                    xGap = textBoxWidth - Width;
                    break;
                case EHorizontalAlignments.Left:
                    break;
                // An alignment other than Left, Center or Right throws.
                default: throw new NotSupportedException();
            }
            Rows.Add(new TextRowModel(Height, LineSpacing, xGap, row));
            Width = 0;
            // The next row starts with the passed height and spacing as its minimum, not with
            // zero.
            Height = height;
            // Only closed rows contribute to LinesSpacing, so an open row that was never added is
            // left out of the vertical calculation.
            LinesSpacing += LineSpacing;
            LineSpacing = lineSpacing;
            row = new List<ITextInline>();
        }

        /// <summary>
        /// Set y gap for all rows
        /// </summary>
        public void SetYGap(double textBoxHeight, EVerticalAlignments verticalAlignment)
        {
            double yGap = 0;
            switch (verticalAlignment)
            {
                case EVerticalAlignments.Center:
                    // With a box height of 100 and a total spacing of 60, the first row is placed
                    // at 20 and each later row is shifted down by the heights of the rows above
                    // it.
                    yGap = (textBoxHeight - LinesSpacing) / 2;
                    foreach (var currentRow in Rows)
                    {
                        currentRow.UpdateYGap(yGap);
                        yGap += currentRow.Height;
                    }
                    break;
                case EVerticalAlignments.Bottom:
                    yGap = textBoxHeight - LinesSpacing;
                    foreach (var currentRow in Rows)
                    {
                        currentRow.UpdateYGap(yGap);
                        yGap += currentRow.Height;
                    }
                    break;
                // Top and any other alignment leave the rows' vertical gaps unchanged.
                default:
                    break;
            }
        }
        #endregion
    }
}
