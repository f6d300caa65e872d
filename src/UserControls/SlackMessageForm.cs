/*
 * Turns a spotter report into Slack-markup text and shows it in a read-only dialog with copy and
 * close buttons. The constructor passes the report fields, without coordinates, to
 * FormatSlackMessage. That method reads the calling entity and the NWS office from settings
 * itself, so their values are taken when the form is built. The result fills a text box above a
 * button panel docked at the bottom.
 */
using System.Configuration;
using System.Text;
using SkywarnIlnLogger.Utilities;

namespace SkywarnIlnLogger.UserControls;

internal sealed class SlackMessageForm : Form
{
    private readonly TextBox _messageTextBox;

    public SlackMessageForm(string reportTime, string county, string location, string reporter,
        string reportType, string magnitude, string source, string notes)
    {
        FormLayoutHelper.ApplyDpiDefaults(this);
        Text = "Slack Message — Spotter Report";
        Size = new Size(520, 420);
        MinimumSize = new Size(520, 420);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ShowInTaskbar = false;

        string message = FormatSlackMessage(reportTime, county, location, reporter, reportType, magnitude, source, notes);

        _messageTextBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Font = new Font("Segoe UI", 10),
            Text = message,
            BackColor = Color.White
        };

        var copyButton = FormLayoutHelper.CreateActionButton("Copy to Clipboard", 120);
        copyButton.Click += (_, _) =>
        {
            // Copies the whole message, including the asterisk and ">" markup, so it keeps its
            // formatting when pasted into Slack.
            Clipboard.SetText(_messageTextBox.Text);
            MessageBox.Show(this, "Message copied to clipboard.", "Copied", MessageBoxButtons.OK, MessageBoxIcon.Information);
        };

        var closeButton = FormLayoutHelper.CreateActionButton("Close", 80);
        closeButton.Click += (_, _) => Close();

        var buttonPanel = FormLayoutHelper.CreateRightAlignedButtonPanel(closeButton, copyButton);
        buttonPanel.Dock = DockStyle.Bottom;
        buttonPanel.Padding = new Padding(6);

        // The text box is added before the bottom-docked panel, so the panel takes the bottom
        // strip first and the text box fills the rest.
        Controls.Add(_messageTextBox);
        Controls.Add(buttonPanel);
        AcceptButton = copyButton;
        CancelButton = closeButton;
    }

    /// <summary>
    /// In Slack markup, asterisks make text bold and a leading "&gt;" renders a line as a quote.
    /// Entity and office lines are written only when non-blank. Report fields are always written
    /// even when empty, and notes appear only when non-blank.
    /// </summary>
    private static string FormatSlackMessage(string reportTime, string county, string location,
        string reporter, string reportType, string magnitude, string source, string notes)
    {
        var sb = new StringBuilder();
        sb.AppendLine(":rotating_light: *SKYWARN SPOTTER REPORT*");
        sb.AppendLine("---");

        string callingEntity = AppSettingsService.Current.NwsCallingEntity;
        // A missing NwsOffice key becomes an empty string, so the office quote line is skipped.
        string nwsOffice = ConfigurationManager.AppSettings["NwsOffice"] ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(callingEntity))
        {
            sb.AppendLine($">*Entity:* {callingEntity}");
        }
        if (!string.IsNullOrWhiteSpace(nwsOffice))
        {
            sb.AppendLine($">*NWS Office:* {nwsOffice}");
        }
        sb.AppendLine();
        sb.AppendLine($"*Time:* {reportTime}");
        sb.AppendLine($"*County:* {county}");
        sb.AppendLine($"*Location:* {location}");
        sb.AppendLine($"*Reporter:* {reporter}");
        sb.AppendLine($"*Type:* {reportType}");
        sb.AppendLine($"*Magnitude:* {magnitude}");
        sb.AppendLine($"*Source:* {source}");
        if (!string.IsNullOrWhiteSpace(notes))
        {
            sb.AppendLine();
            sb.AppendLine($"*Notes:* {notes}");
        }
        // A blank line and a closing rule end the message, mirroring the "---" rule under the
        // header.
        sb.AppendLine();
        sb.AppendLine("---");
        return sb.ToString();
    }
}
