/*
 * Runs the main window of the console. It loads saved settings, builds a tabbed set of user
 * controls with a menu bar and status strip, and wires the controls' events so that a change in
 * one control refreshes the others and the status strip. Two WinForms timers drive background
 * work: one refreshes alerts and then runs a sync cycle at the configured interval, and the other
 * pings a server every 30 seconds when the install is provisioned. Settings must be loaded before
 * BuildUi, and BuildUi must run before the first data loads, because those loads dereference the
 * control fields it assigns. Accepting the settings dialog re-applies county and operator lists
 * and shows or hides optional tabs without a restart.
 */
using System;
using System.Drawing;
using System.Data;
using System.IO;
using System.Windows.Forms;
using System.Threading.Tasks;
using SkywarnIlnLogger.Data;
using SkywarnIlnLogger.Models;
using SkywarnIlnLogger.Services;
using System.Net.Http;
using SkywarnIlnLogger.Utilities;
using System.Collections.Generic;
using System.Linq;
using SkywarnIlnLogger.UserControls;
using System.Reflection;

namespace SkywarnIlnLogger;

/// <summary>
/// Every control field below stays null until BuildUi runs, which is why later code uses the
/// null-forgiving operator on them.
/// </summary>
public class MainForm : Form
{
    /// <summary>
    /// Created only for provisioned installs and null otherwise, so the close handler uses
    /// null-conditional calls.
    /// </summary>
    private System.Windows.Forms.Timer? _connectivityTimer;
    // Tabs
    private TabControl? _mainTabs;
    /// <summary>
    /// Assigned by the Build...Tab methods, which BuildUi calls on every start, so these are
    /// non-null once the constructor has passed BuildUi.
    /// </summary>
    private AlertsControl? _alertsControl;
    private IncidentLogControl? _incidentLogControl;
    private SpotterReportsControl? _spotterReportsControl;
    /// <summary>
    /// Set even when the Archive tab is hidden, because BuildArchiveTab always runs;
    /// LoadStaticLists depends on that.
    /// </summary>
    private ArchiveControl? _archiveControl;
    private ExportsControl? _exportsControl;
    /// <summary>
    /// Created in BuildUi after the tab builders have wired handlers that use it, so those handlers
    /// must not fire before it is assigned.
    /// </summary>
    private StatusStripControl? _statusStripControl;

    // Active Alerts narrative editor
    private readonly HttpClient _httpClient = HttpClientFactory.Create();
    /// <summary>
    /// Assigned inside BuildUi by BuildActiveAlertsNarrativeTab; the alert-selection handler writes
    /// into it whether or not its tab is shown.
    /// </summary>
    private RichTextBox _activeAlertsNarrativeEditor = null!;
    /// <summary>
    /// Kept while removed from the TabControl so ReloadRuntimeSettings can re-insert the same page
    /// and its contents.
    /// </summary>
    private TabPage _alertDetailTab = null!;
    /// <summary>
    /// Built on every start for the same reason: the page can be toggled in and out at runtime.
    /// </summary>
    private TabPage _archiveTab = null!;
    // Alert polling
    private System.Windows.Forms.Timer? _alertPollingTimer;
    /// <summary>
    /// Hosted on the menu strip rather than in a tab, so it is reachable from every tab.
    /// </summary>
    private Button? _endEventButton;
    private RadarMapControl? _radarMapControl;
    /// <summary>
    /// Always built in BuildUi; the ShowRadarMapTab setting decides only whether it sits in the
    /// TabControl.
    /// </summary>
    private TabPage? _radarMapTab;
    private TranscriptionsControl? _transcriptionsControl;
    /// <summary>
    /// Stays null unless BoondockApiClient.IsConfigured() was true at startup;
    /// ReloadRuntimeSettings never adds or removes it.
    /// </summary>
    private TabPage? _transcriptionsTab;

