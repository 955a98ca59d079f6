/*
 * Checks the rules the form relies on, without any form: the project file's header, row format,
 * escaping and fallback sizes; the sizes, paths and fills of the exported SVG; and how colour
 * names map to hex values. Each test gets its own temporary file, deleted in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Xunit;

namespace TexteVectorielApp.Tests
{
    public sealed class RulesTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test writes to its own temporary
        /// file.
        /// </summary>
        private readonly string _path = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(_path);
        }

        private static LineSpec Line(string text, string color)
        {
            // Builds a line the way the form would, with its fill colour and hex taken from the
            // colour name.
            return new LineSpec { Text = text, FontName = "DejaVu Sans", ColorName = color, FillColor = TextColors.ToColor(color), FillHex = TextColors.ToHex(color) };
        }

        [Fact]
        public void ProjectStore_RoundTripKeepsEscapedTextStyleAndSizes()
        {
            // The text mixes a tab, a newline and backslashes, including a literal backslash-t, to
            // test that escaping and unescaping are exact inverses.
            var saved = new LineSpec { Text = "a\tb\nc\\d\\t", FontName = "DejaVu Sans", Style = FontStyle.Bold | FontStyle.Italic, ColorName = "Jaune fluo", WidthMm = 12.345678f, HeightMm = 7.5f };
            ProjectStore.Save(_path, new[] { saved, new LineSpec() });

            // Four lines in all for two rows; an unescaped newline would add one more.
            Assert.Equal(4, File.ReadAllLines(_path).Length);
            var loaded = ProjectStore.Load(_path);

            Assert.Equal(2, loaded.Count);
            Assert.Equal(saved.Text, loaded[0].Text);
            Assert.Equal(saved.Style, loaded[0].Style);
            Assert.Equal("Jaune fluo", loaded[0].ColorName);
            // Widths are saved rounded, so 12.345678 reads back as 12.3457.
            Assert.Equal(12.3457f, loaded[0].WidthMm);
            Assert.Equal(7.5f, loaded[0].HeightMm);
            Assert.Equal("", loaded[1].Text);
        }

        [Fact]
        public void ProjectStore_RefusesAnotherHeaderOrAnEmptyFile()
        {
            // Only the TVP1 header is accepted; an empty file, with no header at all, is refused
            // too.
            File.WriteAllText(_path, "TVP2\nROW\tA\tArial\tGras\tRouge\t50\t10\n");
            Assert.Equal("Fichier projet invalide.", Assert.Throws<InvalidOperationException>(() => ProjectStore.Load(_path)).Message);
            File.WriteAllText(_path, "");
            Assert.Throws<InvalidOperationException>(() => ProjectStore.Load(_path));
        }

        [Fact]
        public void ProjectStore_SkipsShortRowsAndFallsBackOnBadSizes()
        {
            // The first row has too few fields and is skipped; the second has "large" as its width
            // and an empty height, which fall back to 50 and 10.
            File.WriteAllText(_path, "TVP1\nROW\tcourt\tArial\nROW\tA\tArial\tGras\tRouge\tlarge\t\n");

            var loaded = ProjectStore.Load(_path);

            Assert.Single(loaded);
            Assert.Equal(FontStyle.Bold, loaded[0].Style);
            Assert.Equal(50f, loaded[0].WidthMm);
            Assert.Equal(10f, loaded[0].HeightMm);
        }

        [Fact]
        public void SvgExporter_BlankLinesTakeTheirHeightButOnlyAllBlankIsRefused()
        {
            var blank = Line("   ", "Noir");
            // A line of spaces alone has nothing to draw, so the export is refused.
            Assert.Throws<InvalidOperationException>(() => SvgExporter.BuildSvg(new[] { blank }));

            string svg = SvgExporter.BuildSvg(new[] { blank, Line("SAPEURS", "Bleu") });

            // The blank line still adds its height, so 10 + 10 gives 20 mm, and the width stays at
            // 50.
            Assert.Contains("width=\"50mm\" height=\"20mm\" viewBox=\"0 0 50 20\"", svg);
            Assert.Single(svg.Split(new[] { "<path " }, StringSplitOptions.None), p => p.Contains("fill=\"#005AC8\""));
        }

        [Fact]
        public void SvgExporter_ClosesEveryGlyphContour()
        {
            // Counts "M " against 'Z': both split counts are one more than the number of
            // occurrences, so equal lengths mean each contour opened with M is closed with Z.
            string svg = SvgExporter.BuildSvg(new[] { Line("SAPEURS 08", "Noir") });

            Assert.Equal(svg.Split(new[] { "M " }, StringSplitOptions.None).Length, svg.Split('Z').Length);
        }

        [Fact]
        public void TextColors_NamesIgnoreCaseAndUnknownIsBlack()
        {
            // Names match regardless of case, and an unknown name such as "Vert" gives black.
            Assert.Equal("#DC1414", TextColors.ToHex("rouge"));
            Assert.Equal("#CCFF00", TextColors.ToHex("Jaune fluo"));
            Assert.Equal("#FFFFFF", TextColors.ToHex("Blanc"));
            Assert.Equal("#000000", TextColors.ToHex("Vert"));
        }
    }
}
