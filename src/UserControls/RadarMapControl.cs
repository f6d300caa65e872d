/*
 * Hosts a WebView2 browser that shows the National Weather Service radar page for one station and
 * lets the user choose a view or reload it. The constructor builds the controls first and then
 * starts browser setup without waiting for it; until that setup finishes, a white loading panel
 * covers the area and navigation requests are ignored. The station code comes from app settings
 * and is read again on each refresh. The layer drop-down and the refresh button both end in the
 * same navigation method, which builds the page address from the current station and the chosen
 * view.
 */
#nullable disable
using Microsoft.Web.WebView2.WinForms;
using SkywarnIlnLogger.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SkywarnIlnLogger.UserControls
{
    /// <summary>
    /// Interactive radar map using official NWS Weather.gov radar viewer.
    /// Uses WebView2 to display the official NWS radar at radar.weather.gov
    /// </summary>
    public sealed class RadarMapControl : UserControl
    {
        private WebView2 _webView;
        private Panel _loadingPanel;
        private Label _loadingLabel;
        private Button _refreshButton;
        private ComboBox _layerCombo;
        private Label _statusLabel;
        private System.ComponentModel.IContainer? components = null;

        /// <summary>
        /// Station code used in the radar address; it is filled at startup and may be replaced on
        /// refresh, falling back to the built-in default when settings hold a blank value.
        /// </summary>
        private string _currentRadarStation = string.Empty;

        // NWS radar layer options
        private static readonly Dictionary<string, string> RadarLayers = new()
        {
            { "Standard View", "standard" },
            { "Enhanced View", "enhanced" },
            { "Base Reflectivity", "standard" },
            { "Composite Reflectivity", "standard" },
            { "Storm Relative Velocity", "standard" }
        };

        public RadarMapControl()
        {
            InitializeComponent();
            BuildLayout();
            // The setup task is discarded rather than awaited because its own catch blocks report
            // failures on the loading label. It must run after BuildLayout, since it writes to the
            // status and loading labels before its first await.
            _ = InitializeRadarAsync();
        }

        private void BuildLayout()
        {
            this.SuspendLayout();
            this.BackColor = Color.White;

            // ── Control panel ──────────────────────────────────────────────
            var controlPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 50,
                BackColor = ThemeColors.Chrome,
                Padding = new Padding(12, 8, 12, 8)
            };

            var layout = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = false
            };

            var layerLabel = new Label
            {
                Text = "Radar View:",
                AutoSize = true,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = ThemeColors.TextOnDark,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 8, 8, 0)
            };

            _layerCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 180,
                Font = new Font("Segoe UI", 9.5f),
                Margin = new Padding(0, 5, 12, 0)
            };
            _layerCombo.Items.AddRange(RadarLayers.Keys.ToArray());
            // The first item is selected before the change handler is attached, so building the
            // layout does not trigger a navigation.
            _layerCombo.SelectedIndex = 0;
            _layerCombo.SelectedIndexChanged += LayerCombo_SelectedIndexChanged;

            _refreshButton = new Button
            {
                Text = "↻ Refresh",
                AutoSize = true,
                Height = 32,
                Font = new Font("Segoe UI", 9.5f),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = ThemeColors.AmberAccent,
                Margin = new Padding(0, 5, 12, 0),
                Cursor = Cursors.Hand
            };
            _refreshButton.FlatAppearance.BorderColor = Color.FromArgb(200, 130, 0);
            _refreshButton.Click += RefreshButton_Click;

            _statusLabel = new Label
            {
                Text = "",
                AutoSize = true,
                Font = new Font("Segoe UI", 9f, FontStyle.Italic),
                ForeColor = Color.FromArgb(200, 200, 200),
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(12, 10, 0, 0)
            };

            layout.Controls.Add(layerLabel);
            layout.Controls.Add(_layerCombo);
            layout.Controls.Add(_refreshButton);
            layout.Controls.Add(_statusLabel);

            controlPanel.Controls.Add(layout);

            // ── Loading panel ──────────────────────────────────────────────
            _loadingPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White
            };

            _loadingLabel = new Label
            {
                Text = "Loading radar map...\n\nThis requires Microsoft Edge WebView2 Runtime.",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 11f),
                ForeColor = Color.Gray,
                BackColor = Color.White
            };

            _loadingPanel.Controls.Add(_loadingLabel);

            // The fill panel is added before the top-docked bar so the bar keeps its 50-pixel
            // strip and the loading panel takes the rest.
            this.Controls.Add(_loadingPanel);
            this.Controls.Add(controlPanel);

            this.ResumeLayout();
        }

        /// <summary>Reads the current radar station from settings, then loads the NWS radar page.</summary>
        private async Task InitializeRadarAsync()
        {
            try
            {
                _currentRadarStation = AppSettingsService.Current.NwsRadarStation;
                if (string.IsNullOrWhiteSpace(_currentRadarStation))
                    _currentRadarStation = "KILN"; // Default to Wilmington, OH

                _statusLabel.Text = $"Radar Station: {_currentRadarStation}";

                // Initialize WebView2
                _webView = new WebView2
                {
                    Dock = DockStyle.Fill,
                    Visible = false
                };

                // The browser starts hidden and is brought to the front, so once shown it covers
                // the loading panel in the space below the control bar.
                Controls.Add(_webView);
                _webView.BringToFront();

                // Creates the browser engine with the default environment. A missing runtime
                // throws here, and execution skips to a catch block, leaving the browser hidden
                // and the loading panel visible.
                await _webView.EnsureCoreWebView2Async(null);

                // Configure WebView2 settings
                _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                // Once this await has completed, the core object is set, so LoadRadarMap will
                // navigate instead of returning early.
                _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                _webView.CoreWebView2.Settings.IsZoomControlEnabled = false;

                // Navigate to NWS radar
                LoadRadarMap();

                // The browser is shown and the loading panel hidden only after navigation has
                // started. On any failure neither line runs, so the error text stays visible.
                _webView.Visible = true;
                _loadingPanel.Visible = false;
            }
            catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException)
            {
                _loadingLabel.Text = "⚠ WebView2 Runtime Not Found\n\n" +
                    "Microsoft Edge WebView2 Runtime is required to display the radar map.\n\n" +
                    "Download from:\nhttps://go.microsoft.com/fwlink/p/?LinkId=2124703";
                _loadingLabel.ForeColor = Color.FromArgb(180, 40, 40);
            }
            catch (Exception ex)
            {
                _loadingLabel.Text = $"⚠ Error Loading Radar Map\n\n{ex.Message}\n\n" +
                    "Please ensure Microsoft Edge WebView2 Runtime is installed.";
                _loadingLabel.ForeColor = Color.FromArgb(180, 40, 40);
            }
        }

        /// <summary>Navigates the WebView2 to the NWS radar page for the current station and layer.</summary>
        private void LoadRadarMap()
        {
            // Returns without doing anything while setup is still running or after it has failed.
            // A layer change or refresh made at that time is therefore lost, not queued.
            if (_webView?.CoreWebView2 == null)
                return;

            string selectedLayer = _layerCombo.SelectedItem?.ToString() ?? "Standard View";
            // Example: the station is KILN and the selection is Enhanced View. The value found is
            // enhanced, and the path ends in station/KILN/enhanced. An unknown caption falls back
            // to standard.
            string layerValue = RadarLayers.GetValueOrDefault(selectedLayer, "standard");

            string url = $"https://radar.weather.gov/station/{_currentRadarStation}/{layerValue}";
            
            _webView.CoreWebView2.Navigate(url);
        }

        private void RefreshButton_Click(object? sender, EventArgs e)
        {
            // Re-read radar station in case it changed
            string newStation = AppSettingsService.Current.NwsRadarStation;
            if (string.IsNullOrWhiteSpace(newStation))
                newStation = "KILN";

            // The status text changes only when the station differs. The page is reloaded on every
            // click either way.
            if (newStation != _currentRadarStation)
            {
                _currentRadarStation = newStation;
                _statusLabel.Text = $"Radar Station: {_currentRadarStation}";
            }

            LoadRadarMap();
        }

        private void LayerCombo_SelectedIndexChanged(object? sender, EventArgs e)
        {
            // Every selection change triggers a new navigation with the current station.
            LoadRadarMap();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _webView?.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            AutoScaleMode = AutoScaleMode.Font;
        }
    }
}
