/*
 * Shows the active NWS alerts in coverage, tracks their acknowledgement, and edits incidents.
 * RefreshAlertsAsync fetches alerts and keeps those IlnCoverageService accepts. It records them in
 * AlertRepository, announces any not seen in the previous refresh, and keeps them in _alerts.
 * BindAlerts passes _alerts through the county filter into grid rows colored by ColorRuleService.
 * The incident editor works on _currentIncident, which SaveIncidentAsync inserts or updates
 * through IncidentRepository. The host fills the county filter and the operators through
 * LoadStaticLists, and listens to the four events for alert counts, the selected alert, the
 * operator and saved incidents.
 */
using System.Text;
using SkywarnIlnLogger.Data;
using SkywarnIlnLogger.Models;
using SkywarnIlnLogger.Services;
using SkywarnIlnLogger.Utilities;

namespace SkywarnIlnLogger.UserControls;

/// <summary>
/// The Alerts tab: active NWS alerts in coverage, their acknowledgement, the incident editor and
/// the recent incidents.
/// </summary>
public sealed class AlertsControl : UserControl
{
    /// <summary>
    /// Carries the number of unacknowledged alerts across all of _alerts, whatever the county
    /// filter, and how many of those are warnings.
    /// </summary>
    public event EventHandler<AlertStatusEventArgs>? AlertStatusChanged;
    /// <summary>
    /// Raised whenever the operator selection changes, with the operator's name or an empty string.
    /// </summary>
    public event EventHandler<string>? OperatorChanged;
    /// <summary>
    /// Raised on each grid selection change and after each rebind, with null when no alert row is
    /// current.
    /// </summary>
    public event EventHandler<AlertRow?>? SelectedAlertChanged;
    /// <summary>
    /// Raised after a save, once the recent incidents list has been reloaded.
    /// </summary>
    public event EventHandler? IncidentSaved;

    private const string FilterAllCounties = "All Counties";
    private const int RecentIncidentCount = 50;
    /// <summary>
    /// Fills the status list in this order. Index 0, Open, is the default for a new incident and
    /// the fallback for a missing or unknown status.
    /// </summary>
    private static readonly string[] IncidentStatuses = ["Open", "Monitoring", "Closed"];

    private readonly NwsApiClient _nwsApiClient = new();
    private readonly IlnCoverageService _coverageService = new();
    private readonly AudioAlertService _audioAlertService = new();

    /// <summary>
    /// The alerts in coverage from the last refresh, and their ids, so the next refresh can tell
    /// which alerts are new.
    /// </summary>
    private List<AlertRow> _alerts = new();
    /// <summary>
    /// Case-insensitive, so ids that differ only in case count as the same alert and are not
    /// announced again.
    /// </summary>
    private HashSet<string> _previousAlertIds = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The incident in the editor; null while a new one is being written.
    /// </summary>
    private Incident? _currentIncident;

    private DataGridView _alertsGrid = null!;
    private ComboBox _countyCombo = null!;
    private Button _refreshButton = null!;
    private Button _acknowledgeButton = null!;
    private Button _clearAcknowledgeButton = null!;
    private Button _incidentFromAlertButton = null!;
    private Button _newIncidentButton = null!;
    private Button _saveIncidentButton = null!;
    private Label _incidentNumberLabel = null!;
    private TextBox _incidentTitleText = null!;
    private ComboBox _operatorCombo = null!;
    private ComboBox _statusCombo = null!;
    private TextBox _narrativeText = null!;
    private DataGridView _recentIncidentsGrid = null!;
    private readonly ToolTip _toolTip = new();

    /// <summary>
    /// BuildLayout must come first: ClearIncidentEditor uses its controls and selects status index
    /// 0, which exists only once the statuses have been added.
    /// </summary>
    public AlertsControl()
    {
        BuildLayout();
        ClearIncidentEditor();
    }