    public MainForm()
    {
        // Sets only DPI scaling and the Load subscription; BuildUi later overwrites the title and
        // size set here.
        InitializeComponent();

        // Load saved settings before building UI
        AppSettingsService.Load();
        _ = new NwsApiClient(_httpClient);

        // Must come before the calls below, which dereference the control fields it assigns.
        BuildUi();

        LoadStaticLists();
        _alertsControl!.LoadRecentIncidents();
        _incidentLogControl!.LoadIncidentLog();
        _spotterReportsControl!.LoadRecentSpotterReports();
        // Stamps the status strip with the local time of this first poll, formatted like 14:05:09.
        _statusStripControl!.SetLastPoll(DateTime.Now.ToString("HH:mm:ss"));
        // Started without awaiting: the constructor returns while the first alert refresh is still
        // in flight, and nothing here observes its exceptions.
        _ = _alertsControl!.RefreshAlertsAsync();

        // Wire up database sync status
        SyncService.SyncStatusChanged += (_, msg) =>
        {
            // Invoke moves the update onto the UI thread whichever thread raises the event;
            // messages that arrive before the window handle exists are dropped.
            if (IsHandleCreated)
                Invoke(() => _statusStripControl!.SetSyncStatus(msg));
        };

        // Start alert polling timer
        InitializeAlertPolling();

        // Start server connectivity check if provisioned
        InitializeConnectivityCheck();
    }

    /// <summary>
    /// Returns early for unprovisioned installs, so neither the connection indicator nor the timer
    /// exists then.
    /// </summary>
    private void InitializeConnectivityCheck()
    {
        var settings = AppSettingsService.Current;
        if (!settings.IsProvisioned)
            return;

        _statusStripControl?.ShowConnectionStatus(true);

        // 30 000 ms gives one ping every 30 seconds; the first ping comes from the Load handler
        // below rather than waiting for a tick.
        _connectivityTimer = new System.Windows.Forms.Timer { Interval = 30_000 };
        // Each tick starts an independent async void check; the 10-second cancellation inside ends
        // every request well before the next tick.
        _connectivityTimer.Tick += (_, _) => CheckServerConnectivityAsync();
        _connectivityTimer.Start();
        // The connectivity timer is stopped and disposed on close; Dispose below handles only the
        // polling timer.
        FormClosed += (_, _) =>
        {
            _connectivityTimer?.Stop();
            _connectivityTimer?.Dispose();
        };

        // Check immediately on load
        Load += (_, _) => CheckServerConnectivityAsync();
    }

    /// <summary>
    /// Declared async void so it can serve as a timer and Load target; failures of the request are
    /// caught inside, so they do not reach the message loop.
    /// </summary>
    private async void CheckServerConnectivityAsync()
    {
        var settings = AppSettingsService.Current;
        // Checked on every call because the form may already be disposed when a tick or Load
        // arrives.
        if (!settings.IsProvisioned || IsDisposed)
            return;

        bool isOnline = false;
        string? failReason = null;

        try
        {
            // Cancels the send after 10 seconds; the cancellation surfaces as
            // OperationCanceledException and is reported as a timeout.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
            // TrimEnd drops a trailing slash from the base URL before "/api/ping" is appended, so
            // the path never contains "//".
            using var request = new HttpRequestMessage(HttpMethod.Get,
                settings.ApiBaseUrl.TrimEnd('/') + "/api/ping");
            // Removes a "Bearer " prefix the stored token may carry, so the header never reads
            // "Bearer Bearer ..."; Replace strips that text anywhere in the token, not only at the
            // start.
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",
                    settings.ApiToken.Replace("Bearer ", "").Trim());

            // ResponseHeadersRead completes once headers arrive; only the status code is used and
            // the body is never read.
            using var response = await _httpClient.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, cts.Token);

