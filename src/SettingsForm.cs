/*
 * Edits the application settings in a five-tab dialog. The constructor builds each tab, which
 * stores its input controls in fields, and then LoadValues copies AppSettingsService.Current into
 * them. SaveAndClose copies the inputs back into that same settings object, normalizing the text
 * as it goes, and saves it. The Counties tab fills its list by hand, from a text file through
 * ReadCountyFile, or from an NWS office through NwsApiClient; the file and office imports replace
 * the whole list. The Group Server tab calls ProvisioningService and, on success, reloads every
 * input from the stored settings. NewPage and AddRow lay out each tab as a two-column table of
 * labels and controls.
 */
using SkywarnIlnLogger.Models;
using SkywarnIlnLogger.Services;
using SkywarnIlnLogger.Utilities;

namespace SkywarnIlnLogger;

/// <summary>
/// Edits the saved settings, the coverage counties and operators, and provisions this install
/// with the group portal. Save writes through AppSettingsService; Cancel leaves the settings as
/// they were (a provisioning or config refresh done in the dialog is saved when it succeeds).
/// </summary>
public class SettingsForm : Form
{
    /// <summary>
    /// Pages are added in the order NWS, Display, Counties, Operators, Group Server. Each page
    /// holds one TableLayoutPanel from NewPage, and that table is the direct parent of the inputs;
    /// SelectField relies on this to find a field's tab.
    /// </summary>
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };

    // NWS page
    private TextBox _callingEntityText = null!;
    private TextBox _contactEmailText = null!;
    private TextBox _state1Text = null!;
    private TextBox _state2Text = null!;
    private TextBox _state3Text = null!;
    /// <summary>
    /// Bounded 1 to 3600 in BuildNwsPage. LoadValues clamps the stored value into that range
    /// because NumericUpDown rejects a Value outside its Minimum and Maximum.
    /// </summary>
    private NumericUpDown _pollingSecondsInput = null!;
    private TextBox _radarStationText = null!;
    private CheckBox _demoModeCheck = null!;

    // Display page
    private TextBox _databaseFileText = null!;
    private CheckBox _showAlertDetailCheck = null!;
    private CheckBox _showRadarMapCheck = null!;
    private CheckBox _showArchiveCheck = null!;
    private CheckBox _showSkypeButtonCheck = null!;
    private CheckBox _acknowledgeOnIncidentCheck = null!;
    private CheckBox _copyAlertTitleCheck = null!;
    private NumericUpDown _mapLatitudeInput = null!;
    private NumericUpDown _mapLongitudeInput = null!;
    /// <summary>
    /// Bounded 1 to 19, the same range that LoadValues clamps DefaultMapZoom into.
    /// </summary>
    private NumericUpDown _mapZoomInput = null!;

    // Counties page
    private ListBox _countiesList = null!;
    private TextBox _countyText = null!;
    private TextBox _officeText = null!;
    private Button _fetchOfficeButton = null!;

    // Operators page
    private DataGridView _operatorsGrid = null!;

    // Group server page
    private TextBox _portalUrlText = null!;
    private TextBox _provisioningCodeText = null!;
    private Label _provisioningStatusLabel = null!;
    private Button _provisionButton = null!;
    private Button _refreshConfigButton = null!;

    /// <summary>
    /// Opens on the first tab with no field focused, because SelectField ignores
    /// SettingsField.None.
    /// </summary>
    public SettingsForm() : this(SettingsField.None)
    {
    }

    /// <summary>
    /// field names an input to bring into view. It is applied on Shown, after the form is
    /// displayed, because a control on a form that is not yet showing cannot take focus.
    /// </summary>
    public SettingsForm(SettingsField field)
    {
        // The standalone editor starts without the console's load, so the form reads the saved
        // settings itself.
        AppSettingsService.Load();

        FormLayoutHelper.ApplyDpiDefaults(this);
        Text = "Settings";
        Size = new Size(720, 560);
        MinimumSize = new Size(640, 480);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        BackColor = ThemeColors.FormBackground;

        // The Build methods assign the input fields, so they must run before LoadValues writes
        // into them.
        _tabs.TabPages.Add(BuildNwsPage());
        _tabs.TabPages.Add(BuildDisplayPage());
        _tabs.TabPages.Add(BuildCountiesPage());
        _tabs.TabPages.Add(BuildOperatorsPage());
        _tabs.TabPages.Add(BuildServerPage());

        var saveButton = FormLayoutHelper.CreateActionButton("Save", 90);
        saveButton.Click += (_, _) => SaveAndClose();
        var cancelButton = FormLayoutHelper.CreateActionButton("Cancel", 90, DialogResult.Cancel);
        cancelButton.Click += (_, _) => Close();
        var buttonPanel = FormLayoutHelper.CreateRightAlignedButtonPanel(cancelButton, saveButton);
        buttonPanel.Dock = DockStyle.Bottom;
        buttonPanel.Padding = new Padding(8);

        // The button panel is added after the tab control, so it sits behind it in z-order and is
        // docked first; the Fill-docked tabs then take the space left above it.
        Controls.Add(_tabs);
        Controls.Add(buttonPanel);
        // Esc presses Cancel, which closes the dialog without calling Save.
        CancelButton = cancelButton;

        LoadValues(AppSettingsService.Current);
        Shown += (_, _) => SelectField(field);
    }

    /// <summary>
    /// Reads a county file: names one per line or separated by commas, trimmed, blanks dropped.
    /// </summary>
    internal static List<string> ReadCountyFile(string path)
    {
        // Example: "Adams, Brown" followed by two CRLF line breaks and " Clinton " splits into
        // "Adams", " Brown" and " Clinton ", since the split drops the empty pieces between the
        // breaks. Trimming then gives Adams, Brown and Clinton. Whitespace-only pieces survive the
        // split, so the Length check drops them after Trim. Duplicates are kept, and read errors
        // from File.ReadAllText reach the caller.
        return File.ReadAllText(path)
            .Split(new[] { '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(c => c.Trim())
            .Where(c => c.Length > 0)
            .ToList();
    }

    private void SelectField(SettingsField field)
    {
        // Only these four fields have a target. Any other value, including None, leaves the tab
        // and the focus as they are.
        Control? target = field switch
        {
            SettingsField.CallingEntity => _callingEntityText,
            SettingsField.ContactEmail => _contactEmailText,
            SettingsField.CoverageCounties => _countyText,
            SettingsField.Operators => _operatorsGrid,
            _ => null
        };
        if (target == null)
            return;

        // Each field's page is the tab it was built on.
        _tabs.SelectedTab = (TabPage)target.Parent!.Parent!;
        // Focus comes after the tab switch, because a control on a tab that is not showing cannot
        // receive focus.
        target.Focus();
    }

    /// <summary>
    /// Overwrites every input from the given settings, so any unsaved edit in the dialog is lost.
    /// The constructor calls it, and so do ProvisionAsync and RefreshConfigAsync after a successful
    /// server call.
    /// </summary>
    private void LoadValues(AppSettings settings)
    {
        _callingEntityText.Text = settings.NwsCallingEntity;
        _contactEmailText.Text = settings.NwsApiCallEmail;
        _state1Text.Text = settings.NwsState;
        _state2Text.Text = settings.NwsState2;
        _state3Text.Text = settings.NwsState3;
        // Clamps into the input's range: a stored 0 shows as 1, and a stored 5000 shows as 3600.
        _pollingSecondsInput.Value = Math.Max(_pollingSecondsInput.Minimum,
            Math.Min(_pollingSecondsInput.Maximum, settings.AlertPollingSeconds));
        _radarStationText.Text = settings.NwsRadarStation;
        _demoModeCheck.Checked = settings.EnableDemoMode;

        _databaseFileText.Text = settings.DatabaseFile;
        _showAlertDetailCheck.Checked = settings.ShowAlertDetailTab;
        _showRadarMapCheck.Checked = settings.ShowRadarMapTab;
        _showArchiveCheck.Checked = settings.ShowArchiveTab;
        _showSkypeButtonCheck.Checked = settings.ShowSkypeMessageButton;
        _acknowledgeOnIncidentCheck.Checked = settings.AcknowledgeOnIncident;
        _copyAlertTitleCheck.Checked = settings.CopyAlertToIncidentTitle;
        _mapLatitudeInput.Value = (decimal)settings.DefaultMapLatitude;
        _mapLongitudeInput.Value = (decimal)settings.DefaultMapLongitude;
        // Same guard for zoom: a stored 0 shows as 1, and 25 shows as 19.
        _mapZoomInput.Value = Math.Max(1, Math.Min(19, settings.DefaultMapZoom));

        SetCounties(settings.CoverageCounties);

        // Clears the rows first so a reload after provisioning does not duplicate operators; the
        // grid's blank new-entry row stays at the end.
        _operatorsGrid.Rows.Clear();
        foreach (var op in settings.Operators)
            _operatorsGrid.Rows.Add(op.Name, op.Callsign);

        _portalUrlText.Text = settings.ApiBaseUrl;
        // IsProvisioned picks the status text; GroupId is shown only when the install is
        // provisioned.
        _provisioningStatusLabel.Text = settings.IsProvisioned
            ? $"Provisioned (group {settings.GroupId})"
            : "Not provisioned";
    }

    /// <summary>
    /// Writes each input into the settings object from AppSettingsService.Current and then saves
    /// it. State codes and the radar station are stored in upper case, so " oh " becomes OH.
    /// </summary>
    private void SaveAndClose()
    {
        var settings = AppSettingsService.Current;
        settings.NwsCallingEntity = _callingEntityText.Text.Trim();
        settings.NwsApiCallEmail = _contactEmailText.Text.Trim();
        settings.NwsState = _state1Text.Text.Trim().ToUpperInvariant();
        settings.NwsState2 = _state2Text.Text.Trim().ToUpperInvariant();
        settings.NwsState3 = _state3Text.Text.Trim().ToUpperInvariant();
        settings.AlertPollingSeconds = (int)_pollingSecondsInput.Value;
        settings.NwsRadarStation = _radarStationText.Text.Trim().ToUpperInvariant();
        settings.EnableDemoMode = _demoModeCheck.Checked;

        settings.DatabaseFile = _databaseFileText.Text.Trim();
        settings.ShowAlertDetailTab = _showAlertDetailCheck.Checked;
        settings.ShowRadarMapTab = _showRadarMapCheck.Checked;
        settings.ShowArchiveTab = _showArchiveCheck.Checked;
        settings.ShowSkypeMessageButton = _showSkypeButtonCheck.Checked;
        settings.AcknowledgeOnIncident = _acknowledgeOnIncidentCheck.Checked;
        settings.CopyAlertToIncidentTitle = _copyAlertTitleCheck.Checked;
        settings.DefaultMapLatitude = (double)_mapLatitudeInput.Value;
        settings.DefaultMapLongitude = (double)_mapLongitudeInput.Value;
        settings.DefaultMapZoom = (int)_mapZoomInput.Value;

        settings.CoverageCounties = _countiesList.Items.Cast<string>().ToList();
        // Skips the grid's new-entry row and any row with a blank name, and a missing callsign
        // becomes empty. For example, name " Net 1 " with no callsign saves as Name "Net 1" and
        // Callsign "".
        settings.Operators = _operatorsGrid.Rows.Cast<DataGridViewRow>()
            .Where(r => !r.IsNewRow && !string.IsNullOrWhiteSpace(r.Cells[0].Value?.ToString()))
            .Select(r => new OperatorEntry
            {
                Name = r.Cells[0].Value!.ToString()!.Trim(),
                Callsign = r.Cells[1].Value?.ToString()?.Trim() ?? string.Empty
            })
            .ToList();

        settings.ApiBaseUrl = _portalUrlText.Text.Trim();

        AppSettingsService.Save(settings);
        // OK tells a caller using ShowDialog that the settings were saved; the Cancel button's
        // result says they were not.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Replaces the whole list. Loading, file import and office fetch all use it, so an import
    /// discards any counties added before it.
    /// </summary>
    private void SetCounties(IEnumerable<string> counties)
    {
        _countiesList.Items.Clear();
        foreach (var county in counties)
            _countiesList.Items.Add(county);
    }

    /// <summary>
    /// A cancelled file dialog changes nothing. A read error shows a message and keeps the current
    /// list, because it is thrown before SetCounties runs.
    /// </summary>
    private void ImportCounties()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Import Counties",
            Filter = "Text Files (*.txt;*.csv)|*.txt;*.csv|All Files (*.*)|*.*"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        try
        {
            SetCounties(ReadCountyFile(dialog.FileName));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not read the county file:\n\n{ex.Message}", "Import Counties",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Replaces the list with the counties NwsApiClient returns for the office code typed beside
    /// the button. A blank code does nothing.
    /// </summary>
    private async Task FetchOfficeCountiesAsync()
    {
        var office = _officeText.Text.Trim();
        if (office.Length == 0)
            return;

        // Disabled while the request runs so a second click cannot start an overlapping fetch;
        // finally re-enables it after both success and failure.
        _fetchOfficeButton.Enabled = false;
        try
        {
            var counties = await new NwsApiClient().GetOfficeCountiesAsync(office);
            SetCounties(counties);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not fetch counties for office {office}:\n\n{ex.Message}",
                "Fetch from NWS Office", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _fetchOfficeButton.Enabled = true;
        }
    }

    /// <summary>
    /// Sends the portal URL and the provisioning code to ProvisioningService. On failure the error
    /// appears in the status label and in a message box, and nothing is saved here. On success the
    /// URL is stored and saved, the code box is cleared, and LoadValues reloads every input, which
    /// also updates the status label.
    /// </summary>
    private async Task ProvisionAsync()
    {
        var url = _portalUrlText.Text.Trim();
        _provisionButton.Enabled = false;
        try
        {
            var (success, error) = await ProvisioningService.ProvisionAsync(url, _provisioningCodeText.Text.Trim());
            if (!success)
            {
                ShowServerError("Provisioning", error);
                return;
            }

            var settings = AppSettingsService.Current;
            settings.ApiBaseUrl = url;
            AppSettingsService.Save(settings);
            _provisioningCodeText.Clear();
            LoadValues(settings);
        }
        finally
        {
            _provisionButton.Enabled = true;
        }
    }

    /// <summary>
    /// Uses the saved ApiBaseUrl and ApiToken, not the URL box, so an unsaved edit to the URL is
    /// not used. After success, the inputs are reloaded from AppSettingsService.Current, which
    /// replaces any unsaved edits.
    /// </summary>
    private async Task RefreshConfigAsync()
    {
        var settings = AppSettingsService.Current;
        _refreshConfigButton.Enabled = false;
        try
        {
            var (success, error) = await ProvisioningService.RefreshConfigAsync(settings.ApiBaseUrl, settings.ApiToken);
            if (!success)
            {
                ShowServerError("Refresh Config", error);
                return;
            }

            LoadValues(AppSettingsService.Current);
        }
        finally
        {
            _refreshConfigButton.Enabled = true;
        }
    }

    private void ShowServerError(string caption, string? error)
    {
        // A null error leaves the status label blank.
        _provisioningStatusLabel.Text = error ?? string.Empty;
        MessageBox.Show(this, error, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private TabPage BuildNwsPage()
    {
        var (page, table) = NewPage("NWS");
        _callingEntityText = AddRow(table, "Calling Entity (no spaces)", new TextBox { Dock = DockStyle.Fill });
        _contactEmailText = AddRow(table, "Contact Email", new TextBox { Dock = DockStyle.Fill });
        // The state boxes take at most two characters, and SaveAndClose upper-cases them.
        _state1Text = AddRow(table, "NWS State", new TextBox { MaxLength = 2, Width = 60 });
        _state2Text = AddRow(table, "NWS State 2", new TextBox { MaxLength = 2, Width = 60 });
        _state3Text = AddRow(table, "NWS State 3", new TextBox { MaxLength = 2, Width = 60 });
        _pollingSecondsInput = AddRow(table, "Alert Polling (seconds)",
            new NumericUpDown { Minimum = 1, Maximum = 3600, Width = 90 });
        _radarStationText = AddRow(table, "Radar Station", new TextBox { Width = 90 });
        _demoModeCheck = AddRow(table, string.Empty, new CheckBox { Text = "Demo mode (alerts from demo-alerts.json)", AutoSize = true });
        return page;
    }

    private TabPage BuildDisplayPage()
    {
        var (page, table) = NewPage("Display");
        _databaseFileText = AddRow(table, "Database File", new TextBox { Dock = DockStyle.Fill });
        _showAlertDetailCheck = AddRow(table, string.Empty, new CheckBox { Text = "Show Selected Alert Details tab", AutoSize = true });
        _showRadarMapCheck = AddRow(table, string.Empty, new CheckBox { Text = "Show Radar Map tab", AutoSize = true });
        _showArchiveCheck = AddRow(table, string.Empty, new CheckBox { Text = "Show Archive tab", AutoSize = true });
        _showSkypeButtonCheck = AddRow(table, string.Empty, new CheckBox { Text = "Show Skype Message button", AutoSize = true });
        _acknowledgeOnIncidentCheck = AddRow(table, string.Empty, new CheckBox { Text = "Acknowledge an alert when an incident is made from it", AutoSize = true });
        _copyAlertTitleCheck = AddRow(table, string.Empty, new CheckBox { Text = "Copy the alert to the incident title", AutoSize = true });
        _mapLatitudeInput = AddRow(table, "Default Map Latitude",
            new NumericUpDown { Minimum = -90, Maximum = 90, DecimalPlaces = 4, Increment = 0.01m, Width = 110 });
        _mapLongitudeInput = AddRow(table, "Default Map Longitude",
            new NumericUpDown { Minimum = -180, Maximum = 180, DecimalPlaces = 4, Increment = 0.01m, Width = 110 });
        _mapZoomInput = AddRow(table, "Default Map Zoom",
            new NumericUpDown { Minimum = 1, Maximum = 19, Width = 60 });
        return page;
    }

    private TabPage BuildCountiesPage()
    {
        var (page, table) = NewPage("Counties");
        _countyText = AddRow(table, "County", new TextBox { Dock = DockStyle.Fill });
        // Multi-select lets Remove delete several counties in one click.
        _countiesList = new ListBox { Dock = DockStyle.Fill, Height = 220, SelectionMode = SelectionMode.MultiExtended };
        _countyText.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            // Keeps the Enter key from going on to the text box once it has added the county.
            e.SuppressKeyPress = true;
            AddCounty();
        };

        var addButton = FormLayoutHelper.CreateActionButton("Add");
        addButton.Click += (_, _) => AddCounty();
        var removeButton = FormLayoutHelper.CreateActionButton("Remove");
        removeButton.Click += (_, _) =>
        {
            // Copies the selection to a list first, because removing items changes SelectedItems
            // while it is being enumerated.
            foreach (var item in _countiesList.SelectedItems.Cast<object>().ToList())
                _countiesList.Items.Remove(item);
        };
        var importButton = FormLayoutHelper.CreateActionButton("Import Counties");
        importButton.Click += (_, _) => ImportCounties();
        // Starts as ILN each time the dialog opens; this code is not written to the settings.
        _officeText = new TextBox { Text = "ILN", Width = 60, Margin = new Padding(12, 4, 4, 0) };
        _fetchOfficeButton = FormLayoutHelper.CreateActionButton("Fetch from NWS Office");
        _fetchOfficeButton.Click += async (_, _) => await FetchOfficeCountiesAsync();

        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
        buttons.Controls.AddRange(new Control[] { addButton, removeButton, importButton, _officeText, _fetchOfficeButton });

        AddRow(table, string.Empty, buttons);
        AddRow(table, "Coverage Counties", _countiesList);
        return page;
    }

    private void AddCounty()
    {
        var county = _countyText.Text.Trim();
        // Blank text, or a county already in the list, is ignored and left in the box; the box is
        // cleared only when a county is added.
        if (county.Length == 0 || _countiesList.Items.Contains(county))
            return;
        _countiesList.Items.Add(county);
        _countyText.Clear();
    }

    private TabPage BuildOperatorsPage()
    {
        var (page, table) = NewPage("Operators");
        // AllowUserToAddRows gives a blank trailing row for new operators, which SaveAndClose
        // skips.
        _operatorsGrid = new DataGridView
        {
            Dock = DockStyle.Fill,
            Height = 300,
            AllowUserToAddRows = true,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = Color.White
        };
        // Column 0 is Name and column 1 is Callsign, the cell indexes SaveAndClose reads.
        _operatorsGrid.Columns.Add("Name", "Name");
        _operatorsGrid.Columns.Add("Callsign", "Callsign");
        AddRow(table, "Operators", _operatorsGrid);
        return page;
    }

    private TabPage BuildServerPage()
    {
        var (page, table) = NewPage("Group Server");
        _portalUrlText = AddRow(table, "Web Portal URL", new TextBox { Dock = DockStyle.Fill });
        _provisioningCodeText = AddRow(table, "Provisioning Code", new TextBox { Dock = DockStyle.Fill });

        _provisionButton = FormLayoutHelper.CreateActionButton("Provision");
        _provisionButton.Click += async (_, _) => await ProvisionAsync();
        _refreshConfigButton = FormLayoutHelper.CreateActionButton("Refresh Config");
        _refreshConfigButton.Click += async (_, _) => await RefreshConfigAsync();
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        buttons.Controls.AddRange(new Control[] { _provisionButton, _refreshConfigButton });
        AddRow(table, string.Empty, buttons);

        // LoadValues fills this with the provisioned state, and ShowServerError fills it with the
        // last error.
        _provisioningStatusLabel = AddRow(table, "Status", new Label { AutoSize = true, Margin = new Padding(0, 6, 0, 0) });
        return page;
    }

    private static (TabPage Page, TableLayoutPanel Table) NewPage(string title)
    {
        var page = new TabPage(title) { BackColor = Color.White };
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            AutoScroll = true,
            Padding = new Padding(12)
        };
        // The label column is a fixed 180 pixels scaled for DPI; the control column takes the rest
        // of the width.
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, FormLayoutHelper.ScalePixels(180)));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        page.Controls.Add(table);
        return (page, table);
    }

    private static T AddRow<T>(TableLayoutPanel table, string label, T control) where T : Control
    {
        // RowCount++ yields the old count as this row's index, so the first call uses row 0 and
        // leaves RowCount at 1. Returning the control lets callers assign a field in the same
        // expression.
        var row = table.RowCount++;
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 6, 8, 0) }, 0, row);
        table.Controls.Add(control, 1, row);
        return control;
    }
}