    /// <summary>
    /// Fills the county filter (All Counties, then each county) and the operators, keeping the
    /// current choices when they are still listed.
    /// </summary>
    public void LoadStaticLists(List<string> counties, List<string> operators)
    {
        // Clearing the items drops the selection, so the current choice is read first. Example:
        // with Adams selected and a new list without Adams, the filter falls back to All Counties.
        // Setting SelectedItem raises SelectedIndexChanged, which rebinds the grid.
        var county = _countyCombo.SelectedItem?.ToString();
        _countyCombo.Items.Clear();
        _countyCombo.Items.Add(FilterAllCounties);
        foreach (var c in counties)
            _countyCombo.Items.Add(c);
        _countyCombo.SelectedItem = county != null && _countyCombo.Items.Contains(county) ? county : FilterAllCounties;

        // The operator works the same way: a name that is no longer listed falls back to the first
        // operator, and an empty list leaves nothing selected, which SaveIncidentAsync saves as an
        // empty name.
        var operatorName = _operatorCombo.SelectedItem?.ToString();
        _operatorCombo.Items.Clear();
        foreach (var o in operators)
            _operatorCombo.Items.Add(o);
        if (operatorName != null && _operatorCombo.Items.Contains(operatorName))
            _operatorCombo.SelectedItem = operatorName;
        else if (_operatorCombo.Items.Count > 0)
            _operatorCombo.SelectedIndex = 0;
    }

    public void ReloadSettings(List<string> counties, List<string> operators) => LoadStaticLists(counties, operators);

    public void LoadRecentIncidents()
    {
        // Incidents without a number yet show as PENDING, and their times are shown in local time.
        var rows = IncidentRepository.GetRecent(RecentIncidentCount)
            .Select(i => new RecentIncidentRow
            {
                Id = i.Id,
                IncidentNumber = i.IncidentNumber ?? "PENDING",
                Title = i.Title,
                Status = i.Status,
                Updated = i.UpdatedUtc.ToLocalTime().ToString("MM/dd/yyyy HH:mm:ss")
            })
            .ToList();

        // DataSource is cleared before AutoGenerateColumns is turned off and the new list is
        // bound. This keeps the grid to the columns added in BuildLayout, matched by
        // DataPropertyName.
        _recentIncidentsGrid.DataSource = null;
        _recentIncidentsGrid.AutoGenerateColumns = false;
        _recentIncidentsGrid.DataSource = rows;
        RaiseAlertStatus();
    }

    public void LoadIncident(int id)
    {
        var incident = IncidentRepository.GetById(id);
        // An id with no stored incident leaves the editor unchanged.
        if (incident == null)
            return;

        _currentIncident = incident;
        _incidentNumberLabel.Text = $"Incident #: {incident.IncidentNumber ?? "PENDING"}";
        _incidentTitleText.Text = incident.Title;
        // The operator combo is a drop-down list and can select only listed items, so a stored
        // operator missing from the list is added back first.
        if (!string.IsNullOrEmpty(incident.OperatorName) && !_operatorCombo.Items.Contains(incident.OperatorName))
            _operatorCombo.Items.Add(incident.OperatorName);
        _operatorCombo.SelectedItem = incident.OperatorName;
        // A status that is not in IncidentStatuses shows as Open.
        _statusCombo.SelectedItem = IncidentStatuses.Contains(incident.Status) ? incident.Status : IncidentStatuses[0];
        _narrativeText.Text = incident.Narrative;
    }

    /// <summary>
    /// Fetches the active alerts (or the demo file), keeps those in coverage, stores them for the
    /// archive, announces the ones not seen in the previous refresh and lists them.
    /// </summary>
    public async Task RefreshAlertsAsync()
    {
        var settings = AppSettingsService.Current;
        // If the fetch fails, the error propagates before any state changes, so _alerts and the
        // set of seen ids stay as they were.
        var alerts = await _nwsApiClient.GetActiveAlertsAsync(settings.NwsApiCallEmail, settings.NwsCallingEntity);

        var inCoverage = alerts.Where(_coverageService.IsInCoverage).ToList();
        foreach (var alert in inCoverage)
        {
            // The acknowledgement flag comes from AlertRepository, so an acknowledgement made
            // before an earlier refresh is still shown and counted.
            alert.Acknowledged = AlertRepository.IsAcknowledged(alert.Id);
            AlertRepository.UpsertAlert(alert);
            // Example: refreshes returning A and B, then B and C, announce A and B, then only C.
            // The first refresh after start has an empty set of seen ids, so every alert is
            // announced then; an alert that drops out and later returns is announced again.
            if (!_previousAlertIds.Contains(alert.Id))
                _audioAlertService.Announce(alert);
        }

        _alerts = inCoverage;
        // The set is replaced rather than merged, so only the latest refresh counts as seen.
        _previousAlertIds = new HashSet<string>(inCoverage.Select(a => a.Id), StringComparer.OrdinalIgnoreCase);
        BindAlerts();
        RaiseAlertStatus();
    }

