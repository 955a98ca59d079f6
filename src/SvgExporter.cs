/*
 * Turns LineSpec rows into filled text outlines and outputs them either as SVG markup or as a
 * preview bitmap. BuildSvg and RenderPreview both call BuildColoredPaths. That method converts
 * each line's text to a GraphicsPath, stretches it to the line's width and height in millimetres,
 * centres it horizontally and stacks the lines from the top. Each caller owns the returned paths
 * and disposes them in a finally block, even when output fails. PathToSvgData turns the GDI+ point
 * and type arrays into SVG move, line, cubic and close commands. Numbers are written in invariant
 * culture.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text;

namespace TexteVectorielApp
{
    public static class SvgExporter
    {
        /// <summary>
        /// Pairs an owned outline with its fill, kept as a Color for the bitmap and as hex text for
        /// the SVG; Dispose releases the outline.
        /// </summary>
        private sealed class ColoredPath : IDisposable
        {
            public GraphicsPath Path;
            public Color Fill;
            public string Hex;

            public void Dispose()
            {
                if (Path != null)
                    Path.Dispose();
            }
        }

        public static string BuildSvg(IList<LineSpec> lines)
        {
            float totalW;
            float totalH;
            List<ColoredPath> paths = BuildColoredPaths(lines, out totalW, out totalH);
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                sb.AppendLine("<!-- Généré par Texte Vectoriel — studio.example — Auteur : Jean Martin -->");
                // The size in millimetres and the viewBox use the same numbers, so one user unit
                // is one millimetre; totals of 80 by 25 give width="80mm" and viewBox="0 0 80 25".
                sb.AppendFormat(CultureInfo.InvariantCulture,
                    "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{0}mm\" height=\"{1}mm\" viewBox=\"0 0 {0} {1}\">\n",
                    Fmt(totalW), Fmt(totalH));
                sb.AppendLine("  <title>Texte vectoriel — studio.example</title>");
                foreach (ColoredPath cp in paths)
                {
                    string d = PathToSvgData(cp.Path);
                    if (string.IsNullOrEmpty(d))
                        continue;
                    // evenodd matches the alternate fill mode a new GraphicsPath uses by default,
                    // so inner contours such as the hole of an O stay unfilled.
                    sb.AppendFormat(CultureInfo.InvariantCulture,
                        "  <path d=\"{0}\" fill=\"{1}\" fill-rule=\"evenodd\"/>\n",
                        d, cp.Hex);
                }
                sb.AppendLine("</svg>");
                return sb.ToString();
            }
            finally
            {
                foreach (ColoredPath cp in paths)
                    cp.Dispose();
            }
        }

        public static Bitmap RenderPreview(IList<LineSpec> lines, int maxPixels)
        {
            float totalW;
            float totalH;
            List<ColoredPath> paths = BuildColoredPaths(lines, out totalW, out totalH);
            try
            {
                // This gives pixels per millimetre, chosen so the longer side equals maxPixels: 80
                // by 25 mm at 400 gives a scale of 5 and a 400 by 125 bitmap. Both totals are at
                // least 0.1, so the divisor is never zero.
                float scale = maxPixels / Math.Max(totalW, totalH);
                // Math.Max keeps each side at least one pixel.
                int wpx = Math.Max(1, (int)Math.Ceiling(totalW * scale));
                int hpx = Math.Max(1, (int)Math.Ceiling(totalH * scale));
                Bitmap bmp = new Bitmap(wpx, hpx);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    using (Pen border = new Pen(Color.FromArgb(210, 210, 218), 1f))
                        g.DrawRectangle(border, 0, 0, wpx - 1, hpx - 1);
                    float y = 0f;
                    using (Pen guide = new Pen(Color.FromArgb(230, 232, 238), 1f))
                    {
                        foreach (LineSpec line in lines)
                        {
                            // The guide boxes use the same centring and stacking as
                            // BuildColoredPaths, so each outline fills its own box.
                            float x = (totalW - line.WidthMm) / 2f;
                            g.DrawRectangle(guide, x * scale, y * scale, line.WidthMm * scale, line.HeightMm * scale);
                            y += line.HeightMm;
                        }
                    }
                    // Outlines are drawn after the guides so the text stays on top.
                    foreach (ColoredPath cp in paths)
                    {
                        // The clone is scaled, which leaves the millimetre outline unchanged.
                        using (GraphicsPath scaled = (GraphicsPath)cp.Path.Clone())
                        using (Matrix m = new Matrix())
                        using (SolidBrush br = new SolidBrush(cp.Fill))
                        {
                            m.Scale(scale, scale);
                            scaled.Transform(m);
                            g.FillPath(br, scaled);
                        }
                    }
                }
                return bmp;
            }
            finally
            {
                foreach (ColoredPath cp in paths)
                    cp.Dispose();
            }
        }

        /// <summary>
        /// Computes the drawing size as the widest line by the sum of all heights: widths 60 and 80
        /// with heights 10 and 15 give 80 by 25.
        /// </summary>
        private static List<ColoredPath> BuildColoredPaths(IList<LineSpec> lines, out float totalW, out float totalH)
        {
            totalW = 0f;
            totalH = 0f;
            foreach (LineSpec l in lines)
            {
                if (l.WidthMm > totalW)
                    totalW = l.WidthMm;
                totalH += l.HeightMm;
            }
            // The lower bound keeps both totals positive for the SVG size and the preview scale.
            if (totalW < 0.1f) totalW = 0.1f;
            if (totalH < 0.1f) totalH = 0.1f;

            List<ColoredPath> built = new List<ColoredPath>();
            float yOffset = 0f;
            foreach (LineSpec line in lines)
            {
                // A font that cannot be loaded throws here; the paths already built are released
                // before the error goes on to the caller.
                GraphicsPath rawPath;
                try { rawPath = BuildSingleLinePath(line); }
                catch { foreach (ColoredPath cp in built) cp.Dispose(); throw; }
                using (GraphicsPath raw = rawPath)
                {
                    RectangleF bounds = raw.GetBounds();
                    // A line whose text gives no visible outline, such as blank text, adds no path
                    // but still takes up its height through yOffset.
                    if (bounds.Width > 0.001f && bounds.Height > 0.001f)
                    {
                        // Each axis is stretched separately and the aspect ratio is not kept: 400
                        // by 80 bounds on an 80 by 10 mm line give sx 0.2 and sy 0.125.
                        float sx = line.WidthMm / bounds.Width;
                        float sy = line.HeightMm / bounds.Height;
                        // Translate followed by a prepended Scale applies the scale first, so the
                        // bounds' left edge is moved to the centring offset. With bounds.X 5, sx
                        // 0.2 and a full-width line, tx is -1, and x = 5 maps to 0.
                        float tx = (totalW - line.WidthMm) / 2f - bounds.X * sx;
                        float ty = yOffset - bounds.Y * sy;
                        GraphicsPath fit = (GraphicsPath)raw.Clone();
                        using (Matrix m = new Matrix())
                        {
                            m.Translate(tx, ty);
                            m.Scale(sx, sy);
                            fit.Transform(m);
                        }
                        built.Add(new ColoredPath { Path = fit, Fill = line.FillColor, Hex = line.FillHex });
                    }
                }
                yOffset += line.HeightMm;
            }
            // This throws for an empty list, or when no line produced a visible outline.
            if (built.Count == 0)
                throw new InvalidOperationException("Impossible de vectoriser le texte avec les polices choisies.");
            return built;
        }

        /// <summary>
        /// Builds the outline at an em size of 100; the exact size does not matter because
        /// BuildColoredPaths rescales to the bounds. An unknown font name makes the FontFamily
        /// constructor throw. A missing style falls back to Regular, then Bold, then Italic.
        /// </summary>
        private static GraphicsPath BuildSingleLinePath(LineSpec line)
        {
            FontFamily family = new FontFamily(line.FontName);
            FontStyle style = line.Style;
            if (!family.IsStyleAvailable(style))
            {
                if (family.IsStyleAvailable(FontStyle.Regular))
                    style = FontStyle.Regular;
                else if (family.IsStyleAvailable(FontStyle.Bold))
                    style = FontStyle.Bold;
                else if (family.IsStyleAvailable(FontStyle.Italic))
                    style = FontStyle.Italic;
                else
                    style = FontStyle.Regular;
            }
            GraphicsPath path = new GraphicsPath();
            StringFormat format = new StringFormat(StringFormat.GenericTypographic);
            format.Alignment = StringAlignment.Near;
            format.LineAlignment = StringAlignment.Near;
            format.FormatFlags = StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoClip;
            path.AddString(line.Text, family, (int)style, 100f, new PointF(0f, 0f), format);
            format.Dispose();
            family.Dispose();
            return path;
        }

        /// <summary>
        /// GDI+ stores each cubic segment as three Bezier points after the current point: two
        /// control points, then the end point. A segment with fewer than three points left ends the
        /// walk.
        /// </summary>
        private static string PathToSvgData(GraphicsPath path)
        {
            PointF[] pts = path.PathPoints;
            byte[] types = path.PathTypes;
            StringBuilder sb = new StringBuilder(pts.Length * 24);
            int i = 0;
            while (i < pts.Length)
            {
                byte typeFull = types[i];
                // Other flag bits, such as the dash and marker marks, are ignored.
                var type = (PathPointType)(typeFull & (byte)PathPointType.PathTypeMask);
                bool close = (typeFull & (byte)PathPointType.CloseSubpath) != 0;
                if (type == PathPointType.Start)
                {
                    AppendPoint(sb, "M", pts[i]);
                    i++;
                }
                else if (type == PathPointType.Line)
                {
                    AppendPoint(sb, "L", pts[i]);
                    i++;
                }
                else if (type == PathPointType.Bezier)
                {
                    if (i + 2 >= pts.Length)
                        break;
                    sb.Append('C');
                    AppendCoords(sb, pts[i]);
                    AppendCoords(sb, pts[i + 1]);
                    AppendCoords(sb, pts[i + 2]);
                    // A subpath that ends on a curve carries its close mark on the curve's last point.
                    close = (types[i + 2] & (byte)PathPointType.CloseSubpath) != 0;
                    i += 3;
                }
                else
                    i++;
                if (close)
                    sb.Append("Z ");
            }
            // Trim removes the space left after the last command.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Writes a command such as "M 1.5 2 " with a trailing space, so the next command is
        /// separated.
        /// </summary>
        private static void AppendPoint(StringBuilder sb, string cmd, PointF p)
        {
            sb.Append(cmd);
            sb.Append(' ');
            sb.Append(Fmt(p.X));
            sb.Append(' ');
            sb.Append(Fmt(p.Y));
            sb.Append(' ');
        }

        /// <summary>
        /// No space follows the last number, which SVG path syntax allows before the next command
        /// letter.
        /// </summary>
        private static void AppendCoords(StringBuilder sb, PointF p)
        {
            sb.Append(' ');
            sb.Append(Fmt(p.X));
            sb.Append(' ');
            sb.Append(Fmt(p.Y));
        }

        private static string Fmt(float v)
        {
            // This uses the same four-decimal invariant format as the project file.
            return v.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }
}
