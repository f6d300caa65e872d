/*
 * A WinForms control that shows a filterable incident log and raises IncidentSelected with an
 * incident's Id when a grid row is double-clicked. The constructor builds the filter bar and grid.
 * Each filter control's change event calls LoadIncidentLog, which reads incidents from
 * IncidentRepository, narrows them by updated time, open status, keyword and county, then rebinds
 * the grid. LoadStaticLists fills the county combo and stores the list that the "Covered Counties"
 * filter reads. The grid stays empty until a caller or a filter change triggers the first load.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SkywarnIlnLogger.Data;
using SkywarnIlnLogger.Models;
using SkywarnIlnLogger.ViewModels;
using SkywarnIlnLogger.Utilities;

namespace SkywarnIlnLogger.UserControls
{
    public sealed class IncidentLogControl : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Carries the Id of the double-clicked IncidentSummaryRow, not its grid row index.
        /// </summary>
        public event EventHandler<int>? IncidentSelected;

        private const string FilterAllCounties = "All Counties";
        private const string FilterCoveredCounties = "Covered Counties";

        /// <summary>
        /// The caller's list is kept by reference, so changing that list later changes what
        /// "Covered Counties" matches. While it is empty, that filter shows no rows.
        /// </summary>
        private List<string> _coverageCounties = new List<string>();

        private System.Windows.Forms.DataGridView _incidentLogGrid = null!;
        private System.Windows.Forms.TextBox _incidentSearchText = null!;
        private System.Windows.Forms.DateTimePicker _incidentStartPicker = null!;
        private System.Windows.Forms.DateTimePicker _incidentEndPicker = null!;
        private System.Windows.Forms.CheckBox _incidentOnlyOpenCheck = null!;
        private System.Windows.Forms.ComboBox _countyFilterCombo = null!;
        /// <summary>
        /// Created on first use and shared by every pending cell across reloads; Dispose releases
        /// it.
        /// </summary>
        private Font? _pendingFont;
        /// <summary>
        /// Stays null unless InitializeComponent runs; Dispose checks for that.
        /// </summary>
        private IContainer? components = null;

        public IncidentLogControl()
        {
            BuildLayout();
        }

        public void LoadStaticLists(List<string> counties)
        {
            _coverageCounties = counties;

            // The selection is read before Clear so it can be restored after the items are
            // rebuilt.
            string? currentSelection = _countyFilterCombo.SelectedItem?.ToString();

            _countyFilterCombo.Items.Clear();
            _countyFilterCombo.Items.Add(FilterAllCounties);
            _countyFilterCombo.Items.Add(FilterCoveredCounties);

            foreach (var county in counties)
            {
                _countyFilterCombo.Items.Add(county);
            }

            // For example, if "Lake" was selected and the new list has no "Lake", the combo falls
            // back to index 0, "All Counties". Changing the selection can raise
            // SelectedIndexChanged and reload the grid.
            if (currentSelection != null && _countyFilterCombo.Items.Contains(currentSelection))
            {
                _countyFilterCombo.SelectedItem = currentSelection;
            }
            else
            {
                _countyFilterCombo.SelectedIndex = 0;
            }
        }

        public void LoadIncidentLog()
        {
            // Only the date part is used, so picking 03/15 at 14:00 starts the window at 03/15
            // 00:00 local. The fallback to the first of the month applies only if the picker is
            // null.
            DateTime startLocal = (_incidentStartPicker?.Value.Date) ?? new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            // Marking the value Local makes ToUniversalTime convert from the machine's zone, so it
            // can be compared with UpdatedUtc.
            startLocal = DateTime.SpecifyKind(startLocal, DateTimeKind.Local);
            var startUtc = startLocal.ToUniversalTime();

            // The end keeps its time of day, which the picker shows to the second. Both bounds are
            // inclusive.
            DateTime endLocal = (_incidentEndPicker?.Value) ?? DateTime.Now.AddDays(2);
            endLocal = DateTime.SpecifyKind(endLocal, DateTimeKind.Local);
            var endUtc = endLocal.ToUniversalTime();

            // All filtering runs in memory on what GetRecent(10000) returns, so incidents outside
            // that set never appear. The query stays lazy until ToList.
            IEnumerable<Incident> query = IncidentRepository.GetRecent(10000)
                .Where(i => i.UpdatedUtc >= startUtc && i.UpdatedUtc <= endUtc)
                .OrderByDescending(i => i.UpdatedUtc);

            // With no checkbox this defaults to open-only. A null Status is not equal to "Closed",
            // so it counts as open.
            if (_incidentOnlyOpenCheck?.Checked ?? true)
            {
                query = query.Where(i => !string.Equals(i.Status, "Closed", StringComparison.OrdinalIgnoreCase));
            }

            // Trimming means a whitespace-only entry turns the keyword filter off. Otherwise a
            // case-insensitive substring hit in any of the four fields keeps the incident.
            string? keyword = _incidentSearchText?.Text?.Trim();
            if (!string.IsNullOrEmpty(keyword))
            {
                query = query.Where(i =>
                    (!string.IsNullOrEmpty(i.IncidentNumber) && i.IncidentNumber.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (!string.IsNullOrEmpty(i.Title) && i.Title.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (!string.IsNullOrEmpty(i.OperatorName) && i.OperatorName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (!string.IsNullOrEmpty(i.Narrative) && i.Narrative.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0));
            }

            // County matching is a substring test on Title and Narrative, not a county field. For
            // example, "Lake" also matches a title containing "Lakeview".
            string countyFilter = _countyFilterCombo?.SelectedItem?.ToString() ?? FilterAllCounties;
            if (string.Equals(countyFilter, FilterCoveredCounties, StringComparison.OrdinalIgnoreCase))
            {
                query = query.Where(i => _coverageCounties.Any(c =>
                    (!string.IsNullOrEmpty(i.Title) && i.Title.Contains(c, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(i.Narrative) && i.Narrative.Contains(c, StringComparison.OrdinalIgnoreCase))));
            }
            else if (!string.Equals(countyFilter, FilterAllCounties, StringComparison.OrdinalIgnoreCase))
            {
                query = query.Where(i =>
                    (!string.IsNullOrEmpty(i.Title) && i.Title.Contains(countyFilter, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(i.Narrative) && i.Narrative.Contains(countyFilter, StringComparison.OrdinalIgnoreCase)));
            }

            // ToList runs the whole query once, so the grid binds to a fixed snapshot.
            var rows = query.Select(IncidentSummaryRow.FromIncident).ToList();

            // Clearing the source first detaches the old list. With AutoGenerateColumns off, only
            // the columns defined in BuildLayout are shown.
            _incidentLogGrid.DataSource = null;
            _incidentLogGrid.AutoGenerateColumns = false;
            _incidentLogGrid.DataSource = rows;

            // Styling has to follow binding, because the grid rows exist only after DataSource is
            // set.
            foreach (DataGridViewRow row in _incidentLogGrid.Rows)
            {
                if (row.DataBoundItem is IncidentSummaryRow summary && summary.IsPending)
                {
                    // This column is named IncidentNumber but shows the DisplayNumber property.
                    var cell = row.Cells["IncidentNumber"];
                    if (cell != null)
                    {
                        // One italic font serves every pending cell of every reload.
                        cell.Style.Font = _pendingFont ??= new Font(_incidentLogGrid.Font, FontStyle.Italic);
                        cell.Style.ForeColor = Color.Gray;
                    }
                }
            }
        }

        /// <summary>
        /// Moves the end bound to the current time, dropping the default two-day lead. If the value
        /// actually changes, ValueChanged reloads the grid.
        /// </summary>
        public void RefreshToNow()
        {
            _incidentEndPicker.Value = DateTime.Now;
        }

        private void BuildLayout()
        {
            // UI scale
            int txtSearchW = Utilities.FormLayoutHelper.ScalePixels(220);
            int dtPickW = Utilities.FormLayoutHelper.ScalePixels(110);
            int dtPickEndW = Utilities.FormLayoutHelper.ScalePixels(160);
            int comboW = Utilities.FormLayoutHelper.ScalePixels(150);

            // Two rows: the filter bar sizes to its content and the grid fills the rest.
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(10)
            };
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var filterFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Padding = new Padding(0, 0, 0, 6)
            };

            var lblSearch = new Label { Text = "Search Incidents:", AutoSize = true, Margin = new Padding(4, 6, 8, 0), Font = new Font("Segoe UI", 9F) };
            _incidentSearchText = new TextBox { Width = txtSearchW, Margin = new Padding(0, 4, 12, 0) };
            // The grid reloads on every keystroke, and each reload queries the repository again.
            _incidentSearchText.TextChanged += (_, _) => LoadIncidentLog();

            var lblStart = new Label { Text = "Start Date:", AutoSize = true, Margin = new Padding(0, 6, 8, 0), Font = new Font("Segoe UI", 9F) };
            // Its ValueChanged handler is attached after the initializer, so setting the default
            // value does not trigger a load during construction.
            _incidentStartPicker = new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "MM/dd/yyyy",
                Value = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1),
                Width = dtPickW,
                Margin = new Padding(0, 4, 12, 0)
            };
            _incidentStartPicker.ValueChanged += (_, _) => LoadIncidentLog();

            var lblEnd = new Label { Text = "End Date:", AutoSize = true, Margin = new Padding(0, 6, 8, 0), Font = new Font("Segoe UI", 9F) };
            // The default end is two days ahead, so incidents updated after the control opens
            // still fall inside the window.
            _incidentEndPicker = new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "MM/dd/yyyy HH:mm:ss",
                Value = DateTime.Now.AddDays(2),
                Width = dtPickEndW,
                Margin = new Padding(0, 4, 12, 0)
            };
            _incidentEndPicker.ValueChanged += (_, _) => LoadIncidentLog();

            // Checked is set in the initializer before the handler is attached, so no load fires
            // here.
            _incidentOnlyOpenCheck = new CheckBox { Text = "Only Open", AutoSize = true, Margin = new Padding(4, 6, 12, 0), Checked = true };
            _incidentOnlyOpenCheck.CheckedChanged += (_, _) => LoadIncidentLog();

            var lblCounty = new Label { Text = "County Focus:", AutoSize = true, Margin = new Padding(12, 6, 4, 0), Font = new Font("Segoe UI", 9F) };
            _countyFilterCombo = new ComboBox
            {
                Width = comboW,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(0, 4, 0, 0)
            };
            // Only "All Counties" exists until LoadStaticLists runs. The index is set before the
            // handler is attached, so construction does not reload.
            _countyFilterCombo.Items.Add(FilterAllCounties);
            _countyFilterCombo.SelectedIndex = 0; // default to all counties
            _countyFilterCombo.SelectedIndexChanged += (_, _) => LoadIncidentLog();

            filterFlow.Controls.Add(lblSearch);
            filterFlow.Controls.Add(_incidentSearchText);
            filterFlow.Controls.Add(lblStart);
            filterFlow.Controls.Add(_incidentStartPicker);
            filterFlow.Controls.Add(lblEnd);
            filterFlow.Controls.Add(_incidentEndPicker);
            filterFlow.Controls.Add(_incidentOnlyOpenCheck);
            filterFlow.Controls.Add(lblCounty);
            filterFlow.Controls.Add(_countyFilterCombo);

            _incidentLogGrid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None
            };

            // Wrapping together with AllCells row sizing lets long text make rows taller instead
            // of cutting it off.
            _incidentLogGrid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            _incidentLogGrid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;

            _incidentLogGrid.Columns.Clear();
            // The Id column is bound but hidden; the double-click handler reads Id from the row's
            // bound item, not from this column.
            _incidentLogGrid.Columns.Add(TextCol("Id", "ID", 1));
            _incidentLogGrid.Columns["Id"]!.Visible = false;
            _incidentLogGrid.Columns.Add(TextCol("IncidentNumber", "Incident #", 14));
            _incidentLogGrid.Columns["IncidentNumber"]!.DataPropertyName = "DisplayNumber";
            _incidentLogGrid.Columns.Add(TextCol("Title", "Title", 22));
            _incidentLogGrid.Columns.Add(TextCol("Description", "Description", 30));
            _incidentLogGrid.Columns.Add(TextCol("OperatorName", "Operator", 14));
            _incidentLogGrid.Columns.Add(TextCol("Status", "Status", 10));
            _incidentLogGrid.Columns.Add(TextCol("Updated", "Updated", 14));

            _incidentLogGrid.Columns["Title"]!.DefaultCellStyle.WrapMode = DataGridViewTriState.True;

            // A header double-click arrives with RowIndex -1 and is ignored.
            _incidentLogGrid.CellDoubleClick += (s, e) =>
            {
                if (e.RowIndex < 0) return;
                if (_incidentLogGrid.Rows[e.RowIndex].DataBoundItem is IncidentSummaryRow row)
                {
                    IncidentSelected?.Invoke(this, row.Id);
                }
            };

            ApplyGridTheme(_incidentLogGrid);

            panel.Controls.Add(filterFlow, 0, 0);
            panel.Controls.Add(_incidentLogGrid, 0, 1);
            Controls.Add(panel);
        }

        /// <summary>
        /// The column name doubles as the bound property name. FillWeight sets the share of width
        /// under Fill mode. The hidden Id column takes no space, so the visible weights sum to 104
        /// and Description gets 30/104, about 29%.
        /// </summary>
        private static DataGridViewTextBoxColumn TextCol(string name, string header, int fillWeight)
        {
            return new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                DataPropertyName = name,
                FillWeight = fillWeight,
                SortMode = DataGridViewColumnSortMode.Automatic
            };
        }

        /// <summary>
        /// EnableHeadersVisualStyles must be false, or the system visual style overrides the header
        /// back and fore colors set here.
        /// </summary>
        private static void ApplyGridTheme(DataGridView grid)
        {
            grid.AlternatingRowsDefaultCellStyle.BackColor = ThemeColors.AlternateRow;
            grid.DefaultCellStyle.SelectionBackColor = ThemeColors.SelectionBack;
            grid.DefaultCellStyle.SelectionForeColor = ThemeColors.SelectionFore;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = ThemeColors.CharcoalLight;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = ThemeColors.TextOnDark;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        }

        /// <summary>
        /// The container and the shared pending font are released only on an explicit dispose, not
        /// from a finalizer path.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            if (disposing)
                _pendingFont?.Dispose();

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
        }
    }
}
