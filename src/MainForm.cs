/*
 * Builds a window whose grid rows each describe one line of text (text, font family, style, colour
 * name, width and height in millimetres) and turns the rows that hold text into one SVG file and a
 * bitmap preview through SvgExporter. Grid edits, row additions and row removals all lead to
 * UpdateLineCount and RefreshPreview, which read the grid through GetActiveLines. The shared
 * _suspendPreview flag lets bulk work (seeding, opening a project, clearing empty rows) hold back
 * those refreshes and run them once at the end. Projects go to and from ProjectStore with every
 * row, blank ones included, while the preview and the SVG use only non-blank rows. Colour cells
 * and the colour drop-down are owner-drawn with a swatch whose size is fixed once from the screen
 * DPI.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace TexteVectorielApp
{
    /// <summary>
    /// Everything runs on the UI thread, and the grid is the only store of line data: every read
    /// goes back to the cells, with EndEdit called first.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Filled once in the constructor before BuildUi, because BuildGrid copies this list into
        /// the font column's items. Later changes would not reach the column.
        /// </summary>
        private readonly List<string> _fontNames = new List<string>();
        /// <summary>
        /// Side of the colour swatch in pixels. It also sets the grid row height (swatch + 10, at
        /// least 28) and the drop-down item height (swatch + 6, at least 22).
        /// </summary>
        private readonly int _swatchPx;

        private PictureBox _logo;
        private Label _lblAuthor;
        private DataGridView _grid;
        private Label _lblLineCount;
        private Button _btnGenerate;
        private Button _btnPreview;
        private Button _btnAddLine;
        private Button _btnClearEmpty;
        private Button _btnSaveProject;
        private Button _btnOpenProject;
        private PictureBox _previewBox;
        private ToolStripStatusLabel _statusLabel;
        /// <summary>
        /// Besides holding back bulk refreshes, the CellValueChanged handler sets this flag around
        /// its own refresh to block re-entry.
        /// </summary>
        private bool _suspendPreview;
        /// <summary>
        /// Null until a project is first saved or opened. The dialogs then use it for their default
        /// file name and starting folder.
        /// </summary>
        private string _projectPath;

        public MainForm()
        {
            // ~0,5 cm visible pour la pastille couleur (en plus du texte)
            using (var g = CreateGraphics())
                _swatchPx = Math.Max(14, (int)Math.Round(0.5 / 2.54 * g.DpiX)); // 0,5 cm

            Text = "Texte Vectoriel — sydeno.fr";
            Width = 1320;
            Height = 860;
            MinimumSize = new Size(1080, 700);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(245, 246, 248);
            Font = new Font("Segoe UI", 9.5F);

            // The order matters: the font list must exist before BuildUi fills the font column,
            // and the sample rows need the grid that BuildUi creates.
            TrySetIcon();
            LoadFontList();
            // Mono creates the BindingContext on first use, rebinding the grid and blanking the
            // first drop-down being edited; creating it before the grid avoids that.
            BindingContext = new BindingContext();
            BuildUi();
            // Seeding runs with previews held back, so the first preview is drawn by the Shown
            // handler below.
            SeedSampleRows();
            UpdateLineCount();

            Shown += (s, e) => RefreshPreview();
        }

        /// <summary>
        /// Tries each manifest resource name in turn and returns the first one found, or null if
        /// none exists. The caller owns the returned bitmap.
        /// </summary>
        private static Image LoadEmbeddedImage(params string[] resourceNames)
        {
            var asm = Assembly.GetExecutingAssembly();
            foreach (var name in resourceNames)
            {
                using (var stream = asm.GetManifestResourceStream(name))
                {
                    if (stream == null) continue;
                    // GDI+ needs the source stream for the whole life of an image made with
                    // FromStream. Copying into a new Bitmap lets the stream be disposed here.
                    using (var img = Image.FromStream(stream))
                        return new Bitmap(img);
                }
            }
            return null;
        }

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Any failure is swallowed, so a missing or unreadable resource leaves the default form
        /// icon in place.
        /// </summary>
        private void TrySetIcon()
        {
            try
            {
                using (var icon = LoadEmbeddedImage("icon.png", "app.ico"))
                {
                    if (icon != null)
                    {
                        // GetHicon creates an unmanaged icon handle that Icon.FromHandle does not
                        // take ownership of, so the form keeps a copy and the handle is destroyed.
                        using (var bmp = new Bitmap(icon))
                        {
                            var hIcon = bmp.GetHicon();
                            using (var fromHandle = Icon.FromHandle(hIcon))
                                Icon = (Icon)fromHandle.Clone();
                            DestroyIcon(hIcon);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Lists installed families, makes sure the two preferred names are present, sorts
        /// case-insensitively and then moves the preferred names to the front. Example: after
        /// sorting, [Arial, JasmineUPC, Verdana] becomes [Verdana, Arial, JasmineUPC] after the
        /// first promotion, then [JasmineUPC, Verdana, Arial].
        /// </summary>
        private void LoadFontList()
        {
            using (var col = new InstalledFontCollection())
            {
                foreach (var family in col.Families)
                    _fontNames.Add(family.Name);
            }
            EnsureListed("JasmineUPC");
            EnsureListed("Verdana");
            _fontNames.Sort(StringComparer.CurrentCultureIgnoreCase);
            // Verdana is promoted before JasmineUPC so that JasmineUPC ends up first and Verdana
            // second.
            PromoteToTop("Verdana");
            PromoteToTop("JasmineUPC");
            if (_fontNames.Count == 0) _fontNames.Add("Arial");
        }

        /// <summary>
        /// Skips a name already present under any casing. If the family can be built, its own Name
        /// spelling is added; if construction throws, the requested spelling is added so the name
        /// still appears in the drop-down.
        /// </summary>
        private void EnsureListed(string family)
        {
            if (string.IsNullOrEmpty(family)) return;
            foreach (var f in _fontNames)
                if (string.Equals(f, family, StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                using (var ff = new FontFamily(family))
                    _fontNames.Add(ff.Name);
            }
            catch { _fontNames.Add(family); }
        }

        /// <summary>
        /// Moves the first case-insensitive match to index 0. Nothing happens when the name is
        /// absent (index -1) or already first (index 0).
        /// </summary>
        private void PromoteToTop(string family)
        {
            int idx = _fontNames.FindIndex(f => string.Equals(f, family, StringComparison.OrdinalIgnoreCase));
            if (idx <= 0) return;
            var name = _fontNames[idx];
            _fontNames.RemoveAt(idx);
            _fontNames.Insert(0, name);
        }

        /// <summary>
        /// Builds the header, the title bar, the grid with its button row on the left, the preview
        /// panel on the right and the status strip, and wires the buttons to their handlers.
        /// </summary>
        private void BuildUi()
        {
            var header = new Panel { Dock = DockStyle.Top, Height = 150, BackColor = Color.White };
            _logo = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(700, 120),
                Location = new Point(16, 12),
                BackColor = Color.White,
                Image = LoadEmbeddedImage("logo-header.png", "logo-ui.png")
            };
            _lblAuthor = new Label
            {
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleRight,
                Text = "Auteur : Paul Martin\nsydeno.fr",
                Font = new Font("Segoe UI", 11F),
                ForeColor = Color.FromArgb(40, 40, 45),
                Size = new Size(280, 80),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            header.Controls.Add(_logo);
            header.Controls.Add(_lblAuthor);
            // Keeps the author label 20 px from the header's right edge. The position is also set
            // once straight away, since the handler only runs on later size changes.
            header.Resize += (s, e) => _lblAuthor.Location = new Point(header.ClientSize.Width - _lblAuthor.Width - 20, 35);
            _lblAuthor.Location = new Point(header.ClientSize.Width - _lblAuthor.Width - 20, 35);

            var bar = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Color.FromArgb(28, 32, 40) };
            bar.Controls.Add(new Label
            {
                Text = "Paramètres par ligne → un seul fichier SVG (polices vectorisées en tracés)",
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 11F),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(16, 0, 0, 0)
            });

            var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 8, 16, 8) };

            var left = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, 10, 0) };
            var gridHeader = new Panel { Dock = DockStyle.Top, Height = 52 };
            var lblGrid = new Label
            {
                Text = "Lignes — chaque ligne a sa police, couleur et cotes",
                AutoSize = true,
                Location = new Point(0, 2),
                Font = new Font("Segoe UI Semibold", 9.5F)
            };
            var lblHint = new Label
            {
                Text = "Polices de base pour les pompiers — Verdana gras, Arial, Arial gras, Arial Black gras, ou Jasmine UPC gras, à voir suivant ce que vous souhaitez.",
                AutoSize = false,
                Location = new Point(0, 24),
                Height = 24,
                ForeColor = Color.FromArgb(90, 90, 100),
                Font = new Font("Segoe UI", 8.5F)
            };
            _lblLineCount = new Label
            {
                Text = "0 ligne(s)",
                AutoSize = true,
                ForeColor = Color.FromArgb(90, 90, 100)
            };
            gridHeader.Controls.Add(lblGrid);
            gridHeader.Controls.Add(lblHint);
            gridHeader.Controls.Add(_lblLineCount);
            // Keeps the line count right-aligned and stretches the hint label across the header,
            // never narrower than 100 px.
            gridHeader.Resize += (s, e) =>
            {
                _lblLineCount.Location = new Point(gridHeader.ClientSize.Width - _lblLineCount.Width, 2);
                lblHint.Width = Math.Max(100, gridHeader.ClientSize.Width - 8);
            };

            _grid = BuildGrid();
            _grid.Dock = DockStyle.Fill;

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 48,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(0, 8, 0, 0),
                WrapContents = false
            };

            _btnGenerate = MakeButton("Générer le SVG", 160, Color.FromArgb(196, 48, 43));
            _btnGenerate.Click += BtnGenerate_Click;
            _btnSaveProject = MakeButton("Sauvegarder", 130, Color.FromArgb(0, 120, 90));
            _btnSaveProject.Click += BtnSaveProject_Click;
            _btnOpenProject = MakeButton("Ouvrir projet", 130, Color.FromArgb(0, 90, 140));
            _btnOpenProject.Click += BtnOpenProject_Click;
            _btnPreview = MakeButton("Aperçu", 100, Color.FromArgb(28, 32, 40));
            _btnPreview.Click += (s, e) => RefreshPreview();
            _btnAddLine = MakeButton("Ajouter ligne", 130, Color.FromArgb(55, 65, 80));
            _btnAddLine.Click += (s, e) => AddLineRow(true);
            _btnClearEmpty = MakeButton("Retirer vides", 120, Color.FromArgb(55, 65, 80));
            _btnClearEmpty.Click += (s, e) => ClearEmptyRows();

            buttons.Controls.Add(_btnGenerate);
            buttons.Controls.Add(_btnSaveProject);
            buttons.Controls.Add(_btnOpenProject);
            buttons.Controls.Add(_btnPreview);
            buttons.Controls.Add(_btnAddLine);
            buttons.Controls.Add(_btnClearEmpty);

            // Docking runs from the last-added control back to the first, so gridHeader takes the
            // top, buttons the bottom, and the grid fills the space left between them.
            left.Controls.Add(_grid);
            left.Controls.Add(buttons);
            left.Controls.Add(gridHeader);

            var right = new Panel
            {
                Dock = DockStyle.Right,
                Width = 380,
                BackColor = Color.White,
                Padding = new Padding(12),
                BorderStyle = BorderStyle.FixedSingle
            };
            var previewLabel = new Label
            {
                Text = "Aperçu du fichier unique",
                Dock = DockStyle.Top,
                Height = 24,
                Font = new Font("Segoe UI Semibold", 9.5F)
            };
            right.Controls.Add(previewLabel);
            _previewBox = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.FromArgb(250, 250, 252)
            };
            right.Controls.Add(_previewBox);

            content.Controls.Add(left);
            content.Controls.Add(right);

            var status = new StatusStrip();
            _statusLabel = new ToolStripStatusLabel("Sauvegardez votre travail pour le reprendre plus tard. SVG : pour_sydeno_fr.svg");
            status.Items.Add(_statusLabel);

            // Because of the same reverse docking order, the status strip is placed at the bottom
            // first, then the header on top, the title bar beneath it, and content fills the rest.
            Controls.Add(content);
            Controls.Add(bar);
            Controls.Add(header);
            Controls.Add(status);
        }

        /// <summary>
        /// Builds the six columns; the cell code reads them by these Name strings. Rows are only
        /// added through AddLineRow, since the user cannot add rows directly.
        /// </summary>
        private DataGridView BuildGrid()
        {
            var grid = new DataGridView
            {
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = true,
                AllowUserToResizeRows = false,
                RowHeadersVisible = true,
                RowHeadersWidth = 55,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 32,
                RowTemplate = { Height = Math.Max(28, _swatchPx + 10) },
                EnableHeadersVisualStyles = false,
                EditMode = DataGridViewEditMode.EditOnEnter
            };
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(28, 32, 40);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 9F);
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(220, 230, 245);
            grid.DefaultCellStyle.SelectionForeColor = Color.Black;

            var colText = new DataGridViewTextBoxColumn
            {
                Name = "colText",
                HeaderText = "Texte",
                FillWeight = 30,
                MaxInputLength = 500
            };
            var colFont = new DataGridViewComboBoxColumn
            {
                Name = "colFont",
                HeaderText = "Police",
                FillWeight = 17,
                FlatStyle = FlatStyle.Flat,
                DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton
            };
            colFont.Items.AddRange(_fontNames.ToArray());
            var colStyle = new DataGridViewComboBoxColumn
            {
                Name = "colStyle",
                HeaderText = "Style",
                FillWeight = 11,
                FlatStyle = FlatStyle.Flat,
                DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton
            };
            colStyle.Items.AddRange(new object[] { "Normal", "Gras", "Italique", "Gras italique" });
            var colColor = new DataGridViewComboBoxColumn
            {
                Name = "colColor",
                HeaderText = "Couleur",
                FillWeight = 16,
                FlatStyle = FlatStyle.Flat,
                DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton
            };
            // Colour cells hold the colour names; TextColors turns a name into a Color for
            // painting and into a hex string for export.
            colColor.Items.AddRange(TextColors.Names);
            var colW = new DataGridViewTextBoxColumn { Name = "colWidth", HeaderText = "Largeur mm", FillWeight = 10 };
            var colH = new DataGridViewTextBoxColumn { Name = "colHeight", HeaderText = "Hauteur mm", FillWeight = 10 };

            grid.Columns.AddRange(new DataGridViewColumn[] { colText, colFont, colStyle, colColor, colW, colH });
            grid.CellPainting += Grid_CellPainting;
            grid.EditingControlShowing += Grid_EditingControlShowing;

            // _suspendPreview stops a redraw for every row during bulk loads; callers that set it
            // must call UpdateLineCount and RefreshPreview themselves once done. RowIndex -1 is
            // the header row.
            // Mono's EndEdit commits the cell again while it is still being edited, which raises
            // this event again from GetActiveLines; suspending previews meanwhile stops that loop.
            grid.CellValueChanged += (s, e) => { if (!_suspendPreview && e.RowIndex >= 0) { _suspendPreview = true; UpdateLineCount(); RefreshPreview(); _suspendPreview = false; } };
            // A combo selection is committed at once, so CellValueChanged and the preview follow
            // each pick without leaving the cell. Text cells commit only when editing ends.
            grid.CurrentCellDirtyStateChanged += (s, e) =>
            {
                if (grid.IsCurrentCellDirty && grid.CurrentCell is DataGridViewComboBoxCell)
                    grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            grid.UserDeletedRow += (s, e) => { UpdateLineCount(); RefreshPreview(); };
            // Header numbers follow row positions, so any insertion or removal shifts them and all
            // rows are numbered again.
            grid.RowsAdded += (s, e) => RenumberRows();
            // Mono's Delete key removes rows without raising UserDeletedRow.
            grid.RowsRemoved += (s, e) => { RenumberRows(); if (!_suspendPreview) { UpdateLineCount(); RefreshPreview(); } };
            // A cell value that is not among its combo column's items (for example a font name
            // from a loaded project that is not in the list) raises DataError. Here it is ignored
            // instead of thrown.
            grid.DataError += (s, e) => e.ThrowException = false;
            grid.CellValidating += Grid_CellValidating;

            return grid;
        }

        /// <summary>
        /// Replaces the default painting of colour cells only; header cells (index -1) and other
        /// columns keep normal painting.
        /// </summary>
        private void Grid_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (_grid.Columns[e.ColumnIndex].Name != "colColor") return;

            // Setting Handled stops the grid from also drawing the combo text over this custom
            // drawing. Passing true to PaintBackground keeps the selection highlight.
            e.Handled = true;
            e.PaintBackground(e.ClipBounds, true);

            var name = Convert.ToString(e.FormattedValue) ?? "Noir";
            var color = TextColors.ToColor(name);
            var r = e.CellBounds;
            // The swatch keeps at least 4 px above and below. Example: a 29 px row with a 19 px
            // swatch gives sq = min(19, 21) = 19, centred 5 px below the cell top.
            int sq = Math.Min(_swatchPx, r.Height - 8);
            int x = r.Left + 6;
            int y = r.Top + (r.Height - sq) / 2;

            using (var b = new SolidBrush(color))
            using (var p = new Pen(Color.FromArgb(80, 80, 90)))
            {
                e.Graphics.FillRectangle(b, x, y, sq, sq);
                e.Graphics.DrawRectangle(p, x, y, sq, sq);
            }

            TextRenderer.DrawText(e.Graphics, name, e.CellStyle.Font,
                new Rectangle(x + sq + 8, r.Top, r.Width - sq - 14, r.Height),
                e.CellStyle.ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

            // Only draw border and focus, skip the ComboBox chrome and arrow
            e.Paint(e.ClipBounds, DataGridViewPaintParts.Border | DataGridViewPaintParts.Focus);
        }

        /// <summary>
        /// The editing ComboBox currently hooked for swatch drawing, or null when no colour cell is
        /// being edited.
        /// </summary>
        private ComboBox _colorEditCombo;

        private void Grid_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            // The grid reuses one editing ComboBox across all combo columns; the owner-draw
            // handler is unhooked and normal drawing restored here so font and style lists are
            // neither drawn as colour swatches nor left blank.
            if (_colorEditCombo != null)
            {
                _colorEditCombo.DrawItem -= ColorCombo_DrawItem;
                _colorEditCombo.DrawMode = DrawMode.Normal;
                _colorEditCombo = null;
            }
            // Only the colour column gets owner drawing; for other combo columns the normal
            // drawing restored above stays.
            if (_grid.CurrentCell == null || _grid.Columns[_grid.CurrentCell.ColumnIndex].Name != "colColor")
                return;

            if (e.Control is ComboBox combo)
            {
                _colorEditCombo = combo;
                combo.DrawMode = DrawMode.OwnerDrawFixed;
                // Items are made tall enough for the swatch: with a 19 px swatch, max(25, 22) = 25
                // px.
                combo.ItemHeight = Math.Max(_swatchPx + 6, 22);
                // Removing the handler before adding it keeps at most one subscription, even if
                // the same control is handed back for the colour column again.
                combo.DrawItem -= ColorCombo_DrawItem;
                combo.DrawItem += ColorCombo_DrawItem;
            }
        }

        /// <summary>
        /// Draws one drop-down item as a swatch followed by its name, the same layout as the cell
        /// painting but with 3 px of vertical margin.
        /// </summary>
        private void ColorCombo_DrawItem(object sender, DrawItemEventArgs e)
        {
            e.DrawBackground();
            // Index is -1 when there is no item to draw; only the background is painted then.
            if (e.Index < 0) return;

            var name = Convert.ToString((sender as ComboBox).Items[e.Index]) ?? "Noir";
            var color = TextColors.ToColor(name);
            int sq = Math.Min(_swatchPx, e.Bounds.Height - 6);
            int x = e.Bounds.Left + 4;
            int y = e.Bounds.Top + (e.Bounds.Height - sq) / 2;

            using (var b = new SolidBrush(color))
            using (var p = new Pen(Color.FromArgb(80, 80, 90)))
            {
                e.Graphics.FillRectangle(b, x, y, sq, sq);
                e.Graphics.DrawRectangle(p, x, y, sq, sq);
            }

            TextRenderer.DrawText(e.Graphics, name, e.Font,
                new Rectangle(x + sq + 8, e.Bounds.Top, e.Bounds.Width - sq - 12, e.Bounds.Height),
                e.ForeColor, TextFormatFlags.VerticalCenter);
            e.DrawFocusRectangle();
        }

        /// <summary>
        /// Checks the two millimetre columns when a cell is left. A value must parse as a number in
        /// the current culture or, failing that, the invariant culture, and must lie between 0.1
        /// and 2000. Cancelling keeps the focus in the cell.
        /// </summary>
        private void Grid_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            var name = _grid.Columns[e.ColumnIndex].Name;
            if (name != "colWidth" && name != "colHeight") return;
            // An empty cell parses in neither culture, so a blank dimension cannot be left until
            // it holds a number.
            var text = Convert.ToString(e.FormattedValue);
            decimal d;
            if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out d) &&
                !decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out d))
            {
                e.Cancel = true;
                _statusLabel.Text = "Entrez une valeur numérique en mm.";
                return;
            }

            // Example: "2500" parses but is above 2000, so it is refused with the range message in
            // the status bar.
            if (d < 0.1m || d > 2000) { e.Cancel = true; _statusLabel.Text = "Cote entre 0,1 et 2000 mm."; }
        }

        /// <summary>
        /// Shared look for the action buttons: white text on the given colour, flat style with no
        /// border, 34 px high, 8 px gap to the right.
        /// </summary>
        private static Button MakeButton(string text, int width, Color back)
        {
            var button = new Button
            {
                Text = text,
                Width = width,
                Height = 34,
                BackColor = back,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Semibold", 9.5F),
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 0, 8, 0)
            };
            button.FlatAppearance.BorderSize = 0;
            return button;
        }

        /// <summary>
        /// Starts the grid with ten blank rows that use the defaults. The flag holds back the
        /// grid-event refreshes while they are added.
        /// </summary>
        private void SeedSampleRows()
        {
            _suspendPreview = true;
            for (int i = 0; i < 10; i++)
            {
                AddLineRow(false);
            }
            _suspendPreview = false;
            RenumberRows();
        }

        /// <summary>
        /// Appends one row, with defaults for any value not given: preferred font, Normal style,
        /// Noir colour, 50 × 10 mm. The grid is capped at 5000 rows, and past the cap only a
        /// message is shown.
        /// </summary>
        private void AddLineRow(bool focus, string text = "", string font = null, string style = null,
            string color = null, decimal? width = null, decimal? height = null)
        {
            if (_grid.Rows.Count >= 5000)
            {
                MessageBox.Show(this, "Limite de sécurité atteinte (trop de lignes).", "Limite",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var fontName = font ?? PreferFont("Arial");
            var styleName = style ?? "Normal";
            var colorName = color ?? "Noir";
            var w = width ?? 50m;
            var h = height ?? 10m;
            // Sizes are stored as text in the current culture with at most two decimals, so 50m
            // becomes "50" and 12.5m becomes "12,5" where the comma is the decimal separator;
            // ParseMm reads them back.
            int idx = _grid.Rows.Add(text, fontName, styleName, colorName,
                w.ToString("0.##", CultureInfo.CurrentCulture),
                h.ToString("0.##", CultureInfo.CurrentCulture));
            // Mono starts editing a new current row before setting its values, and the empty
            // editor would later be committed over them.
            if (_grid.CurrentCell != null && _grid.CurrentCell.RowIndex == idx) _grid.RefreshEdit();
            RenumberRows();
            UpdateLineCount();
            // Only a user-requested row takes the selection and focus on its text cell and
            // refreshes the preview. Bulk callers leave that to their own final refresh.
            if (focus)
            {
                _grid.ClearSelection();
                _grid.Rows[idx].Selected = true;
                _grid.CurrentCell = _grid.Rows[idx].Cells["colText"];
                RefreshPreview();
            }
        }

        /// <summary>
        /// Returns the requested name only on an exact, case-sensitive match in the list. Otherwise
        /// it tries Verdana, then JasmineUPC, both matched case-insensitively, then the first
        /// listed name. Example: with no "Arial" listed, new rows get "Verdana".
        /// </summary>
        private string PreferFont(string preferred)
        {
            if (!string.IsNullOrEmpty(preferred) && _fontNames.Contains(preferred))
                return preferred;
            if (_fontNames.Exists(f => string.Equals(f, "Verdana", StringComparison.OrdinalIgnoreCase)))
                return "Verdana";
            if (_fontNames.Exists(f => string.Equals(f, "JasmineUPC", StringComparison.OrdinalIgnoreCase)))
                return "JasmineUPC";
            return _fontNames.Count > 0 ? _fontNames[0] : "Arial";
        }

        /// <summary>
        /// Removes every row whose text is blank, then tops the grid back up to ten rows. Example:
        /// 14 rows with 3 filled leave 3, and 7 blank rows are added.
        /// </summary>
        private void ClearEmptyRows()
        {
            _suspendPreview = true;
            // The loop runs backwards so RemoveAt never shifts rows that have not been checked
            // yet.
            for (int i = _grid.Rows.Count - 1; i >= 0; i--)
            {
                var cell = _grid.Rows[i].Cells["colText"].Value;
                if (cell == null || string.IsNullOrWhiteSpace(Convert.ToString(cell)))
                    _grid.Rows.RemoveAt(i);
            }
            // The flag is cleared before refilling; each AddLineRow call updates the count itself,
            // and the final refresh below covers the rest.
            _suspendPreview = false;
            while (_grid.Rows.Count < 10) AddLineRow(false);
            if (_grid.Rows.Count == 0) AddLineRow(false);
            RenumberRows();
            UpdateLineCount();
            RefreshPreview();
        }

        /// <summary>
        /// Writes 1-based numbers into the row headers, using invariant digits.
        /// </summary>
        private void RenumberRows()
        {
            for (int i = 0; i < _grid.Rows.Count; i++)
                _grid.Rows[i].HeaderCell.Value = (i + 1).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Shows non-blank rows against all rows, for example "3 remplie(s) / 10 ligne(s)".
        /// GetActiveLines ends any edit in progress, so text still being typed is counted.
        /// </summary>
        private void UpdateLineCount()
        {
            int filled = 0;
            foreach (var line in GetActiveLines())
                if (!string.IsNullOrWhiteSpace(line.Text)) filled++;
            _lblLineCount.Text = $"{filled} remplie(s) / {_grid.Rows.Count} ligne(s)";
            // Reposition after text change
            if (_lblLineCount.Parent != null)
                _lblLineCount.Location = new Point(_lblLineCount.Parent.ClientSize.Width - _lblLineCount.Width, 2);
        }

        /// <summary>
        /// Collects only rows with non-blank text, for the preview and the SVG. EndEdit first
        /// commits the cell being edited so its value is read. Sizes that cannot be parsed fall
        /// back to 50 × 10 mm, and each colour name is resolved to both a Color and a hex string.
        /// </summary>
        private List<LineSpec> GetActiveLines()
        {
            _grid.EndEdit();
            var result = new List<LineSpec>();
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.IsNewRow) continue;
                var text = Convert.ToString(row.Cells["colText"].Value) ?? string.Empty;
                if (string.IsNullOrWhiteSpace(text)) continue;

                var fontName = Convert.ToString(row.Cells["colFont"].Value) ?? "Arial";
                var styleStr = Convert.ToString(row.Cells["colStyle"].Value) ?? "Normal";
                var colorName = Convert.ToString(row.Cells["colColor"].Value) ?? "Noir";
                var w = ParseMm(row.Cells["colWidth"].Value, 50f);
                var h = ParseMm(row.Cells["colHeight"].Value, 10f);

                result.Add(new LineSpec
                {
                    Text = text,
                    FontName = fontName,
                    Style = StyleFromName(styleStr),
                    WidthMm = w,
                    HeightMm = h,
                    ColorName = colorName,
                    FillColor = TextColors.ToColor(colorName),
                    FillHex = TextColors.ToHex(colorName)
                });
            }
            return result;
        }

        /// <summary>
        /// Unlike GetActiveLines, keeps blank rows so that a reopened project shows the same rows.
        /// Only the colour name is stored, without resolving it.
        /// </summary>
        private List<LineSpec> GetAllRowsForSave()
        {
            _grid.EndEdit();
            var result = new List<LineSpec>();
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.IsNewRow) continue;
                var text = Convert.ToString(row.Cells["colText"].Value) ?? string.Empty;
                var fontName = Convert.ToString(row.Cells["colFont"].Value) ?? PreferFont("Arial");
                var styleStr = Convert.ToString(row.Cells["colStyle"].Value) ?? "Normal";
                var colorName = Convert.ToString(row.Cells["colColor"].Value) ?? "Noir";
                result.Add(new LineSpec
                {
                    Text = text,
                    FontName = fontName,
                    Style = StyleFromName(styleStr),
                    ColorName = colorName,
                    WidthMm = ParseMm(row.Cells["colWidth"].Value, 50f),
                    HeightMm = ParseMm(row.Cells["colHeight"].Value, 10f)
                });
            }
            return result;
        }

        /// <summary>
        /// Reads a size cell in the current culture first and the invariant culture second, so both
        /// "12,5" and "12.5" can be read. Any other text, or an empty cell, gives the fallback.
        /// </summary>
        private static float ParseMm(object value, float fallback)
        {
            var s = Convert.ToString(value);
            decimal d;
            if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.CurrentCulture, out d))
                return (float)d;
            if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out d))
                return (float)d;
            return fallback;
        }

        /// <summary>
        /// Maps the French style names to FontStyle, ignoring case; any other name, empty included,
        /// gives Regular.
        /// </summary>
        private static FontStyle StyleFromName(string name)
        {
            if (string.Equals(name, "Gras", StringComparison.OrdinalIgnoreCase))
                return FontStyle.Bold;
            if (string.Equals(name, "Italique", StringComparison.OrdinalIgnoreCase))
                return FontStyle.Italic;
            if (string.Equals(name, "Gras italique", StringComparison.OrdinalIgnoreCase))
                return FontStyle.Bold | FontStyle.Italic;
            return FontStyle.Regular;
        }

        /// <summary>
        /// Inverse of StyleFromName. A style with any other flag set (such as Underline) matches
        /// none of the three and shows as Normal.
        /// </summary>
        private static string StyleToName(FontStyle style)
        {
            if (style == (FontStyle.Bold | FontStyle.Italic)) return "Gras italique";
            if (style == FontStyle.Bold) return "Gras";
            if (style == FontStyle.Italic) return "Italique";
            return "Normal";
        }

        /// <summary>
        /// Saves every row through ProjectStore. _projectPath and the title change only after Save
        /// returns, so a failed save keeps the previous path; any exception is shown in a message
        /// box.
        /// </summary>
        private void BtnSaveProject_Click(object sender, EventArgs e)
        {
            try
            {
                using (var sfd = new SaveFileDialog())
                {
                    sfd.Filter = "Projet Texte Vectoriel (*.tvp)|*.tvp";
                    sfd.Title = "Sauvegarder le projet";
                    sfd.DefaultExt = "tvp";
                    sfd.AddExtension = true;
                    sfd.FileName = string.IsNullOrEmpty(_projectPath) ? "projet_sydeno.tvp" : Path.GetFileName(_projectPath);
                    if (!string.IsNullOrEmpty(_projectPath))
                        sfd.InitialDirectory = Path.GetDirectoryName(_projectPath);
                    if (sfd.ShowDialog(this) != DialogResult.OK) return;
                    ProjectStore.Save(sfd.FileName, GetAllRowsForSave());
                    _projectPath = sfd.FileName;
                    _statusLabel.Text = "Projet sauvegardé : " + sfd.FileName;
                    Text = "Texte Vectoriel — sydeno.fr — " + Path.GetFileName(sfd.FileName);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Erreur sauvegarde : " + ex.Message, "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Loads the file before touching the grid, so a load failure leaves the current rows in
        /// place. Then it refills the grid with previews held back and pads it to ten rows.
        /// </summary>
        private void BtnOpenProject_Click(object sender, EventArgs e)
        {
            try
            {
                using (var ofd = new OpenFileDialog())
                {
                    ofd.Filter = "Projet Texte Vectoriel (*.tvp)|*.tvp|Tous les fichiers (*.*)|*.*";
                    ofd.Title = "Ouvrir un projet";
                    if (!string.IsNullOrEmpty(_projectPath))
                        ofd.InitialDirectory = Path.GetDirectoryName(_projectPath);
                    if (ofd.ShowDialog(this) != DialogResult.OK) return;
                    var lines = ProjectStore.Load(ofd.FileName);
                    _suspendPreview = true;
                    // Clearing raises RowsRemoved; the flag set just before keeps each removal
                    // from triggering a refresh.
                    _grid.Rows.Clear();
                    foreach (var l in lines)
                    {
                        AddLineRow(false, l.Text, l.FontName,
                            StyleToName(l.Style), l.ColorName, (decimal)l.WidthMm, (decimal)l.HeightMm);
                    }
                    while (_grid.Rows.Count < 10) AddLineRow(false);
                    _suspendPreview = false;
                    _projectPath = ofd.FileName;
                    RenumberRows();
                    UpdateLineCount();
                    RefreshPreview();
                    _statusLabel.Text = "Projet ouvert : " + ofd.FileName;
                    Text = "Texte Vectoriel — sydeno.fr — " + Path.GetFileName(ofd.FileName);
                }
            }
            catch (Exception ex)
            {
                // The flag is cleared again on failure; otherwise a half-finished load would leave
                // previews held back for good.
                _suspendPreview = false;
                MessageBox.Show(this, "Erreur ouverture : " + ex.Message, "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds the SVG from non-blank rows before asking where to save, so an empty grid or a
        /// build error stops before the dialog opens.
        /// </summary>
        private void BtnGenerate_Click(object sender, EventArgs e)
        {
            try
            {
                var lines = GetActiveLines();
                if (lines.Count == 0)
                {
                    MessageBox.Show(this, "Ajoutez au moins une ligne avec du texte.",
                        "Texte manquant", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                string svg = SvgExporter.BuildSvg(lines);

                using (var sfd = new SaveFileDialog())
                {
                    sfd.Filter = "Fichier SVG (*.svg)|*.svg";
                    sfd.Title = "Enregistrer le SVG unique";
                    sfd.FileName = "pour_sydeno_fr.svg";
                    sfd.DefaultExt = "svg";
                    sfd.AddExtension = true;
                    sfd.OverwritePrompt = true;
                    if (sfd.ShowDialog(this) != DialogResult.OK) return;

                    // If the chosen path has no folder part, GetDirectoryName returns null and the
                    // user's Personal folder is used.
                    var dir = Path.GetDirectoryName(sfd.FileName) ?? Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    // The file name typed in the dialog is ignored: only its folder is kept and
                    // the output is always written as pour_sydeno_fr.svg there, so choosing
                    // another name still overwrites that fixed file.
                    var outPath = Path.Combine(dir, "pour_sydeno_fr.svg");
                    // UTF8Encoding(false) writes UTF-8 without a byte-order mark.
                    File.WriteAllText(outPath, svg, new UTF8Encoding(false));
                    _statusLabel.Text = $"{lines.Count} ligne(s) → 1 fichier : {outPath}";
                    MessageBox.Show(this,
                        $"Un seul SVG généré avec {lines.Count} ligne(s).\nFichier : pour_sydeno_fr.svg",
                        "Terminé", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                RefreshPreview();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Erreur : " + ex.Message, "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Replaces the preview image with a fresh render of the non-blank rows, or removes it when
        /// there are none. Errors are swallowed so a failed render never interrupts editing.
        /// </summary>
        private void RefreshPreview()
        {
            try
            {
                var lines = GetActiveLines();
                if (lines.Count == 0)
                {
                    if (_previewBox.Image != null)
                    {
                        var old = _previewBox.Image;
                        _previewBox.Image = null;
                        old.Dispose();
                    }
                    return;
                }
                // The new bitmap is assigned before the old one is disposed, for the same reason
                // as above.
                var bmp = SvgExporter.RenderPreview(lines, 720);
                var previous = _previewBox.Image;
                _previewBox.Image = bmp;
                if (previous != null) previous.Dispose();
            }
            catch { }
        }
    }
}