            // Any non-2xx status counts as offline, with a reason such as "HTTP 401 Unauthorized"
            // built from the code and reason phrase.
            isOnline = response.IsSuccessStatusCode;
            if (!isOnline)
                failReason = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
        }
        catch (OperationCanceledException)
        {
            // This catch must stay ahead of the general one, since OperationCanceledException
            // derives from Exception and would otherwise be reported by its raw message.
            isOnline = false;
            failReason = "Request timed out (>10s)";
        }
        catch (Exception ex)
        {
            isOnline = false;
            // Any other failure, such as a refused connection or name lookup error, reports the
            // exception's own message.
            failReason = ex.Message;
        }

        // The form can close during the await, so disposal is checked again before touching the
        // status strip.
        if (!IsDisposed)
            _statusStripControl?.SetConnectionStatus(isOnline, failReason);
    }

    private void BuildUi()
    {
        // Layout stays suspended while tabs, menu and status strip are added, then resumes once at
        // the end.
        SuspendLayout();

        // Uses the informational version with any "+metadata" suffix removed, so "1.2.0+abc123"
        // shows as "1.2.0"; a fixed fallback applies when the attribute is missing.
        var assemblyVersion = Assembly
            .GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion?.Split('+')[0]
            ?? "0.1.0-alpha.1";

        Text = $"Skywarn Operations Console - NWS ILN ({assemblyVersion})";
        StartPosition = FormStartPosition.CenterScreen;
        Width = 1700;
        Height = 980;
        MinimumSize = new Size(1400, 800);
        BackColor = ThemeColors.FormBackground;

        // Load icon from embedded resources (works in both debug and release modes)
        using var iconStream = typeof(MainForm).Assembly.GetManifestResourceStream("SkywarnIlnLogger.icon.ico");
        // The icon comes from an embedded resource, so no file on disk is needed; without that
        // resource the default icon stays.
        if (iconStream != null)
            Icon = new Icon(iconStream);

        // OwnerDrawFixed hands all tab-header painting to MainTabs_DrawItem.
        _mainTabs = new TabControl
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 10, FontStyle.Regular),
            DrawMode = TabDrawMode.OwnerDrawFixed,
            Padding = new Point(18, 6),
            SizeMode = TabSizeMode.Normal
        };
        _mainTabs.DrawItem += MainTabs_DrawItem;

        // The optional tabs are built whether or not they are shown now, so ReloadRuntimeSettings
        // can toggle them later.
        _alertDetailTab = BuildActiveAlertsNarrativeTab();
        _archiveTab = BuildArchiveTab();
        _radarMapTab = BuildRadarMapTab();

        // Create transcriptions tab if configured
        if (Services.BoondockApiClient.IsConfigured())
        {
            _transcriptionsTab = BuildTranscriptionsTab();
        }

        // Add order fixes positions: Alerts is always index 0, which the incident-selection
        // handler and the Alert Detail re-insert at index 1 rely on, and Exports is always last,
        // which the Archive and Radar re-inserts rely on.
        _mainTabs.TabPages.Add(BuildAlertsTab());
        if (AppSettingsService.Current.ShowAlertDetailTab)
            _mainTabs.TabPages.Add(_alertDetailTab);
        _mainTabs.TabPages.Add(BuildIncidentLogTab());
        _mainTabs.TabPages.Add(BuildSpotterReportsTab());
        if (AppSettingsService.Current.ShowRadarMapTab)
            _mainTabs.TabPages.Add(_radarMapTab);
        if (AppSettingsService.Current.ShowArchiveTab)
            _mainTabs.TabPages.Add(_archiveTab);
        if (_transcriptionsTab != null)
            _mainTabs.TabPages.Add(_transcriptionsTab);
        _mainTabs.TabPages.Add(BuildExportsTab());

        // "End Event" button pinned to the top-right of the menu bar.
        _endEventButton = new Button
        {
            Text      = "End Event",
            FlatStyle = FlatStyle.Flat,
            Font      = new Font("Segoe UI", 9, FontStyle.Bold),
            ForeColor = System.Drawing.Color.White,
            BackColor = System.Drawing.Color.FromArgb(180, 40, 40),
            Width     = 110,
            Height    = 24,
            Cursor    = Cursors.Hand,
        };
        // Darker border and a brighter hover fill for the red flat-style button.
        _endEventButton.FlatAppearance.BorderColor            = System.Drawing.Color.FromArgb(140, 30, 30);
        _endEventButton.FlatAppearance.MouseOverBackColor     = System.Drawing.Color.FromArgb(210, 50, 50);
        _endEventButton.Click += EndEventButton_Click;

        _statusStripControl = new StatusStripControl();

        // Build menu bar
        var mainMenu = new MenuStrip
        {
            BackColor = ThemeColors.Chrome,
            Renderer = new ToolStripProfessionalRenderer(new CharcoalColorTable())
        };

        // File Menu
        var fileMenu = new ToolStripMenuItem("File")
        {
            ForeColor = ThemeColors.TextOnDark
        };
        var settingsMenuItem = new ToolStripMenuItem("Settings…")
        {
            ForeColor = ThemeColors.TextOnDark
        };
        settingsMenuItem.Click += (_, _) => OpenSettings();
        var exitMenuItem = new ToolStripMenuItem("Exit")
        {
            ForeColor = ThemeColors.TextOnDark
        };
        // Application.Exit closes open forms, which raises FormClosed and stops the connectivity
        // timer.
        exitMenuItem.Click += (_, _) => Application.Exit();

        fileMenu.DropDownItems.Add(settingsMenuItem);
        fileMenu.DropDownItems.Add(new ToolStripSeparator());
        fileMenu.DropDownItems.Add(exitMenuItem);
        mainMenu.Items.Add(fileMenu);

        // Help Menu
        var helpMenu = new ToolStripMenuItem("Help")
        {
            ForeColor = ThemeColors.TextOnDark
        };
        var viewChangeLogMenuItem = new ToolStripMenuItem("Change Log…")
        {
            ForeColor = ThemeColors.TextOnDark
        };
        viewChangeLogMenuItem.Click += (_, _) => ShowChangeLog();
        var checkUpdatesMenuItem = new ToolStripMenuItem("Check for Updates…")
        {
            ForeColor = ThemeColors.TextOnDark
        };
        // Awaited inside the handler so the UI keeps pumping messages during the network calls.
        checkUpdatesMenuItem.Click += async (_, _) => await CheckForUpdatesAsync();
        var aboutMenuItem = new ToolStripMenuItem("About…")
        {
            ForeColor = ThemeColors.TextOnDark
        };
        aboutMenuItem.Click += (_, _) => ShowAboutDialog();

        helpMenu.DropDownItems.Add(viewChangeLogMenuItem);
        helpMenu.DropDownItems.Add(checkUpdatesMenuItem);
        helpMenu.DropDownItems.Add(new ToolStripSeparator());
        helpMenu.DropDownItems.Add(aboutMenuItem);
        mainMenu.Items.Add(helpMenu);

        // Add End Event button to the right side of the menu bar
        var endEventHost = new ToolStripControlHost(_endEventButton)
        {
            Alignment = ToolStripItemAlignment.Right,
            Margin    = new Padding(0, 0, 8, 0)
        };
        mainMenu.Items.Add(endEventHost);

        MainMenuStrip = mainMenu;

        // Docking lays out later-added controls first, so the menu and status strip take their
        // edges before the Fill-docked tabs take the rest.
        Controls.Add(_mainTabs);
        Controls.Add(_statusStripControl);
        Controls.Add(mainMenu);
        ResumeLayout();

    }

    private void EndEventButton_Click(object? sender, EventArgs e)
    {
        // Button2 (No) is the default, so pressing Enter does not close incidents.
        var result = MessageBox.Show(
            "This will close ALL incidents that are not currently in \"Closed\" status.\n\n" +
            "Are you sure you want to end the event?",
            "End Event", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);

        if (result != DialogResult.Yes)
            return;

        // CloseAllOpen returns how many incidents it closed; that count is shown as is, including
        // 0.
        int closedCount = IncidentRepository.CloseAllOpen();
        MessageBox.Show($"{closedCount} incident(s) have been closed.",
            "End Event", MessageBoxButtons.OK, MessageBoxIcon.Information);

        // Refresh alert status so the Active Alerts / New Alerts counters reset
        _alertsControl!.LoadRecentIncidents();
        // The log is reloaded too, so the newly closed statuses appear there.
        _incidentLogControl!.LoadIncidentLog();
    }

    private void OpenSettings()
    {
        // The dialog is disposed when the method exits, whatever result it returned.
        using var settingsForm = new SettingsForm();

        // Changes are applied only on OK; Cancel leaves the running state unchanged.
        if (settingsForm.ShowDialog(this) == DialogResult.OK)
        {
            ReloadRuntimeSettings();
        }
    }

    private void ShowAboutDialog()
    {
        // Shows the full informational version, including the "+metadata" suffix the title bar
        // strips.
        var assemblyVersion = Assembly
            .GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion ?? "Unknown";

        MessageBox.Show(
            $"Skywarn Operations Console\n" +
            $"Version {assemblyVersion}\n\n" +
            "©2026 Riverbend Weather Spotters - N0CALL\n\n" +
            "https://riverbend-spotters.example\n\n" +
            "This software is provided as-is with no warranties. For support, " +
            "contact the Riverbend Weather Spotters group via our website.\n\n",
            "About Skywarn Operations Console",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }
    private void ShowChangeLog()
    {
        try
        {
            // Looks for CHANGELOG.md beside the executable, not in the working directory.
            var changeLogPath = Path.Combine(AppContext.BaseDirectory, "CHANGELOG.md");
            if (!File.Exists(changeLogPath))
            {
                MessageBox.Show("Change log file not found.", "Change Log", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The whole file is read into memory and shown as plain text; Markdown is not
            // rendered.
            var changeLogContent = File.ReadAllText(changeLogPath);

            // Disposed when the method exits, after ShowDialog has returned.
            using var changeLogFont = new Font("Consolas", 9);
            using var changeLogForm = new Form
            {
                Text = "Change Log",
                Width = 800,
                Height = 600,
                StartPosition = FormStartPosition.CenterParent,
                Icon = Icon,
                ShowIcon = true,
                MinimizeBox = false,
                MaximizeBox = true
            };

            var changeLogTextBox = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                Font = changeLogFont,
                BackColor = System.Drawing.Color.White,
                Text = changeLogContent,
                WordWrap = true
            };

            // DialogResult.OK makes a click close the modal form, and AcceptButton makes Enter do
            // the same.
            var closeButton = new Button
            {
                Text = "Close",
                DialogResult = DialogResult.OK,
                Dock = DockStyle.Bottom,
                Height = 40
            };

            // The Fill text box is added first and the Bottom button second, so the button is laid
            // out first and keeps its 40 px strip.
            changeLogForm.Controls.Add(changeLogTextBox);
            changeLogForm.Controls.Add(closeButton);
            changeLogForm.AcceptButton = closeButton;

            changeLogForm.ShowDialog(this);
        }
        catch (Exception ex)
        {
            // Any read or UI failure is shown in a message box instead of propagating to the menu
            // click.
            MessageBox.Show($"Error loading change log: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ReloadRuntimeSettings()
    {
        // The polling interval is read only in InitializeAlertPolling, so a change to it takes
        // effect on the next start; the transcriptions tab is not revisited here either.
        _alertsControl?.ReloadSettings(
            AppSettingsService.Current.CoverageCounties,
            AppSettingsService.Current.Operators.Select(o => o.DisplayName).ToList());

        // Spotter and incident log lists are rebuilt from the new county list. Alerts gets
        // counties and operator names through ReloadSettings.
        _spotterReportsControl?.LoadStaticLists(AppSettingsService.Current.CoverageCounties);
        // Re-evaluates that button's visibility from the new settings.
        _spotterReportsControl?.ApplySkypeMessageButtonVisibility();
        _incidentLogControl?.LoadStaticLists(AppSettingsService.Current.CoverageCounties);

        // Show/hide Alert Detail tab based on setting
        var showAlertDetail = AppSettingsService.Current.ShowAlertDetailTab;
        // IndexOf returns -1 when the page is absent, so the sign of the index tells whether the
        // tab is currently shown.
        var detailTabIndex  = _mainTabs!.TabPages.IndexOf(_alertDetailTab);

        // Index 1 puts the page right after Alerts, matching the order BuildUi uses.
        if (showAlertDetail && detailTabIndex < 0)
            _mainTabs.TabPages.Insert(1, _alertDetailTab);
        else if (!showAlertDetail && detailTabIndex >= 0)
            _mainTabs.TabPages.Remove(_alertDetailTab);

        // Show/hide Archive tab based on setting
        var showArchive  = AppSettingsService.Current.ShowArchiveTab;
        var archiveTabIndex = _mainTabs.TabPages.IndexOf(_archiveTab);

        if (showArchive && archiveTabIndex < 0)
        {
            // Insert before Exports, which is currently the last tab.
            var exportsTabIndex = _mainTabs.TabPages.Count - 1;
            // With Alerts, Incident Log, Spotter Reports and Exports (count 4), the page goes in
            // at index 3 and Exports moves to index 4.
            _mainTabs.TabPages.Insert(exportsTabIndex, _archiveTab);
        }
        else if (!showArchive && archiveTabIndex >= 0)
        {
            _mainTabs.TabPages.Remove(_archiveTab);
        }

        // Show/hide Radar Map tab based on setting
        var showRadar  = AppSettingsService.Current.ShowRadarMapTab;
        // _radarMapTab is always built in BuildUi, which backs the null-forgiving uses here.
        var radarTabIndex = _mainTabs.TabPages.IndexOf(_radarMapTab!);
        if (showRadar && radarTabIndex < 0)
        {
            // Same before-Exports rule as Archive; if both are turned on in one pass, Archive goes
            // in first and Radar lands after it, the reverse of BuildUi's order, and both land
            // after Transcriptions when that tab exists.
            var exportsIdx = _mainTabs.TabPages.Count - 1;
            _mainTabs.TabPages.Insert(exportsIdx, _radarMapTab!);
        }
        else if (!showRadar && radarTabIndex >= 0)
        {
            _mainTabs.TabPages.Remove(_radarMapTab!);
        }
    }

    private List<string> LoadConfiguredCounties()
    {
        return AppSettingsService.Current.CoverageCounties;
    }

    private TabPage BuildAlertsTab()
    {
        var tab = new TabPage("Alerts")
        {
            BackColor = Color.WhiteSmoke
        };

        _alertsControl = new AlertsControl
        {
            Dock = DockStyle.Fill
        };

        // Forwards the new-alert and active-warning counts to the status strip.
        _alertsControl.AlertStatusChanged += (_, e) =>
        {
            _statusStripControl!.SetNewAlerts(e.NewCount);
            _statusStripControl.SetActiveWarnings(e.WarningCount);
        };

        _alertsControl.OperatorChanged += (_, operatorName) =>
        {
            _statusStripControl!.SetOperator(operatorName);
        };

        // A null selection clears the detail text; the editor is updated even while its tab is
        // hidden, so it is current when the tab is shown again.
        _alertsControl.SelectedAlertChanged += (_, alert) =>
        {
            if (alert == null)
            {
                _activeAlertsNarrativeEditor.Clear();
                return;
            }

            _activeAlertsNarrativeEditor.Text = AlertsControl.BuildAlertNarrative(alert);
        };

        // Saving an incident from Alerts reloads the log so the entry shows up without a manual
        // refresh.
        _alertsControl.IncidentSaved += (_, _) =>
        {
            _incidentLogControl!.LoadIncidentLog();
        };

        tab.Controls.Add(_alertsControl);

        return tab;
    }

    private TabPage BuildIncidentLogTab()
    {
        var tab = new TabPage("Incident Log")
        {
            BackColor = Color.WhiteSmoke
        };

        _incidentLogControl = new IncidentLogControl
        {
            Dock = DockStyle.Fill
        };

        // Selecting a log row opens that incident in the Alerts control and jumps to index 0,
        // which BuildUi always fills with Alerts.
        _incidentLogControl.IncidentSelected += (_, incidentId) =>
        {
            _alertsControl!.LoadIncident(incidentId);

            // Switch to Alerts tab (first tab)
            if (_mainTabs != null && _mainTabs.TabCount > 0)
            {
                _mainTabs.SelectedIndex = 0;
            }
        };

        tab.Controls.Add(_incidentLogControl);

        return tab;
    }

    private TabPage BuildSpotterReportsTab()
    {
        var tab = new TabPage("Spotter Reports")
        {
            BackColor = Color.WhiteSmoke
        };

        _spotterReportsControl = new SpotterReportsControl
        {
            Dock = DockStyle.Fill
        };

        tab.Controls.Add(_spotterReportsControl);

        return tab;
    }

    private TabPage BuildArchiveTab()
    {
        var tab = new TabPage("Archive")
        {
            BackColor = Color.WhiteSmoke
        };

        _archiveControl = new ArchiveControl
        {
            Dock = DockStyle.Fill
        };

        tab.Controls.Add(_archiveControl);

        return tab;
    }

    private TabPage BuildExportsTab()
    {
        var tab = new TabPage("Export and Reports")
        {
            BackColor = Color.WhiteSmoke
        };

        _exportsControl = new ExportsControl
        {
            Dock = DockStyle.Fill
        };

        tab.Controls.Add(_exportsControl);

        return tab;
    }

    /// <summary>
    /// The selected header gets a darker fill, a 3 px amber underline and bold amber text; the
    /// others get the chrome fill and light grey text.
    /// </summary>
    private void MainTabs_DrawItem(object? sender, DrawItemEventArgs e)
    {
        if (_mainTabs == null)
            return;

        TabPage page = _mainTabs.TabPages[e.Index];
        bool selected = _mainTabs.SelectedIndex == e.Index;

        Color selBg  = System.Drawing.Color.FromArgb(50, 54, 66);
        Color selFg  = ThemeColors.AmberAccent;
        Color unselFg = System.Drawing.Color.FromArgb(205, 210, 218);

        using var bgBrush = new SolidBrush(selected ? selBg : ThemeColors.Chrome);
        // The fill extends 2 px past each side of the header bounds.
        e.Graphics.FillRectangle(bgBrush, Rectangle.Inflate(e.Bounds, 2, 0));

        if (selected)
        {
            using var indPen = new Pen(ThemeColors.AmberAccent, 3);
            // Drawn at Bottom - 2 so the 3 px pen stays within the header bounds.
            e.Graphics.DrawLine(indPen, e.Bounds.Left, e.Bounds.Bottom - 2, e.Bounds.Right, e.Bounds.Bottom - 2);
        }

        Color textColor = selected ? selFg : unselFg;
        // A bold font is created only for the selected tab; the unselected path borrows the
        // TabControl's font, which must not be disposed here.
        Font font = selected
            ? new Font(_mainTabs.Font, FontStyle.Bold)
            : _mainTabs.Font;

        TextRenderer.DrawText(e.Graphics, page.Text, font, e.Bounds,
            textColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);

        if (selected)
            font.Dispose();
    }

    private TabPage BuildActiveAlertsNarrativeTab()
    {
        var tab = new TabPage("Selected Alert Details")
        {
            BackColor = Color.WhiteSmoke
        };

        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(10)
        };

        // Read-only; its text is set only by the alert-selection handler wired in BuildAlertsTab.
        _activeAlertsNarrativeEditor = new RichTextBox
        {
            Dock = DockStyle.Fill,
            Font = new Font("Consolas", 10),
            ReadOnly = true,
            BackColor = Color.White,
            WordWrap = true
        };

        panel.Controls.Add(_activeAlertsNarrativeEditor);
        tab.Controls.Add(panel);

        return tab;
    }

    private List<string> LoadConfiguredOperators()
    {
        return AppSettingsService.Current
            .Operators
            .Select(o => o.DisplayName)
            .ToList();
    }

    private void LoadStaticLists()
    {
        // Requires BuildUi to have run, since every control below is dereferenced with the
        // null-forgiving operator.
        var counties = LoadConfiguredCounties();
        var operators = LoadConfiguredOperators();

        _alertsControl!.LoadStaticLists(counties, operators);
        _incidentLogControl!.LoadStaticLists(counties);
        _spotterReportsControl!.LoadStaticLists(counties);
        _archiveControl!.LoadStaticLists();
    }

    private void MainForm_Load(object? sender, EventArgs e)
    {
        // Subscribed in InitializeComponent, so this runs when the form is first shown, after the
        // constructor has built the controls.
        _alertsControl!.SetTooltips();
    }

    private void InitializeAlertPolling()
    {
        // Settings hold seconds, so 60 becomes an interval of 60 000 ms; a value of 0 would make
        // the Interval setter throw ArgumentOutOfRangeException.
        var intervalSeconds = AppSettingsService.Current.AlertPollingSeconds;
        _alertPollingTimer = new System.Windows.Forms.Timer
        {
            Interval = intervalSeconds * 1000
        };
        _alertPollingTimer.Tick += async (sender, e) =>
        {
            // Stopped during the work so a slow poll cannot overlap the next tick; the next poll
            // comes one full interval after this one finishes.
            _alertPollingTimer!.Stop();
            try
            {
                // Set before the refresh, so it records when the poll started even if the refresh
                // fails.
                _statusStripControl!.SetLastPoll(DateTime.Now.ToString("HH:mm:ss"));
                await _alertsControl!.RefreshAlertsAsync();
                // Sync runs only after the alert refresh completes; if the refresh throws, sync is
                // skipped for this cycle.
                await SyncService.RunSyncCycleAsync();
            }
            catch (Exception)
            {
                // Silently ignore errors to avoid disrupting the polling cycle
            }
            finally
            {
                // Not restarted once the form is disposed, which ends the polling cycle.
                if (!IsDisposed)
                    _alertPollingTimer.Start();
            }
        };
        _alertPollingTimer.Start();
    }

    protected override void Dispose(bool disposing)
    {
        // Only the polling timer is released here; the connectivity timer is released by the
        // FormClosed handler.
        if (disposing)
        {
            _alertPollingTimer?.Stop();
            _alertPollingTimer?.Dispose();
        }
        base.Dispose(disposing);
    }

    // ── Radar Map ──────────────────────────────────────────────────────────

    private TabPage BuildRadarMapTab()
    {
        // Built on every start so ReloadRuntimeSettings can show the tab later.
        _radarMapControl = new RadarMapControl
        {
            Dock = DockStyle.Fill
        };
        var tab = new TabPage("Radar Map")
        {
            BackColor = System.Drawing.Color.White
        };
        tab.Controls.Add(_radarMapControl);
        return tab;
    }

    private TabPage BuildTranscriptionsTab()
    {
        // Called only when BoondockApiClient.IsConfigured() returned true in BuildUi.
        _transcriptionsControl = new TranscriptionsControl
        {
            Dock = DockStyle.Fill
        };
        var tab = new TabPage("Transcriptions")
        {
            BackColor = System.Drawing.Color.WhiteSmoke
        };
        tab.Controls.Add(_transcriptionsControl);
        return tab;
    }

    private async Task CheckForUpdatesAsync()
    {
        // A null UpdateManager means updates are unavailable; the message depends on whether an
        // initialization error log exists and can be read.
        if (Program.UpdateManager == null)
        {
            var logPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SkywarnOperatorsConsole",
                "update_error.log");

            var message = "Update checking is not available.\n\n";

            if (File.Exists(logPath))
            {
                try
                {
                    // A read failure drops into the catch, which shows the not-installed text
                    // instead of the error-log text.
                    var logContent = File.ReadAllText(logPath);
                    message += "The update system encountered an error during initialization.\n\n" +
                              "Error details have been logged to:\n" + logPath + "\n\n" +
                            "Please share this log file with support for assistance.";
                }
                catch
                {
                    message += "This application appears to be running from a development build or was not installed via the Velopack installer.\n\n" +
                              "To enable automatic updates, please install the application using the official installer from:\n" +
                              "https://github.com/riverbend-spotters/skywarn-operators-console/releases";
                }
            }
            else
            {
                message += "This application is running from a development build or was not installed via the Velopack installer.\n\n" +
                          "To enable automatic updates, please install the application using the official installer from:\n" +
                          "https://github.com/riverbend-spotters/skywarn-operators-console/releases";
            }

            MessageBox.Show(message, "Updates Not Available", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            // Show checking message
            using var progressForm = new Form
            {
                Text = "Checking for Updates",
                Width = 400,
                Height = 150,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false
            };

            var progressLabel = new Label
            {
                Text = "Checking for updates...",
                AutoSize = true,
                Location = new System.Drawing.Point(20, 40)
            };
            progressForm.Controls.Add(progressLabel);
            // Shown modeless and pumped once with DoEvents so the label paints before the await.
            progressForm.Show(this);
            Application.DoEvents();

            var updateInfo = await Program.UpdateManager.CheckForUpdatesAsync();
            // Covers the success path; if the check throws, the using declaration disposes the
            // form.
            progressForm.Close();

            // A null result means no newer release was found.
            if (updateInfo == null)
            {
                MessageBox.Show(
                    $"You are running the latest version.\n\n" +
                    $"Current version: {Program.UpdateManager.CurrentVersion}\n" +
                    $"Update source: https://github.com/riverbend-spotters/skywarn-operators-console",
                    "No Updates Available",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            var result = MessageBox.Show(
                $"A new version is available: {updateInfo.TargetFullRelease.Version}\n\n" +
                $"Current version: {Program.UpdateManager.CurrentVersion}\n\n" +
                $"Would you like to download and install the update?\n" +
                $"The application will restart after the update.",
                "Update Available",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result == DialogResult.Yes)
            {
                // Track download progress
                using var downloadForm = new Form
                {
                    Text = "Downloading Update",
                    Width = 400,
                    Height = 150,
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    StartPosition = FormStartPosition.CenterParent,
                    MaximizeBox = false,
                    MinimizeBox = false
                };

                var downloadLabel = new Label
                {
                    Text = "Downloading update...",
                    AutoSize = true,
                    Location = new System.Drawing.Point(20, 40)
                };
                downloadForm.Controls.Add(downloadLabel);
                downloadForm.Show(this);
                Application.DoEvents();

                await Program.UpdateManager.DownloadUpdatesAsync(updateInfo);

                // Closed and disposed explicitly before ApplyUpdatesAndRestart runs; the using
                // declaration's later Dispose call repeats it.
                downloadForm.Close();
                downloadForm.Dispose();

                Program.UpdateManager.ApplyUpdatesAndRestart(updateInfo);
            }
        }
        catch (Exception ex)
        {
            // Appends the inner exception's message when present, then generic troubleshooting
            // hints.
            var errorMessage = $"Failed to check for updates:\n\n{ex.Message}";
            
            if (ex.InnerException != null)
                errorMessage += $"\n\nDetails: {ex.InnerException.Message}";
            
            errorMessage += "\n\nTroubleshooting:\n" +
                          "- Ensure you have an active internet connection\n" +
                          "- Check that GitHub is accessible\n" +
                          "- Verify the application was installed via the official installer";
            
            MessageBox.Show(errorMessage, "Update Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Sets DPI auto-scaling and subscribes MainForm_Load; the title and size set here are replaced
    /// in BuildUi.
    /// </summary>
    private void InitializeComponent()
    {
        SuspendLayout();
        // 
        // MainForm
        // 
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(989, 503);
        Name = "MainForm";
        Text = "Form1";
        Load += MainForm_Load;
        ResumeLayout(false);
    }
}
