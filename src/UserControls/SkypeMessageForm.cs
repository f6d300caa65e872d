/*
 * Builds a plain-text spotter report from the strings the caller passes in plus two configured
 * values, and shows it in a read-only dialog whose text the user can copy to the clipboard. The
 * constructor reads the calling entity and the NWS office once and hands them, with the report
 * fields, to FormatSkypeMessage. It then places the result in a text box that fills the form above
 * a button panel docked at the bottom.
 */
using System.Configuration;
using System.Text;
using SkywarnIlnLogger.Utilities;

namespace SkywarnIlnLogger.UserControls;

internal sealed class SkypeMessageForm : Form
{
    private readonly TextBox _messageTextBox;

    public SkypeMessageForm(string reportTime, string county, string location, string latitude, string longitude,
        string reporter, string reportType, string magnitude, string source, string notes)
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

        string callingEntity = AppSettingsService.Current.NwsCallingEntity;
        // A missing NwsOffice key becomes an empty string, so the formatter leaves out the office
        // line instead of failing.
        string nwsOffice = ConfigurationManager.AppSettings["NwsOffice"] ?? string.Empty;
        string message = FormatSkypeMessage(callingEntity, nwsOffice, reportTime, county, location, latitude, longitude,
            reporter, reportType, magnitude, source, notes);

        // Read-only but selectable, so the user can still copy part of the message by hand.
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
            // The text box is read-only, so this copies exactly the message built when the form
            // was constructed.
            Clipboard.SetText(_messageTextBox.Text);
            MessageBox.Show(this, "Message copied to clipboard.", "Copied", MessageBoxButtons.OK, MessageBoxIcon.Information);
        };

        var closeButton = FormLayoutHelper.CreateActionButton("Close", 80);
        closeButton.Click += (_, _) => Close();

        var buttonPanel = FormLayoutHelper.CreateRightAlignedButtonPanel(closeButton, copyButton);
        buttonPanel.Dock = DockStyle.Bottom;
        buttonPanel.Padding = new Padding(6);

        // WinForms docks later-added controls first, so the panel takes the bottom strip and the
        // text box fills only the space left above it.
        Controls.Add(_messageTextBox);
        Controls.Add(buttonPanel);
        // Enter triggers the copy and Escape closes the dialog.
        AcceptButton = copyButton;
        CancelButton = closeButton;
    }

    /// <summary>
    /// The entity and office lines appear only when they are non-blank. Every report field is
    /// always written, even when empty, so an empty county still gives the line "County: ". Notes
    /// get a blank separator line and a label only when they contain text.
    /// </summary>
    private static string FormatSkypeMessage(string callingEntity, string nwsOffice, string reportTime, string county, string location,
        string latitude, string longitude, string reporter, string reportType, string magnitude, string source, string notes)
    {
        var sb = new StringBuilder();
        sb.AppendLine("=== SKYWARN SPOTTER REPORT ===");
        if (!string.IsNullOrWhiteSpace(callingEntity))
        {
            sb.AppendLine($"Entity: {callingEntity}");
        }
        if (!string.IsNullOrWhiteSpace(nwsOffice))
        {
            sb.AppendLine($"NWS Office: {nwsOffice}");
        }
        sb.AppendLine();
        sb.AppendLine($"Time: {reportTime}");
        sb.AppendLine($"County: {county}");
        sb.AppendLine($"Location: {location}");
        // Both coordinates share one line, separated by two spaces, and are written exactly as
        // passed in without any number formatting.
        sb.AppendLine($"Latitude: {latitude}  Longitude: {longitude}");
        sb.AppendLine($"Reporter: {reporter}");
        sb.AppendLine($"Type: {reportType}");
        sb.AppendLine($"Magnitude: {magnitude}");
        sb.AppendLine($"Source: {source}");
        if (!string.IsNullOrWhiteSpace(notes))
        {
            sb.AppendLine();
            sb.AppendLine($"Notes: {notes}");
        }
        return sb.ToString();
    }
}
