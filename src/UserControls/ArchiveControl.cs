/*
 * Shows archived alerts from AlertRepository in a read-only grid, with a search box and a severity
 * dropdown that narrow what is shown. The constructor builds the layout and wires the Reload
 * button, search box and severity combo. LoadArchiveAlerts caches the repository rows in
 * _allArchiveAlerts. Each text or severity change reruns ApplyFilters against that cache without
 * querying the repository again.
 */
using System.ComponentModel;
using SkywarnIlnLogger.Data;
using SkywarnIlnLogger.Models;
using SkywarnIlnLogger.Utilities;

namespace SkywarnIlnLogger.UserControls;

public sealed class ArchiveControl : UserControl
{
    private DataGridView _archiveAlertsGrid = null!;
    /// <summary>
    /// Cache of the last repository load; it starts empty, so filtering before the first load shows
    /// an empty grid.
    /// </summary>
    private List<AlertRow> _allArchiveAlerts = new();
    private Button _reloadArchiveButton = null!;
    private TextBox _archiveSearchText = null!;
    private ComboBox _archiveSeverityCombo = null!;
    private IContainer? components = null;

    public ArchiveControl()
    {
        BuildLayout();
    }

    /// <summary>
    /// Setting SelectedIndex to 0 raises SelectedIndexChanged, which runs ApplyFilters. Until this
    /// is called the combo has no items, and ApplyFilters treats the missing selection as "All".
    /// </summary>
    public void LoadStaticLists()
    {
        _archiveSeverityCombo.Items.Clear();
        _archiveSeverityCombo.Items.AddRange(["All", "Extreme", "Severe", "Moderate", "Minor", "Unknown"]);
        _archiveSeverityCombo.SelectedIndex = 0;
    }

    public void LoadArchiveAlerts()
    {
        _allArchiveAlerts = AlertRepository.GetAll(500);
        ApplyFilters();
    }

    private void BuildLayout()
    {
        var archiveFilterWidth = FormLayoutHelper.ScalePixels(220);
        var archiveSeverityWidth = FormLayoutHelper.ScalePixels(140);

        // BuildCardPanel returns the inner body panel, not the outer card; the card is reached
        // later through Parent.
        var archivePanel = BuildCardPanel("Archived Alerts");

        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        _reloadArchiveButton = new Button { Text = "Reload", AutoSize = true };
        // Reload queries the repository again and keeps the current search text and severity,
        // because ApplyFilters reads them from the controls.
        _reloadArchiveButton.Click += (_, _) => LoadArchiveAlerts();

        _archiveSearchText = new TextBox { Width = archiveFilterWidth };
        _archiveSearchText.TextChanged += (_, _) => ApplyFilters();

        _archiveSeverityCombo = new ComboBox { Width = archiveSeverityWidth, DropDownStyle = ComboBoxStyle.DropDownList };
        _archiveSeverityCombo.SelectedIndexChanged += (_, _) => ApplyFilters();

        toolbar.Controls.Add(_reloadArchiveButton);
        toolbar.Controls.Add(new Label { Text = "Search:", AutoSize = true, Margin = new Padding(12, 8, 4, 0) });
        toolbar.Controls.Add(_archiveSearchText);
        toolbar.Controls.Add(new Label { Text = "Severity:", AutoSize = true, Margin = new Padding(12, 8, 4, 0) });
        toolbar.Controls.Add(_archiveSeverityCombo);

        _archiveAlertsGrid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            ReadOnly = true,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None,
        };
        _archiveAlertsGrid.Columns.Add(TextCol("Event", "Event", 18));
        _archiveAlertsGrid.Columns.Add(TextCol("Severity", "Severity", 10));
        _archiveAlertsGrid.Columns.Add(TextCol("AreaDesc", "Area", 20));
        _archiveAlertsGrid.Columns.Add(TextCol("Sent", "Sent", 12));
        _archiveAlertsGrid.Columns.Add(TextCol("Expires", "Expires", 12));
        _archiveAlertsGrid.Columns.Add(TextCol("Status", "Status", 10));
        _archiveAlertsGrid.Columns.Add(TextCol("Headline", "Headline", 18));
        ApplyGridTheme(_archiveAlertsGrid);

        // The grid is added before the toolbar because WinForms docks the last-added control
        // first. The toolbar therefore claims the top edge, and the Fill grid takes what remains
        // instead of covering it.
        archivePanel.Controls.Add(_archiveAlertsGrid);
        archivePanel.Controls.Add(toolbar);