    public void SetTooltips()
    {
        _toolTip.SetToolTip(_refreshButton, "Fetch the active alerts now");
        _toolTip.SetToolTip(_acknowledgeButton, "Mark the selected alert as acknowledged");
        _toolTip.SetToolTip(_clearAcknowledgeButton, "Mark the selected alert as not acknowledged");
        _toolTip.SetToolTip(_incidentFromAlertButton, "Add the selected alert to the incident in the editor");
        _toolTip.SetToolTip(_newIncidentButton, "Start a new, blank incident");
        _toolTip.SetToolTip(_saveIncidentButton, "Save the incident in the editor");
    }

    /// <summary>
    /// The full plain text of an alert, for the Selected Alert Details tab.
    /// </summary>
    public static string BuildAlertNarrative(AlertRow alert)
    {
        // Header lines come in a fixed order, followed by the headline, description and
        // instruction blocks separated by blank lines. A null field prints as an empty value or an
        // empty line.
        var sb = new StringBuilder();
        sb.AppendLine($"EVENT: {alert.Event}");
        sb.AppendLine($"SEVERITY: {alert.Severity}    URGENCY: {alert.Urgency}    CERTAINTY: {alert.Certainty}");
        sb.AppendLine($"STATUS: {alert.Status}    MESSAGE TYPE: {alert.MessageType}");
        sb.AppendLine($"SENT: {alert.Sent}");
        sb.AppendLine($"EXPIRES: {alert.Expires}");
        sb.AppendLine($"AREA: {alert.AreaDesc}");
        sb.AppendLine($"SENDER: {alert.SenderName}");
        sb.AppendLine();
        sb.AppendLine("HEADLINE:");
        sb.AppendLine(alert.Headline);
        sb.AppendLine();
        sb.AppendLine("DESCRIPTION:");
        sb.AppendLine(alert.Description);
        sb.AppendLine();
        sb.AppendLine("INSTRUCTION:");
        sb.AppendLine(alert.Instruction);
        sb.AppendLine();
        sb.AppendLine($"WEB: {alert.Web}");
        return sb.ToString();
    }

    private AlertRow? SelectedAlert
    {
        get
        {
            // Reads the hidden AlertId cell of the current row and looks it up in _alerts. The
            // result is null when no row is current or the id is no longer listed.
            var id = _alertsGrid.CurrentRow?.Cells["AlertId"].Value?.ToString();
            return id == null ? null : _alerts.FirstOrDefault(a => a.Id == id);
        }
    }

    private void BindAlerts()
    {
        // Captured before rebinding, because replacing DataSource resets the current row.
        var selectedId = SelectedAlert?.Id;
        var county = _countyCombo.SelectedItem?.ToString() ?? FilterAllCounties;
        // Example: the filter Adams matches an alert whose AreaDesc is "Adams; Brown; Highland",
        // compared as a case-insensitive substring.
        var shown = county == FilterAllCounties
            ? _alerts
            : _alerts.Where(a => a.AreaDesc.Contains(county, StringComparison.OrdinalIgnoreCase)).ToList();

        var rows = shown.Select(a => new AlertGridRow
        {
            AlertId = a.Id,
            Event = a.Event,
            Severity = a.Severity,
            Urgency = a.Urgency,
            Area = a.AreaDesc,
            Sent = a.Sent,
            Expires = a.Expires,
            Headline = a.Headline,
            Description = a.Description
        }).ToList();

        _alertsGrid.DataSource = null;
        _alertsGrid.AutoGenerateColumns = false;
        _alertsGrid.DataSource = rows;

        // Row i is shown[i] because rows was built from shown in the same order, so each row is
        // colored from its own alert.
        for (var i = 0; i < shown.Count; i++)
        {
            _alertsGrid.Rows[i].DefaultCellStyle.BackColor = ColorRuleService.GetBackColor(shown[i]);
            _alertsGrid.Rows[i].DefaultCellStyle.ForeColor = ColorRuleService.GetForeColor(shown[i]);
        }

        // Restores the earlier selection if that alert is still shown. It uses the visible Event
        // cell because a hidden cell cannot be made current.
        var selectedIndex = rows.FindIndex(r => r.AlertId == selectedId);
        if (selectedIndex >= 0)
            _alertsGrid.CurrentCell = _alertsGrid.Rows[selectedIndex].Cells["Event"];

        // Raised here too, so listeners see the selection that survived the rebind, or null.
        SelectedAlertChanged?.Invoke(this, SelectedAlert);
    }

