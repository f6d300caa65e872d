/*
 * Shows the application's running state as a row of coloured items along the bottom of a window:
 * last poll time, alert and warning counts, operator, net status, an optional connection
 * indicator, sync state, and a button that displays the NWS alerts query URL. The constructor
 * calls BuildLayout, which creates every item, so the public setters can be called any time after
 * construction. Each setter rewrites one label's text, and for sync and connection its colour as
 * well; SetConnectionStatus alone marshals itself onto the UI thread. The connection indicator and
 * its separator start hidden and appear only after ShowConnectionStatus(true).
 */
using SkywarnIlnLogger.Models;
using SkywarnIlnLogger.Services;
using SkywarnIlnLogger.Utilities;

namespace SkywarnIlnLogger.UserControls
{
    public sealed class StatusStripControl : StatusStrip
    {
        /// <summary>
        /// The null! initialisers only quiet the nullable checks; every field is assigned in
        /// BuildLayout, which the constructor runs before any other member can be used.
        /// </summary>
        private ToolStripStatusLabel _lastPollStatus = null!;
        private ToolStripStatusLabel _newAlertsStatus = null!;
        private ToolStripStatusLabel _activeWarningsStatus = null!;
        private ToolStripStatusLabel _operatorStatus = null!;
        private ToolStripStatusLabel _netStatus = null!;
        private ToolStripStatusLabel _syncStatus = null!;
        private ToolStripStatusLabel _connectionStatus = null!;
        private ToolStripStatusLabel _connectionSeparator = null!;
        private ToolStripButton _nwsQueryButton = null!;

        public StatusStripControl()
        {
            BuildLayout();
        }

        public void SetLastPoll(string text) => _lastPollStatus.Text = $"Last Poll: {text}";
        public void SetNewAlerts(int count) => _newAlertsStatus.Text = $"New Alerts: {count}";
        public void SetActiveWarnings(int count) => _activeWarningsStatus.Text = $"Active Warnings: {count}";
        /// <summary>
        /// A null or empty name shows the placeholder, matching the text BuildLayout starts with.
        /// </summary>
        public void SetOperator(string operatorName) => _operatorStatus.Text = string.IsNullOrEmpty(operatorName) ? "Operator: --" : $"Operator: {operatorName}";
        public void SetNetStatus(string status) => _netStatus.Text = $"Net Status: {status}";

        public void SetSyncStatus(string status)
        {
            _syncStatus.Text = $"Sync: {status}";
            // The match is a case-insensitive prefix test, so a status such as "sync error:
            // timeout" turns the label orange-red, while any other text restores the normal
            // colour.
            _syncStatus.ForeColor = status.StartsWith("Sync error", StringComparison.OrdinalIgnoreCase) ||
                                    status.StartsWith("Not provisioned", StringComparison.OrdinalIgnoreCase)
                ? Color.OrangeRed
                : ThemeColors.TextOnDark;
        }

        public void ShowConnectionStatus(bool show)
        {
            // The separator is toggled together with the indicator so the bar never shows a
            // dangling divider next to net status.
            _connectionSeparator.Visible = show;
            _connectionStatus.Visible = show;
        }

        public void SetConnectionStatus(bool isConnected, string? failReason = null)
        {
            // When called from a worker thread, the method re-invokes itself synchronously on the
            // thread that owns the strip and returns, so the label updates below run only on that
            // thread.
            if (InvokeRequired)
            {
                Invoke(() => SetConnectionStatus(isConnected, failReason));
                return;
            }
            _connectionStatus.Text = isConnected ? "● Connected" : "● Offline";
            // The tooltip carries the failure reason only while offline; connecting clears it, and
            // a null reason leaves it empty.
            _connectionStatus.ToolTipText = isConnected ? string.Empty : failReason ?? string.Empty;
            _connectionStatus.ForeColor = isConnected
                ? Color.FromArgb(100, 210, 100)
                : Color.FromArgb(255, 90, 70);
        }