        // archivePanel is the body, so its Parent is the card built in BuildCardPanel, which is
        // the control placed on this UserControl.
        Controls.Add(archivePanel.Parent!);
    }

    private void ApplyFilters()
    {
        IEnumerable<AlertRow> filtered = _allArchiveAlerts;

        // A search of only whitespace trims to empty and applies no text filter.
        var searchText = _archiveSearchText.Text.Trim();
        if (!string.IsNullOrEmpty(searchText))
        {
            // The match is case-insensitive on four fields, including Description, which has no
            // grid column. For example, "torn" matches an Event of "Tornado Warning".
            filtered = filtered.Where(a =>
                a.Event.Contains(searchText, StringComparison.OrdinalIgnoreCase)
                || a.Headline.Contains(searchText, StringComparison.OrdinalIgnoreCase)
                || a.AreaDesc.Contains(searchText, StringComparison.OrdinalIgnoreCase)
                || a.Description.Contains(searchText, StringComparison.OrdinalIgnoreCase));
        }

        // A null selection falls back to "All", which skips severity filtering.
        var severity = _archiveSeverityCombo.SelectedItem?.ToString() ?? "All";
        if (!string.Equals(severity, "All", StringComparison.OrdinalIgnoreCase))
        {
            filtered = filtered.Where(a => a.Severity.Equals(severity, StringComparison.OrdinalIgnoreCase));
        }

        // The property names match each column's DataPropertyName. Status is derived here, so an
        // Acknowledged row shows "Acknowledged" and any other row shows "Active".
        var list = filtered.Select(a => new
        {
            a.Event, a.Severity, a.AreaDesc, a.Sent, a.Expires,
            Status = a.Acknowledged ? "Acknowledged" : "Active",
            a.Headline,
        }).ToList();

        // Auto-generation is turned off before binding, so the grid keeps only the seven columns
        // defined in BuildLayout and fills them by DataPropertyName.
        _archiveAlertsGrid.DataSource = null;
        _archiveAlertsGrid.AutoGenerateColumns = false;
        _archiveAlertsGrid.DataSource = list;
    }

    private static void ApplyGridTheme(DataGridView grid, bool hasColumnHeaders = true)
    {
        grid.AlternatingRowsDefaultCellStyle.BackColor = ThemeColors.AlternateRow;
        grid.DefaultCellStyle.SelectionBackColor = ThemeColors.SelectionBack;
        grid.DefaultCellStyle.SelectionForeColor = ThemeColors.SelectionFore;

        if (hasColumnHeaders)
        {
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = ThemeColors.CharcoalLight;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = ThemeColors.TextOnDark;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        }
    }

    private Panel BuildCardPanel(string title)
    {
        var card = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            Margin = new Padding(6),
            Padding = new Padding(0),
        };

        var accentBar = new Panel
        {
            Dock = DockStyle.Left,
            Width = 4,
            BackColor = ThemeColors.AmberAccent,
        };

        var titleLabel = new Label
        {
            Text = title,
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
            ForeColor = ThemeColors.AmberAccent,
            BackColor = ThemeColors.Chrome,
            Padding = new Padding(8, 0, 0, 0),
            TextAlign = ContentAlignment.MiddleLeft,
        };

        // The label (Fill) is added before the 4-pixel accent bar (Left), so the bar docks first
        // on the left edge and the label fills the rest of the title bar.
        var titleBar = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = ThemeColors.Chrome, Padding = new Padding(0) };
        titleBar.Controls.Add(titleLabel);
        titleBar.Controls.Add(accentBar);

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6, 4, 6, 6), BackColor = Color.White };
        // The same docking order applies here: the title bar is added last, so it takes the top of
        // the card before the body fills the remainder.
        card.Controls.Add(body);
        card.Controls.Add(titleBar);
        return body;
    }

    /// <summary>
    /// The name doubles as DataPropertyName, so it must match a projected property name in
    /// ApplyFilters. The fill weights used in BuildLayout sum to 100, so Event's weight of 18 gives
    /// it 18% of the grid width.
    /// </summary>
    private static DataGridViewTextBoxColumn TextCol(string name, string header, int fillWeight)
    {
        var col = new DataGridViewTextBoxColumn
        {
            Name = name,
            HeaderText = header,
            DataPropertyName = name,
            FillWeight = fillWeight,
        };
        col.SortMode = DataGridViewColumnSortMode.Automatic;
        return col;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
    }
}
