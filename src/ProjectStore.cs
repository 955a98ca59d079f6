/*
 * Saves and loads a list of LineSpec rows as a UTF-8 text file. The file has a "TVP1" marker line,
 * then a comment line, then one tab-separated ROW line per row holding text, font name, style
 * name, colour name, width and height. Escape and Unescape wrap every text field, so tabs and line
 * breaks inside values cannot split a row or a field. Load rebuilds the rows in file order and
 * passes over lines it cannot use instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;

namespace TexteVectorielApp
{
    public static class ProjectStore
    {
        public static void Save(string path, IList<LineSpec> rows)
        {
            StringBuilder sb = new StringBuilder();
            // Load rejects any file whose first line does not start with this marker.
            sb.AppendLine("TVP1");
            sb.AppendLine("# Projet Texte Vectoriel — studio.example — Jean Martin");
            foreach (LineSpec l in rows)
            {
                sb.Append("ROW\t");
                sb.Append(Escape(l.Text));
                sb.Append('\t');
                sb.Append(Escape(l.FontName));
                sb.Append('\t');
                sb.Append(Escape(StyleName(l.Style)));
                sb.Append('\t');
                sb.Append(Escape(l.ColorName));
                sb.Append('\t');
                // The invariant culture with "0.####" always writes a dot and at most four
                // decimals, so 12.34567 becomes 12.3457 and 50 becomes 50; ParseFloat reads it
                // back with the same culture.
                sb.Append(l.WidthMm.ToString("0.####", CultureInfo.InvariantCulture));
                sb.Append('\t');
                sb.AppendLine(l.HeightMm.ToString("0.####", CultureInfo.InvariantCulture));
            }
            // UTF8Encoding(false) writes the text without a byte order mark.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        public static List<LineSpec> Load(string path)
        {
            List<LineSpec> list = new List<LineSpec>();
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            if (lines.Length == 0 || !lines[0].StartsWith("TVP1", StringComparison.Ordinal))
                throw new InvalidOperationException("Fichier projet invalide.");
            // The loop also visits the marker and comment lines, but the ROW test below skips
            // them.
            foreach (string raw in lines)
            {
                if (!raw.StartsWith("ROW\t", StringComparison.Ordinal))
                    continue;
                // Splitting on tabs is reliable because Escape turned each tab inside a value into
                // a backslash and "t"; fields beyond the seventh are ignored.
                string[] parts = raw.Split('\t');
                if (parts.Length < 7)
                    continue;
                LineSpec l = new LineSpec();
                l.Text = Unescape(parts[1]);
                l.FontName = Unescape(parts[2]);
                l.Style = StyleFrom(Unescape(parts[3]));
                l.ColorName = Unescape(parts[4]);
                // A size that does not parse falls back to 50 for width and 10 for height.
                l.WidthMm = ParseFloat(parts[5], 50f);
                l.HeightMm = ParseFloat(parts[6], 10f);
                list.Add(l);
            }
            return list;
        }

        /// <summary>
        /// Only the four exact combinations of Bold and Italic get their own name; any other flags,
        /// such as Underline or Bold with Underline, are saved as "Normal".
        /// </summary>
        private static string StyleName(FontStyle style)
        {
            if (style == (FontStyle.Bold | FontStyle.Italic))
                return "Gras italique";
            if (style == FontStyle.Bold)
                return "Gras";
            if (style == FontStyle.Italic)
                return "Italique";
            return "Normal";
        }

        /// <summary>
        /// Matching ignores case, and an unknown or empty name gives Regular.
        /// </summary>
        private static FontStyle StyleFrom(string name)
        {
            if (string.Equals(name, "Gras", StringComparison.OrdinalIgnoreCase))
                return FontStyle.Bold;
            if (string.Equals(name, "Italique", StringComparison.OrdinalIgnoreCase))
                return FontStyle.Italic;
            if (string.Equals(name, "Gras italique", StringComparison.OrdinalIgnoreCase))
                return FontStyle.Bold | FontStyle.Italic;
            return FontStyle.Regular;
        }

        private static float ParseFloat(string s, float fallback)
        {
            float v;
            if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return v;
            return fallback;
        }

        private static string Escape(string s)
        {
            // A null value is saved as an empty field, so it loads back as an empty string, not
            // null.
            if (s == null)
                return string.Empty;
            // Backslashes are doubled first so the backslashes added for tab, CR and LF are not
            // doubled again; a tab inside "a<tab>b" is stored as a backslash followed by "t".
            return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        private static string Unescape(string s)
        {
            if (string.IsNullOrEmpty(s))
                return string.Empty;
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A backslash followed by an unknown character yields just that character, and a
                // lone backslash at the very end is kept as is.
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    if (n == 't')
                        sb.Append('\t');
                    else if (n == 'n')
                        sb.Append('\n');
                    else if (n == 'r')
                        sb.Append('\r');
                    else if (n == '\\')
                        sb.Append('\\');
                    else
                        sb.Append(n);
                }
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
