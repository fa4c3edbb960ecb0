/*
 * A styled text run placed in a wrapped row; unlike ITextBlock it also carries its measured Width
 * and a font Scale.
 */
namespace Warehouse.Hardware.Labels.Interfaces
{
    public interface ITextInline
    {
        #region Properties
        double Width { get; }
        string Text { get; }
        string FontFamily { get; }
        int FontSize { get; }
        int Scale { get; }
        string Foreground { get; }
        bool IsBold { get; }
        bool IsItalic { get; }
        bool IsUnderline { get; }
        #endregion
    }
}