        private void BuildLayout()
        {
            BackColor = ThemeColors.Chrome;
            ForeColor = ThemeColors.TextOnDark;
            RenderMode = ToolStripRenderMode.System;
            ShowItemToolTips = true;

            _lastPollStatus = new ToolStripStatusLabel("Last Poll: --") { ForeColor = ThemeColors.TextOnDark };
            _newAlertsStatus = new ToolStripStatusLabel("New Alerts: 0") { ForeColor = ThemeColors.AmberAccent };
            _activeWarningsStatus = new ToolStripStatusLabel("Active Warnings: 0") { ForeColor = ThemeColors.AmberAccent };
            _operatorStatus = new ToolStripStatusLabel("Operator: --") { ForeColor = ThemeColors.TextOnDark };
            _netStatus = new ToolStripStatusLabel("Net Status: Standby") { ForeColor = ThemeColors.TextOnDark };
            _syncStatus = new ToolStripStatusLabel("Sync: --") { ForeColor = ThemeColors.TextOnDark };
            _nwsQueryButton = new ToolStripButton("NWS Query")
            {
                ForeColor = ThemeColors.AmberAccent,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ToolTipText = "Click to view the current NWS API query URL"
            };
            _nwsQueryButton.Click += NwsQueryButton_Click;

            Color sepColor = Color.FromArgb(90, 95, 110);

            // Unlike the other separators, this one is kept in a field so ShowConnectionStatus can
            // hide it together with the indicator.
            _connectionSeparator = new ToolStripStatusLabel(" | ") { ForeColor = sepColor, Visible = false };
            _connectionStatus = new ToolStripStatusLabel("● Connected") { ForeColor = Color.FromArgb(100, 210, 100), Visible = false };

            Items.Add(_lastPollStatus);
            Items.Add(new ToolStripStatusLabel(" | ") { ForeColor = sepColor });
            Items.Add(_newAlertsStatus);
            Items.Add(new ToolStripStatusLabel(" | ") { ForeColor = sepColor });
            Items.Add(_activeWarningsStatus);
            Items.Add(new ToolStripStatusLabel(" | ") { ForeColor = sepColor });
            Items.Add(_operatorStatus);
            Items.Add(new ToolStripStatusLabel(" | ") { ForeColor = sepColor });
            Items.Add(_netStatus);
            Items.Add(_connectionSeparator);
            Items.Add(_connectionStatus);
            Items.Add(new ToolStripStatusLabel(" | ") { ForeColor = sepColor });
            Items.Add(_syncStatus);
            Items.Add(new ToolStripStatusLabel(" | ") { ForeColor = sepColor });
            Items.Add(_nwsQueryButton);
        }

        // Opens a small modal dialog displaying the current NWS API query URL,
        // built from the configured state setting.
        private void NwsQueryButton_Click(object? sender, EventArgs e)
        {
            // Settings are read at click time, so the URL reflects the currently configured state
            // rather than the state when the strip was built.
            AppSettings settings = AppSettingsService.Current;
            string url = NwsApiClient.BuildAlertsUrl(settings.NwsState);

            Form dialog = new()
            {
                Text = "NWS API Query URL",
                Width = 620,
                Height = 180,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                BackColor = ThemeColors.FormBackground
            };

            // The using block disposes the dialog and its child controls once ShowDialog returns.
            using (dialog)
            {
                FormLayoutHelper.ApplyDpiDefaults(dialog);

                TextBox urlBox = new()
                {
                    Text = url,
                    ReadOnly = true,
                    Font = new Font("Consolas", 10F),
                    BackColor = Color.White,
                    Dock = DockStyle.Fill,
                    MinimumSize = new Size(0, 28)
                };

                Button copyButton = FormLayoutHelper.CreateActionButton("Copy", 90, DialogResult.None);
                copyButton.Click += async (_, _) =>
                {
                    // The button reads "Copied!" for 1.5 seconds. The dialog may be closed and
                    // disposed during that wait, so the IsDisposed check runs before the text is
                    // restored.
                    Clipboard.SetText(url);
                    copyButton.Text = "Copied!";
                    await Task.Delay(1500);
                    if (!copyButton.IsDisposed)
                        copyButton.Invoke(() => copyButton.Text = "Copy");
                };

                Button closeButton = FormLayoutHelper.CreateActionButton("Close", 90, DialogResult.Cancel);
                FlowLayoutPanel buttonPanel = FormLayoutHelper.CreateRightAlignedButtonPanel(closeButton, copyButton);
                buttonPanel.Margin = new Padding(0, 12, 0, 0);

                TableLayoutPanel layout = new()
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 2,
                    Padding = new Padding(12)
                };
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.Controls.Add(urlBox, 0, 0);
                layout.Controls.Add(buttonPanel, 0, 1);
                dialog.Controls.Add(layout);

                dialog.CancelButton = closeButton;
                // Enter runs Copy and Escape runs Close.
                dialog.AcceptButton = copyButton;
                // The form containing this strip becomes the owner, which lets CenterParent place
                // the dialog over it.
                dialog.ShowDialog(FindForm()!);
            }
        }
    }
}
