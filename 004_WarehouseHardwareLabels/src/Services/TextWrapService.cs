/*
 * Lays styled text blocks into rows that fit a given width and height. Candidate strings are
 * measured through the injected size calculator, and accepted pieces and finished rows are handed
 * to a helper that accumulates them. Each block is split on spaces and filled greedily: the
 * current text plus the next word is measured and kept if it fits beside what the helper already
 * holds on the row, otherwise the shorter text is placed and a new row begins. A word too wide for
 * an empty row is cut character by character. A block that is not last leaves its final row open
 * so the next block continues inline, and wrapping stops once the next row would pass the height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Warehouse.Hardware.Labels.Helpers;
using Warehouse.Hardware.Labels.Interfaces;
using Warehouse.Hardware.Labels.Interfaces.Services;

namespace Warehouse.Hardware.Labels.Services
{
    internal class TextWrapService : ITextWrap
    {
        private readonly ITextSizeCalculator textSizeCalculator;
        private readonly TextWrapHelper wrapHelper;

        public TextWrapService(ITextSizeCalculator textSizeCalculator)
        {
            this.textSizeCalculator = textSizeCalculator;
            this.wrapHelper = new TextWrapHelper();
        }

        public IEnumerable<ITextRow> WrapLines(double width, double height, Enums.EHorizontalAlignments horizontalAlignment, Enums.EVerticalAlignments verticalAlignment, IEnumerable<ITextBlock> text)
        {
            // The helper is a field reused across calls, so rows from a previous wrap are cleared
            // first.
            wrapHelper.Reset();
            // Counts the blocks so the loop can tell which one is last; only the last block closes
            // its final row when all its words fit.
            var blocksLeft = text.Count();
            foreach (ITextBlock textBlockItem in text)
            {
                blocksLeft--;
                string[] textCollection = textBlockItem.Text.Split(' ');
                if (textCollection.Length > 0)
                {
                    // After the loop's first increment, j indexes the word just after the
                    // candidate. The candidate starts as the first two words, or the first word
                    // alone.
                    int j = 1;
                    string currentText = GetWord(0, textCollection);
                    string textWithNextWord = Concat(currentText, j, textCollection);
                    var firstLineIteration = true;
                    while (true)
                    {
                        j += 1;
                        ITextSize textSize = textSizeCalculator.GetTextSize(textWithNextWord, textBlockItem.FontFamily, textBlockItem.FontSize, textBlockItem.IsBold, textBlockItem.IsItalic, textBlockItem.IsUnderline, out int scale);
                        if (firstLineIteration)
                        {
                            firstLineIteration = false;
                            // Row height and spacing are taken from the first measurement of each
                            // block.
                            wrapHelper.UpdateRowParameters(textSize.Height, textSize.LineSpacing);
                        }

                        if (wrapHelper.Width + textSize.Width <= width)
                        {
                            if (j >= textCollection.Length)
                            {
                                wrapHelper.AddInline(textSize.Width, textWithNextWord, textBlockItem.FontFamily, textBlockItem.FontSize, scale, textBlockItem.Foreground, textBlockItem.IsBold, textBlockItem.IsItalic, textBlockItem.IsUnderline);
                                if (blocksLeft == 0)
                                {
                                    wrapHelper.AddRow(textSize.Height, textSize.LineSpacing, width, horizontalAlignment);
                                }
                            }
                            else
                            {
                                // The candidate fits and words remain, so it is accepted and the
                                // next word is appended; for example, "one two" becomes "one two
                                // three".
                                currentText = textWithNextWord.TrimEnd(' ');
                                textWithNextWord = Concat(currentText, j, textCollection);
                            }
                        }
                        else
                        {
                            // The candidate overflowed, so it is retried without its last word.
                            textSize = textSizeCalculator.GetTextSize(currentText, textBlockItem.FontFamily, textBlockItem.FontSize, textBlockItem.IsBold, textBlockItem.IsItalic, textBlockItem.IsUnderline, out scale);
                            if (wrapHelper.Width + textSize.Width <= width)
                            {
                                wrapHelper.AddInline(textSize.Width, currentText, textBlockItem.FontFamily, textBlockItem.FontSize, scale, textBlockItem.Foreground, textBlockItem.IsBold, textBlockItem.IsItalic, textBlockItem.IsUnderline);
                                wrapHelper.AddRow(textSize.Height, textSize.LineSpacing, width, horizontalAlignment);
                                // This places currentText and closes the row. The j-- followed by
                                // j++ restarts from the word that overflowed: with words a b c
                                // where "a b" overflows, the new row begins with b and the
                                // candidate becomes "b c". The continue skips the stop test below.
                                j--;

                                currentText = GetWord(j++, textCollection);
                                textWithNextWord = Concat(currentText, j, textCollection);
                                continue;
                            }
                            else if (!wrapHelper.BlocksEmpty)
                            {
                                // Even currentText fails, but the row already holds pieces, for
                                // example from an earlier block. The row is closed, and with j
                                // stepped back the next pass remeasures the same texts on a fresh
                                // row; the Math.Min clamp keeps the next increment from passing
                                // the word count.
                                wrapHelper.AddRow(textSize.Height, textSize.LineSpacing, width, horizontalAlignment);
                                j = Math.Min(j, textCollection.Length) - 1;
                            }
                            else
                            {
                                // The row is empty and the text alone is still too wide, so it is
                                // cut to a prefix that fits. The prefix starts at one character
                                // and grows while the next character still fits: with 10-unit
                                // characters and width 45, "ABCD" is placed and "EFGH" is retried.
                                string fittingPrefix = $"{currentText[0]}";
                                for (int i = 1; i < currentText.Length; i++)
                                {
                                    textSize = textSizeCalculator.GetTextSize($"{fittingPrefix}{currentText[i]}", textBlockItem.FontFamily, textBlockItem.FontSize, textBlockItem.IsBold, textBlockItem.IsItalic, textBlockItem.IsUnderline, out scale);
                                    if (wrapHelper.Width + textSize.Width > width)
                                    {
                                        textSize = textSizeCalculator.GetTextSize(fittingPrefix, textBlockItem.FontFamily, textBlockItem.FontSize, textBlockItem.IsBold, textBlockItem.IsItalic, textBlockItem.IsUnderline, out scale);
                                        wrapHelper.AddInline(textSize.Width, fittingPrefix, textBlockItem.FontFamily, textBlockItem.FontSize, scale, textBlockItem.Foreground, textBlockItem.IsBold, textBlockItem.IsItalic, textBlockItem.IsUnderline);
                                        break;
                                    }
                                    fittingPrefix = $"{fittingPrefix}{currentText[i]}";
                                }

                                currentText = currentText.Substring(fittingPrefix.Length);
                                // The candidate begins with currentText, so the same prefix is cut
                                // from both. The row is closed on a later pass through the
                                // non-empty-row branch.
                                textWithNextWord = textWithNextWord.Substring(fittingPrefix.Length);
                                j = Math.Min(j, textCollection.Length) - 1;
                            }
                        }

                        // The block stops when the helper's LinesSpacing plus LineSpacing passes
                        // the height, or when all its words are used.
                        if (wrapHelper.LinesSpacing + wrapHelper.LineSpacing > height || j >= textCollection.Length)
                        {
                            break;
                        }
                    }
                }
                // The same height test also drops any remaining blocks.
                if (wrapHelper.LinesSpacing + wrapHelper.LineSpacing > height)
                {
                    break;
                }
            }
            // The vertical offset is set from the full height and the alignment before the rows
            // are returned.
            wrapHelper.SetYGap(height, verticalAlignment);
            return wrapHelper.Rows;
        }

        private string GetWord(int index, string[] words)
        {
            // An index past the end yields an empty string.
            return (index < words.Length) ? words[index].Trim(' ') : String.Empty;
        }

        private string Concat(string text, int index, string[] words)
        {
            // With no word at the index the text is returned unchanged, so the candidate equals
            // currentText.
            return (index < words.Length) ? text + " " + words[index] : text;
        }
    }
}
