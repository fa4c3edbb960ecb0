/*
 * The measured width, height and line spacing of a piece of text.
 */
namespace Warehouse.Hardware.Labels.Interfaces
{
    public interface ITextSize
    {
        #region Properties
        float Width { get; }
        float Height { get; }
        float LineSpacing { get; }
        #endregion
    }
}