    private void RaiseAlertStatus()
    {
        // Example: an unacknowledged Tornado Warning and Flood Watch, plus an acknowledged Severe
        // Thunderstorm Warning, give 2 pending and 1 warning. The warning test is a
        // case-insensitive substring match on Event.
        var pending = _alerts.Where(a => !a.Acknowledged).ToList();
        var warnings = pending.Count(a => a.Event.Contains("Warning", StringComparison.OrdinalIgnoreCase));
        AlertStatusChanged?.Invoke(this, new AlertStatusEventArgs(pending.Count, warnings));
    }

    /// <summary>
    /// Writes the repository first, then the in-memory flag that RaiseAlertStatus counts. With no
    /// alert selected it does nothing.
    /// </summary>
    private void SetSelectedAcknowledged(bool acknowledged)
    {
        var alert = SelectedAlert;
        if (alert == null)
            return;

        if (acknowledged)
            AlertRepository.SetAcknowledged(alert.Id);
        else
            AlertRepository.ClearAcknowledged(alert.Id);
        alert.Acknowledged = acknowledged;
        RaiseAlertStatus();
    }

    private void ClearIncidentEditor()
    {
        // Leaves the operator selection as it is, so the next incident keeps the current operator.
        _currentIncident = null;
        _incidentNumberLabel.Text = "Incident #: (new)";
        _incidentTitleText.Clear();
        _statusCombo.SelectedIndex = 0;
        _narrativeText.Clear();
    }

    /// <summary>
    /// The alert summary is appended, so adding several alerts collects them in one narrative. The
    /// title is replaced only when CopyAlertToIncidentTitle is on, using the headline or, when that
    /// is blank, the event name.
    /// </summary>
    private void AddSelectedAlertToIncident()
    {
        var alert = SelectedAlert;
        if (alert == null)
            return;

        var settings = AppSettingsService.Current;
        if (settings.CopyAlertToIncidentTitle)
            _incidentTitleText.Text = string.IsNullOrWhiteSpace(alert.Headline) ? alert.Event : alert.Headline;
        _narrativeText.AppendText(alert.AlertSummary);

        if (settings.AcknowledgeOnIncident)
            SetSelectedAcknowledged(true);
    }

    /// <summary>
    /// Inserts when the editor holds no stored incident and otherwise updates the loaded one. A new
    /// incident gets the same now for both OpenedUtc and UpdatedUtc.
    /// </summary>
    private async Task SaveIncidentAsync()
    {
        var now = DateTime.UtcNow;
        var incident = _currentIncident ?? new Incident { OpenedUtc = now };
        incident.Title = _incidentTitleText.Text.Trim();
        incident.OperatorName = _operatorCombo.SelectedItem?.ToString() ?? string.Empty;
        incident.Status = _statusCombo.SelectedItem?.ToString() ?? IncidentStatuses[0];
        incident.Narrative = _narrativeText.Text;
        incident.UpdatedUtc = now;

        if (_currentIncident == null)
        {
            // Null when not provisioned or the server cannot be reached: the incident stays
            // PENDING until sync brings its number.
            incident.IncidentNumber = await SyncService.GetNextIncidentNumberAsync();
            incident.Id = IncidentRepository.Insert(incident);
        }
        else
        {
            IncidentRepository.Update(incident);
        }

        // Keeping the saved incident makes the next save an update rather than a second insert.
        _currentIncident = incident;
        _incidentNumberLabel.Text = $"Incident #: {incident.IncidentNumber ?? "PENDING"}";
        LoadRecentIncidents();
        IncidentSaved?.Invoke(this, EventArgs.Empty);
    }

