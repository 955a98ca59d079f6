/*
 * Drives the real main form through its private grid, buttons and handlers by reflection, checking
 * the line count label, the preview image, the SVG built from the form's rows and a save-then-open
 * round trip. The constructor builds and shows a fresh form for each test, and Dispose disposes
 * it. Type and Pick go through the cell editor as a user would; other tests write cell values
 * directly. Open repeats the form's project-loading steps, so the rows it rebuilds pass through
 * the same AddLineRow path the form uses.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TexteVectorielApp.Tests
{
    // Each test drives the real main form, shown under Xvfb, through its grid and buttons; the jobs
    // behind a file dialog start from the rows the form itself hands over.
    public sealed class MainFormTests : IDisposable
    {
        /// <summary>
        /// A fresh form is built and shown for each test, so no rows or labels carry over between
        /// tests.
        /// </summary>
        private readonly MainForm _form;
        private readonly DataGridView _grid;

        /// <summary>
        /// The form is shown and DoEvents is pumped before the grid is fetched, so the form is on
        /// screen before any test touches it.
        /// </summary>
        public MainFormTests()
        {
            FontBootstrap.EnsureBundledFonts();
            _form = new MainForm();
            _form.Show();
            Application.DoEvents();
            _grid = Field<DataGridView>("_grid");
        }

        public void Dispose()
        {
            _form.Dispose();
        }

        /// <summary>
        /// Reads a private instance field by name; a misspelt name makes GetField return null, and
        /// the call then fails with a NullReferenceException.
        /// </summary>
        private T Field<T>(string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form);
        }

        /// <summary>
        /// Finds a private method, instance or static, by name and invokes it; the _form target is
        /// ignored when the method is static, and arguments must match the parameter types exactly
        /// once boxed.
        /// </summary>
        private object Call(string name, params object[] args)
        {
            return typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(_form, args);
        }

        /// <summary>
        /// The label text the tests compare, in the form "filled / total", e.g. "1 remplie(s) / 10
        /// ligne(s)".
        /// </summary>
        private string Count { get { return Field<Label>("_lblLineCount").Text; } }

        /// <summary>
        /// Null when there is nothing to draw; the tests treat a non-null image as "a preview was
        /// drawn".
        /// </summary>
        private Image Preview { get { return Field<PictureBox>("_previewBox").Image; } }

        private void Click(string button)
        {
            // PerformClick raises the button's Click, so the form's own handler runs.
            Field<Button>(button).PerformClick();
        }

        // Types into the cell's editor as a user does, then commits it as the form's own EndEdit does.
        private void Type(int row, string column, string text)
        {
            _grid.CurrentCell = _grid.Rows[row].Cells[column];
            _grid.BeginEdit(true);
            _grid.EditingControl.Text = text;
            // Marking the cell dirty makes EndEdit push the editor's text into the cell value and
            // through the form's commit handling.
            _grid.NotifyCurrentCellDirty(true);
            _grid.EndEdit();
        }

        /// <summary>
        /// Leaves the combo edit open; the next change of CurrentCell, or an explicit EndEdit,
        /// commits the chosen item.
        /// </summary>
        private void Pick(int row, string column, string item)
        {
            _grid.CurrentCell = _grid.Rows[row].Cells[column];
            _grid.BeginEdit(true);
            ((ComboBox)_grid.EditingControl).SelectedItem = item;
        }

        // The same steps as "Ouvrir projet" after its dialog.
        private void Open(string path)
        {
            var lines = ProjectStore.Load(path);
            // The flag is held true while the rows are rebuilt and cleared before the single
            // UpdateLineCount call at the end.
            var suspend = typeof(MainForm).GetField("_suspendPreview", BindingFlags.NonPublic | BindingFlags.Instance);
            suspend.SetValue(_form, true);
            _grid.Rows.Clear();
            foreach (var l in lines)
                Call("AddLineRow", false, l.Text, l.FontName, Call("StyleToName", l.Style), l.ColorName, (decimal?)(decimal)l.WidthMm, (decimal?)(decimal)l.HeightMm);
            while (_grid.Rows.Count < 10) Call("AddLineRow", false, "", null, null, null, null, null);
            suspend.SetValue(_form, false);
            Call("UpdateLineCount");
        }

        /// <summary>
        /// A new form shows its title, a logo, ten empty rows, a zero count and no preview.
        /// </summary>
        [Fact]
        public void Start_ShowsHeaderAndTenEmptyRows()
        {
            Assert.Equal("Texte Vectoriel — sydeno.fr", _form.Text);
            Assert.NotNull(Field<PictureBox>("_logo").Image);
            Assert.Equal(10, _grid.Rows.Count);
            Assert.Equal("0 remplie(s) / 10 ligne(s)", Count);
            Assert.Null(Preview);
        }

        [Fact]
        public void BundledFonts_StartContinuesWhateverFails()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sydeno", "TexteVectoriel", "fonts");

            // The constructor already ran this once, so the second call must neither throw nor
            // leave the fonts folder missing.
            FontBootstrap.EnsureBundledFonts();

            Assert.True(Directory.Exists(folder));
        }

        [Fact]
        public void EditLine_CommittedTextUpdatesCountAndPreview()
        {
            // A single committed text is enough to count the row as filled and to draw a preview.
            Type(0, "colText", "POMPIERS");

            Assert.Equal("POMPIERS", _grid.Rows[0].Cells["colText"].Value);
            Assert.Equal("1 remplie(s) / 10 ligne(s)", Count);
            Assert.NotNull(Preview);
        }

        [Fact]
        public void EditLine_FirstDropDownsKeepTheirValues()
        {
            Type(0, "colText", "POMPIERS");
            // Each Pick moves CurrentCell, which commits the combo before it; the final EndEdit
            // commits the colour.
            Pick(0, "colFont", "DejaVu Sans");
            Pick(0, "colStyle", "Gras");
            Pick(0, "colColor", "Rouge");
            _grid.EndEdit();

            // GetActiveLines holds only the filled rows, so index 0 is row 0.
            var line = ((List<LineSpec>)Call("GetActiveLines"))[0];
            Assert.Equal("DejaVu Sans", line.FontName);
            Assert.Equal(FontStyle.Bold, line.Style);
            Assert.Equal("#DC1414", line.FillHex);

            // Windows hands one editing ComboBox to every combo column, Mono a new one each time.
            var shared = new ComboBox();
            // The colour column is handled first and the font column second, so the assertion
            // checks that the font pass leaves the shared editor at DrawMode.Normal whatever the
            // colour pass set.
            foreach (var column in new[] { "colColor", "colFont" })
            {
                _grid.CurrentCell = _grid.Rows[0].Cells[column];
                Call("Grid_EditingControlShowing", _grid, new DataGridViewEditingControlShowingEventArgs(shared, _grid.DefaultCellStyle));
            }
            Assert.Equal(DrawMode.Normal, shared.DrawMode);
        }

        [Fact]
        public void SizeCheck_RefusesTextAndOutOfRangeAndReadsBothDecimalMarks()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // Under fr-FR the comma is the decimal mark; the test then checks that a point is also
            // read.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
            try
            {
                Type(0, "colText", "A");
                var status = Field<ToolStripStatusLabel>("_statusLabel");
                // One value that is not a number and two outside the accepted size range; the
                // status text is emptied first so that any message counts as a refusal, and
                // CancelEdit drops the refused value before the next try.
                foreach (var refused in new[] { "abc", "2001", "0,05" })
                {
                    status.Text = "";
                    Type(0, "colWidth", refused);
                    Assert.NotEqual("", status.Text);
                    _grid.CancelEdit();
                }
                Type(0, "colWidth", "12,5");
                Type(0, "colHeight", "12.5");
                var line = ((List<LineSpec>)Call("GetActiveLines"))[0];
                Assert.Equal(12.5f, line.WidthMm);
                Assert.Equal(12.5f, line.HeightMm);
            }
            finally
            {
                // The culture is restored even if an assertion fails, so later tests on this
                // thread parse as before.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void Preview_FitsTheStackedLinesAndEmptiesWithoutText()
        {
            // These rows are appended after the ten empty ones, at indices 10 and 11.
            Call("AddLineRow", false, "SAPEURS", "DejaVu Sans", "Gras", "Rouge", (decimal?)100m, (decimal?)40m);
            Call("AddLineRow", false, "POMPIERS", "DejaVu Sans", "Normal", "Bleu", (decimal?)50m, (decimal?)10m);
            Click("_btnPreview");
            Assert.Equal(new Size(720, 360), Preview.Size);

            // Index 11 is removed before 10 so the first removal does not shift the second; only
            // empty rows remain, and the preview must go back to null.
            _grid.Rows.RemoveAt(11);
            _grid.Rows.RemoveAt(10);
            Click("_btnPreview");
            Assert.Null(Preview);
        }

        [Fact]
        public void GenerateSvg_OnePathPerLineInItsColourAndSizeInMm()
        {
            // Values are written straight into the cells, bypassing the editor; width and height
            // are strings, as the grid stores them.
            _grid.Rows[0].Cells["colText"].Value = "SAPEURS";
            _grid.Rows[0].Cells["colColor"].Value = "Rouge";
            _grid.Rows[2].Cells["colText"].Value = "POMPIERS";
            _grid.Rows[2].Cells["colColor"].Value = "Bleu";
            _grid.Rows[2].Cells["colWidth"].Value = "120";
            _grid.Rows[2].Cells["colHeight"].Value = "20";

            string svg = SvgExporter.BuildSvg((List<LineSpec>)Call("GetActiveLines"));

            // 120 mm is the widest line; 30 mm is row 2's 20 mm plus 10 mm for row 0, which keeps
            // its default size.
            Assert.Contains("width=\"120mm\" height=\"30mm\" viewBox=\"0 0 120 30\"", svg);
            // Empty row 1 gives no path, so two filled rows give exactly two path elements.
            Assert.Equal(2, svg.Split(new[] { "<path " }, StringSplitOptions.None).Length - 1);
            Assert.Contains("fill=\"#DC1414\"", svg);
            Assert.Contains("fill=\"#005AC8\"", svg);
        }

        [Fact]
        public void SaveAndOpen_KeepEveryRowInOrder()
        {
            Type(0, "colText", "SAPEURS");
            // The tab inside the text tests that the field separator is escaped when saved.
            _grid.Rows[3].Cells["colText"].Value = "POMPIERS\tde Paris";
            _grid.Rows[3].Cells["colStyle"].Value = "Gras italique";
            _grid.Rows[3].Cells["colColor"].Value = "Jaune fluo";
            _grid.Rows[3].Cells["colWidth"].Value = "120";
            var path = Path.GetTempFileName();
            try
            {
                ProjectStore.Save(path, (List<LineSpec>)Call("GetAllRowsForSave"));
                var file = File.ReadAllLines(path);
                Assert.Equal("TVP1", file[0]);
                // All ten rows are written, empty ones included, so reopening restores the grid's
                // row positions.
                Assert.Equal(10, Array.FindAll(file, l => l.StartsWith("ROW\t")).Length);
                // The tab is written as a backslash followed by t, so it cannot split the row into
                // extra fields.
                Assert.Contains("ROW\tPOMPIERS\\tde Paris\t", File.ReadAllText(path));

                Open(path);

                Assert.Equal(10, _grid.Rows.Count);
                Assert.Equal("SAPEURS", _grid.Rows[0].Cells["colText"].Value);
                var row = _grid.Rows[3].Cells;
                Assert.Equal("POMPIERS\tde Paris", row["colText"].Value);
                Assert.Equal("Gras italique", row["colStyle"].Value);
                Assert.Equal("Jaune fluo", row["colColor"].Value);
                // The width comes back as a string cell value, so it is parsed before comparing.
                Assert.Equal(120f, float.Parse((string)row["colWidth"].Value));
                Assert.Equal("2 remplie(s) / 10 ligne(s)", Count);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void AddLine_AppendsASelectedDefaultRow()
        {
            // The new row is appended after the ten empty ones and selected, with header "11" and
            // "Normal" style by default.
            Click("_btnAddLine");

            Assert.Equal(11, _grid.Rows.Count);
            Assert.True(_grid.Rows[10].Selected);
            Assert.Equal("11", _grid.Rows[10].HeaderCell.Value);
            Assert.Equal("Normal", _grid.Rows[10].Cells["colStyle"].Value);
            Assert.Equal("0 remplie(s) / 11 ligne(s)", Count);
        }

        [Fact]
        public void RemoveEmpty_KeepsFilledRowsInOrderAndPadsToTen()
        {
            // Two added rows make twelve; "UN" sits in row 4 and "DEUX" in row 11, the last added
            // row.
            Click("_btnAddLine");
            Click("_btnAddLine");
            _grid.Rows[4].Cells["colText"].Value = "UN";
            _grid.Rows[11].Cells["colText"].Value = "DEUX";

            Click("_btnClearEmpty");

            // Filled rows move to the top in their original order, and empty rows pad the grid
            // back to ten.
            Assert.Equal(10, _grid.Rows.Count);
            Assert.Equal("UN", _grid.Rows[0].Cells["colText"].Value);
            Assert.Equal("DEUX", _grid.Rows[1].Cells["colText"].Value);
            Assert.Equal("2 remplie(s) / 10 ligne(s)", Count);
        }

        [Fact]
        public void DeleteRows_CountAndPreviewFollow()
        {
            // Setting the value directly is enough to draw a preview, even before EndEdit.
            _grid.Rows[1].Cells["colText"].Value = "SAPEURS";
            Assert.NotNull(Preview);
            _grid.EndEdit();
            _grid.ClearSelection();
            _grid.Rows[1].Selected = true;

            // ProcessDeleteKey is the grid's own Delete handling for the selected row; the grid is
            // not padded back to ten afterwards, and the headers are renumbered.
            typeof(DataGridView).GetMethod("ProcessDeleteKey", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(_grid, new object[] { Keys.Delete });

            Assert.Equal(9, _grid.Rows.Count);
            Assert.Equal("0 remplie(s) / 9 ligne(s)", Count);
            Assert.Equal("9", _grid.Rows[8].HeaderCell.Value);
            Assert.Null(Preview);
        }
    }
}
