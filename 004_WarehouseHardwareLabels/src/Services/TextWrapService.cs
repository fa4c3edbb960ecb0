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
            wrapHelper.Reset();
            var num = text.Count();
            foreach (ITextBlock textBlockItem in text)
            {
                num--;
                string[] textCollection = textBlockItem.Text.Split(' ');
                if (textCollection.Length > 0)
                {
                    int j = 1;
                    string text1 = GetValue(0, textCollection);
                    string text2 = Concat(text1, j, textCollection);
                    var firstLineIteration = true;
                    while (true)
                    {
                        j += 1;
                        ITextSize textSize = textSizeCalculator.GetTextSize(text2, textBlockItem.FontFamily, textBlockItem.FontSize, textBlockItem.IsBold, textBlockItem.IsItalic, textBlockItem.IsUnderline, out int scale);
                        if (firstLineIteration)
                        {
                            firstLineIteration = false;
                            wrapHelper.UpdateRowParamemeters(textSize.Height, textSize.LineSpacing);
                        }

                        if (wrapHelper.Width + textSize.Width <= width)
                        {
                            if (j >= textCollection.Length)
                            {
                                wrapHelper.AddInline(textSize.Width, text2, textBlockItem.FontFamily, textBlockItem.FontSize, scale, textBlockItem.Foreground, textBlockItem.IsBold, textBlockItem.IsItalic, textBlockItem.IsUnderline);
                                if (num == 0)
                                {
                                    wrapHelper.AddRow(textSize.Height, textSize.LineSpacing, width, horizontalAlignment);
                                }
                            }
                            else
                            {
                                text1 = text2.TrimEnd(' ');
                                text2 = Concat(text1, j, textCollection);
                            }
                        }
                        else
                        {
                            textSize = textSizeCalculator.GetTextSize(text1, textBlockItem.FontFamily, textBlockItem.FontSize, textBlockItem.IsBold, textBlockItem.IsItalic, textBlockItem.IsUnderline, out scale);
                            if (wrapHelper.Width + textSize.Width <= width)
                            {
                                wrapHelper.AddInline(textSize.Width, text1, textBlockItem.FontFamily, textBlockItem.FontSize, scale, textBlockItem.Foreground, textBlockItem.IsBold, textBlockItem.IsItalic, textBlockItem.IsUnderline);
                                wrapHelper.AddRow(textSize.Height, textSize.LineSpacing, width, horizontalAlignment);
                                j--;

                                text1 = GetValue(j++, textCollection);
                                text2 = Concat(text1, j, textCollection);
                                continue;
                            }
                            else if (!wrapHelper.BlocksEmpty)
                            {
                                wrapHelper.AddRow(textSize.Height, textSize.LineSpacing, width, horizontalAlignment);
                                j = Math.Min(j, textCollection.Length) - 1;
                            }
                            else
                            {
                                string subText2 = $"{text1[0]}";
                                for (int i = 1; i < text1.Length; i++)
                                {
                                    textSize = textSizeCalculator.GetTextSize($"{subText2}{text1[i]}", textBlockItem.FontFamily, textBlockItem.FontSize, textBlockItem.IsBold, textBlockItem.IsItalic, textBlockItem.IsUnderline, out scale);
                                    if (wrapHelper.Width + textSize.Width > width)
                                    {
                                        textSize = textSizeCalculator.GetTextSize(subText2, textBlockItem.FontFamily, textBlockItem.FontSize, textBlockItem.IsBold, textBlockItem.IsItalic, textBlockItem.IsUnderline, out scale);
                                        wrapHelper.AddInline(textSize.Width, subText2, textBlockItem.FontFamily, textBlockItem.FontSize, scale, textBlockItem.Foreground, textBlockItem.IsBold, textBlockItem.IsItalic, textBlockItem.IsUnderline);
                                        break;
                                    }
                                    subText2 = $"{subText2}{text1[i]}";
                                }

                                text1 = text1.Substring(subText2.Length);
                                text2 = text2.Substring(subText2.Length);
                                j = Math.Min(j, textCollection.Length) - 1;
                            }
                        }

                        if (wrapHelper.LinesSpacing + wrapHelper.LineSpacing > height || j >= textCollection.Length)
                        {
                            break;
                        }
                    }
                }
                if (wrapHelper.LinesSpacing + wrapHelper.LineSpacing > height)
                {
                    break;
                }
            }
            wrapHelper.SetYGap(height, verticalAlignment);
            return wrapHelper.Rows;
        }

        private string GetValue(int index, string[] array)
        {
            return (index < array.Length) ? array[index].Trim(' ') : String.Empty;
        }

        private string Concat(string part1, int index, string[] array)
        {
            return (index < array.Length) ? part1 + " " + array[index] : part1;
        }
    }
}
