/*
 * Holds one text line's settings: content, font, millimetre size, style, and its colour as name,
 * Color and hex, defaulting to black.
 */
using System.Drawing;

namespace TexteVectorielApp
{
    public sealed class LineSpec
    {
        public string Text = string.Empty;
        public string FontName = "Arial";
        public float WidthMm = 50.0f;
        public float HeightMm = 10.0f;
        public FontStyle Style;
        public string ColorName = "Noir";
        public Color FillColor = Color.Black;
        public string FillHex = "#000000";
    }
}
