using System.Collections.Generic;

namespace Warehouse.Business.Labels
{
    /// <summary>A label to print: its size in millimetres and the elements drawn on it.</summary>
    public class LabelDefinition
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public List<LabelElement> Elements { get; set; } = new List<LabelElement>();
    }

    /// <summary>One element of a label. Positions and sizes are in millimetres, font sizes in points.</summary>
    public class LabelElement
    {
        /// <summary>"", text, field, price, barcode, line, rect, ellipse or image.</summary>
        public string Type { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double StrokeWidth { get; set; }
        public string Text { get; set; }
        public string FontFamily { get; set; }
        public double FontSize { get; set; }
        public string Colour { get; set; }
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool Underline { get; set; }
        /// <summary>left, center or right.</summary>
        public string Align { get; set; }
        /// <summary>top, middle (center) or bottom.</summary>
        public string VAlign { get; set; }
        /// <summary>Degrees.</summary>
        public int Rotation { get; set; }
        public Symbology Symbology { get; set; }
        public bool ShowText { get; set; }
    }

    public enum Symbology
    {
        Code128,
        Code39,
        EAN13,
        EAN8,
        UPCA,
        ITF,
        QR,
        DataMatrix
    }

    /// <summary>Something of a label that the printer could not draw as asked.</summary>
    public class LabelPrintWarning
    {
        public LabelPrintWarning(string code, string message)
        {
            Code = code;
            Message = message;
        }

        public string Code { get; }
        public string Message { get; }

        public override string ToString() => Code + ": " + Message;
    }
}
