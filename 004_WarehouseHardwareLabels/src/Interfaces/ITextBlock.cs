/*
 * A run of text with one font family, size, colour and style flags.
 */
namespace Warehouse.Hardware.Labels.Interfaces
{
    public interface ITextBlock
    {
        #region Properties
        string Text { get; }
        string FontFamily { get; }
        int FontSize { get; }
        string Foreground { get; }
        bool IsBold { get; }
        bool IsItalic { get; }
        bool IsUnderline { get; }
        #endregion
    }
}