    private void BuildLayout()
    {
        // Alerts take the top half and the incident area takes the bottom half.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(6) };
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

        // Active alerts
        var alertsBody = BuildCardPanel("Active Alerts", out var alertsCard);
        var alertsToolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        _refreshButton = new Button { Text = "Refresh", AutoSize = true };
        _refreshButton.Click += async (_, _) => await RefreshAlertsAsync();
        _countyCombo = new ComboBox { Width = FormLayoutHelper.ScalePixels(180), DropDownStyle = ComboBoxStyle.DropDownList };
        _countyCombo.Items.Add(FilterAllCounties);
        _countyCombo.SelectedIndex = 0;
        // Changing the county filter rebinds the grid from _alerts without fetching again.
        _countyCombo.SelectedIndexChanged += (_, _) => BindAlerts();
        _acknowledgeButton = new Button { Text = "Acknowledge", AutoSize = true };
        _acknowledgeButton.Click += (_, _) => SetSelectedAcknowledged(true);
        _clearAcknowledgeButton = new Button { Text = "Clear Acknowledge", AutoSize = true };
        _clearAcknowledgeButton.Click += (_, _) => SetSelectedAcknowledged(false);
        alertsToolbar.Controls.Add(_refreshButton);
        alertsToolbar.Controls.Add(new Label { Text = "County:", AutoSize = true, Margin = new Padding(12, 8, 4, 0) });
        alertsToolbar.Controls.Add(_countyCombo);
        alertsToolbar.Controls.Add(_acknowledgeButton);
        alertsToolbar.Controls.Add(_clearAcknowledgeButton);

        _alertsGrid = NewGrid();
        // The hidden AlertId column is how SelectedAlert maps a grid row back to its alert.
        _alertsGrid.Columns.Add(TextCol("AlertId", "Id", 1));
        _alertsGrid.Columns["AlertId"]!.Visible = false;
        _alertsGrid.Columns.Add(TextCol("Event", "Event", 16));
        _alertsGrid.Columns.Add(TextCol("Severity", "Severity", 8));
        _alertsGrid.Columns.Add(TextCol("Urgency", "Urgency", 8));
        _alertsGrid.Columns.Add(TextCol("Area", "Area", 24));
        _alertsGrid.Columns.Add(TextCol("Sent", "Sent", 12));
        _alertsGrid.Columns.Add(TextCol("Expires", "Expires", 12));
        _alertsGrid.Columns.Add(TextCol("Headline", "Headline", 20));
        _alertsGrid.SelectionChanged += (_, _) => SelectedAlertChanged?.Invoke(this, SelectedAlert);
        // The grid is added before the toolbar, so the Top-docked toolbar docks first and the Fill
        // grid takes the space below it.
        alertsBody.Controls.Add(_alertsGrid);
        alertsBody.Controls.Add(alertsToolbar);

        // Incident editor and recent incidents side by side
        var lower = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        // The editor gets 55 percent of the width and the recent incidents 45 percent.
        lower.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
        lower.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));

        var editorBody = BuildCardPanel("Incident", out var editorCard);
        var editor = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        editor.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        editor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _incidentNumberLabel = new Label { AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Margin = new Padding(0, 4, 0, 4) };
        _incidentTitleText = new TextBox { Dock = DockStyle.Fill };
        _operatorCombo = new ComboBox { Width = FormLayoutHelper.ScalePixels(220), DropDownStyle = ComboBoxStyle.DropDownList };
        _operatorCombo.SelectedIndexChanged += (_, _) => OperatorChanged?.Invoke(this, _operatorCombo.SelectedItem?.ToString() ?? string.Empty);
        _statusCombo = new ComboBox { Width = FormLayoutHelper.ScalePixels(140), DropDownStyle = ComboBoxStyle.DropDownList };
        _statusCombo.Items.AddRange(IncidentStatuses);
        _narrativeText = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9.5f) };

        _newIncidentButton = new Button { Text = "New Incident", AutoSize = true };
        _newIncidentButton.Click += (_, _) => ClearIncidentEditor();
        _incidentFromAlertButton = new Button { Text = "Add Selected Alert", AutoSize = true };
        _incidentFromAlertButton.Click += (_, _) => AddSelectedAlertToIncident();
        _saveIncidentButton = new Button { Text = "Save Incident", AutoSize = true, BackColor = ThemeColors.AmberAccent };
        _saveIncidentButton.Click += async (_, _) => await SaveIncidentAsync();
        var editorButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        editorButtons.Controls.AddRange(new Control[] { _newIncidentButton, _incidentFromAlertButton, _saveIncidentButton });

        editor.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        editor.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        editor.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        editor.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Only the narrative row, row 4, stretches; the other rows size to their content.
        editor.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        editor.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        editor.Controls.Add(_incidentNumberLabel, 0, 0);
        // The number label spans both columns of row 0.
        editor.SetColumnSpan(_incidentNumberLabel, 2);
        AddEditorRow(editor, 1, "Title:", _incidentTitleText);
        AddEditorRow(editor, 2, "Operator:", _operatorCombo);
        AddEditorRow(editor, 3, "Status:", _statusCombo);
        AddEditorRow(editor, 4, "Narrative:", _narrativeText);
        editor.Controls.Add(editorButtons, 1, 5);
        editorBody.Controls.Add(editor);

        var recentBody = BuildCardPanel("Recent Incidents", out var recentCard);
        _recentIncidentsGrid = NewGrid();
        _recentIncidentsGrid.Columns.Add(TextCol("Id", "ID", 1));
        _recentIncidentsGrid.Columns["Id"]!.Visible = false;
        _recentIncidentsGrid.Columns.Add(TextCol("IncidentNumber", "Incident #", 14));
        _recentIncidentsGrid.Columns.Add(TextCol("Title", "Title", 30));
        _recentIncidentsGrid.Columns.Add(TextCol("Status", "Status", 10));
        _recentIncidentsGrid.Columns.Add(TextCol("Updated", "Updated", 16));
        _recentIncidentsGrid.CellDoubleClick += (_, e) =>
        {
            // RowIndex is -1 for a double-click on the header, which is ignored; the bound
            // RecentIncidentRow supplies the id to load.
            if (e.RowIndex >= 0 && _recentIncidentsGrid.Rows[e.RowIndex].DataBoundItem is RecentIncidentRow row)
                LoadIncident(row.Id);
        };
        recentBody.Controls.Add(_recentIncidentsGrid);

        lower.Controls.Add(editorCard, 0, 0);
        lower.Controls.Add(recentCard, 1, 0);
        root.Controls.Add(alertsCard, 0, 0);
        root.Controls.Add(lower, 0, 1);
        Controls.Add(root);
    }

    private static void AddEditorRow(TableLayoutPanel editor, int row, string label, Control control)
    {
        editor.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 6, 8, 0) }, 0, row);
        editor.Controls.Add(control, 1, row);
    }

    private static DataGridView NewGrid()
    {
        // Read-only, single, full-row selection, so CurrentRow is the one row that SelectedAlert
        // reads.
        var grid = new DataGridView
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
            BorderStyle = BorderStyle.None,
            EnableHeadersVisualStyles = false
        };
        grid.ColumnHeadersDefaultCellStyle.BackColor = ThemeColors.CharcoalLight;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = ThemeColors.TextOnDark;
        grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        grid.DefaultCellStyle.SelectionBackColor = ThemeColors.SelectionBack;
        grid.DefaultCellStyle.SelectionForeColor = ThemeColors.SelectionFore;
        return grid;
    }

    private static DataGridViewTextBoxColumn TextCol(string name, string header, int fillWeight)
    {
        // DataPropertyName equals the column name, so each column shows the row property with that
        // name; fillWeight sets the column's share of the width.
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
    /// A titled card like the Archive tab's; returns the body that takes the content.
    /// </summary>
    private static Panel BuildCardPanel(string title, out Panel card)
    {
        card = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(4) };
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
        var titleBar = new Panel { Dock = DockStyle.Top, Height = 30, BackColor = ThemeColors.Chrome };
        titleBar.Controls.Add(titleLabel);
        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6, 4, 6, 6), BackColor = Color.White };
        // The body is added before the title bar, so the Top-docked bar docks first and the body
        // fills the space below it.
        card.Controls.Add(body);
        card.Controls.Add(titleBar);
        return body;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The tooltip is a component, not a child control, so disposing the control's children
            // does not reach it.
            _toolTip.Dispose();
        }
        base.Dispose(disposing);
    }
}
