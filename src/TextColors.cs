/*
 * Turns the colour names offered in Names into RGB colours and "#RRGGBB" strings. Names are
 * matched without regard to case; any unmatched name, including "Noir" and null, yields black.
 * Because ToHex is built on ToColor, the two always agree.
 */
using System;
using System.Drawing;

namespace TexteVectorielApp
{
    public static class TextColors
    {
        public static readonly string[] Names =
        {
            "Noir", "Blanc", "Rouge", "Bleu", "Jaune", "Jaune fluo"
        };

        public static Color ToColor(string name)
        {
            if (string.Equals(name, "Blanc", StringComparison.OrdinalIgnoreCase))
                return Color.White;
            if (string.Equals(name, "Rouge", StringComparison.OrdinalIgnoreCase))
                return Color.FromArgb(220, 20, 20);
            if (string.Equals(name, "Bleu", StringComparison.OrdinalIgnoreCase))
                return Color.FromArgb(0, 90, 200);
            if (string.Equals(name, "Jaune", StringComparison.OrdinalIgnoreCase))
                return Color.FromArgb(255, 204, 0);
            if (string.Equals(name, "Jaune fluo", StringComparison.OrdinalIgnoreCase))
                return Color.FromArgb(204, 255, 0);
            return Color.Black;
        }

        public static string ToHex(string name)
        {
            var c = ToColor(name);
            // Each channel is written as two upper-case hex digits, for example "Rouge" gives
            // 220,20,20, which becomes "#DC1414", and "Jaune fluo" gives "#CCFF00".
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);
        }
    }
}
