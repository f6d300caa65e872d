using System.Text;
using SkywarnIlnLogger.Data;
using SkywarnIlnLogger.Utilities;

namespace SkywarnIlnLogger.UserControls;

/// <summary>
/// The Export and Reports tab: the End of Action Report and the Spotter Report Summary for a date
/// range, each shown as plain text that can be saved to a file.
/// </summary>
public sealed class ExportsControl : UserControl
{
    public ExportsControl()
    {
        var endOfActionButton = FormLayoutHelper.CreateActionButton("End of Action Report…", 220);
        endOfActionButton.Click += (_, _) =>
        {
            using var dialog = new EndOfActionReportDialog();
            if (dialog.ShowDialog(this) == DialogResult.OK)
                ShowReport("End of Action Report", BuildEndOfActionReport(dialog.StartDate, dialog.EndDate));
        };

        var summaryButton = FormLayoutHelper.CreateActionButton("Spotter Report Summary…", 220);
        summaryButton.Click += (_, _) =>
        {
            using var dialog = new SpotterReportSummaryDialog();
            if (dialog.ShowDialog(this) == DialogResult.OK)
                ShowReport("Spotter Report Summary", BuildSpotterReportSummary(dialog.StartDate, dialog.EndDate));
        };

        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            Padding = new Padding(20)
        };
        panel.Controls.Add(new Label
        {
            Text = "Reports for a date range",
            AutoSize = true,
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 12)
        });
        panel.Controls.Add(endOfActionButton);
        panel.Controls.Add(summaryButton);
        Controls.Add(panel);
    }

    /// <summary>
    /// The range (local times from the dialog), then each incident opened in it, then each
    /// spotter report made in it.
    /// </summary>
    internal static string BuildEndOfActionReport(DateTime startLocal, DateTime endLocal)
    {
        var (startUtc, endUtc) = ToUtc(startLocal, endLocal);
        var incidents = IncidentRepository.GetByDateRange(startUtc, endUtc);
        var reports = SpotterReportRepository.GetByDateRange(startUtc, endUtc);

        var sb = new StringBuilder();
        sb.AppendLine("END OF ACTION REPORT");
        sb.AppendLine($"Range: {startLocal:MM/dd/yyyy HH:mm} to {endLocal:MM/dd/yyyy HH:mm}");
        sb.AppendLine();
        sb.AppendLine($"INCIDENTS ({incidents.Count})");
        foreach (var i in incidents)
        {
            sb.AppendLine($"- {i.IncidentNumber ?? "PENDING"}: {i.Title}");
            sb.AppendLine($"  Status: {i.Status}    Operator: {i.OperatorName}    Opened: {i.OpenedUtc.ToLocalTime():MM/dd/yyyy HH:mm}");
            if (!string.IsNullOrWhiteSpace(i.Narrative))
                sb.AppendLine("  " + i.Narrative.Trim().Replace("\r\n", "\n").Replace("\n", Environment.NewLine + "  "));
        }
        sb.AppendLine();
        sb.AppendLine($"SPOTTER REPORTS ({reports.Count})");
        foreach (var r in reports)
            sb.AppendLine(ReportLine(r));
        return sb.ToString();
    }

    /// <summary>
    /// Counts of the reports in the range by type and by county, then each report on a line.
    /// </summary>
    internal static string BuildSpotterReportSummary(DateTime startLocal, DateTime endLocal)
    {
        var (startUtc, endUtc) = ToUtc(startLocal, endLocal);
        var reports = SpotterReportRepository.GetByDateRange(startUtc, endUtc);

        var sb = new StringBuilder();
        sb.AppendLine("SPOTTER REPORT SUMMARY");
        sb.AppendLine($"Range: {startLocal:MM/dd/yyyy HH:mm} to {endLocal:MM/dd/yyyy HH:mm}");
        sb.AppendLine($"Total reports: {reports.Count}");
        sb.AppendLine();
        sb.AppendLine("BY TYPE");
        foreach (var group in reports.GroupBy(r => r.ReportType).OrderBy(g => g.Key))
            sb.AppendLine($"  {group.Key}: {group.Count()}");
        sb.AppendLine();
        sb.AppendLine("BY COUNTY");
        foreach (var group in reports.GroupBy(r => r.County).OrderBy(g => g.Key))
            sb.AppendLine($"  {group.Key}: {group.Count()}");
        sb.AppendLine();
        sb.AppendLine("REPORTS");
        foreach (var r in reports)
            sb.AppendLine(ReportLine(r));
        return sb.ToString();
    }

    private static string ReportLine(Models.SpotterReport r) =>
        $"- {r.ReportTimeUtc.ToLocalTime():MM/dd/yyyy HH:mm}  {r.County}  {r.LocationText}  {r.ReportType}  {r.MagnitudeText}  ({r.ReporterName})";

    /// <summary>
    /// The repositories compare stored UTC text, so the local range is converted first.
    /// </summary>
    private static (DateTime StartUtc, DateTime EndUtc) ToUtc(DateTime startLocal, DateTime endLocal) =>
        (DateTime.SpecifyKind(startLocal, DateTimeKind.Local).ToUniversalTime(),
         DateTime.SpecifyKind(endLocal, DateTimeKind.Local).ToUniversalTime());

    private void ShowReport(string title, string text)
    {
        using var form = new Form
        {
            Text = title,
            Width = 800,
            Height = 600,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false
        };
        var textBox = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            Font = new Font("Consolas", 9),
            BackColor = Color.White,
            Text = text,
            WordWrap = true
        };

        var saveButton = FormLayoutHelper.CreateActionButton("Save…", 90);
        saveButton.Click += (_, _) =>
        {
            using var dialog = new SaveFileDialog
            {
                Title = "Save " + title,
                FileName = title.Replace(' ', '_') + ".txt",
                Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*"
            };
            if (dialog.ShowDialog(form) == DialogResult.OK)
                File.WriteAllText(dialog.FileName, text);
        };
        var closeButton = FormLayoutHelper.CreateActionButton("Close", 90, DialogResult.OK);
        var buttons = FormLayoutHelper.CreateRightAlignedButtonPanel(closeButton, saveButton);
        buttons.Dock = DockStyle.Bottom;
        buttons.Padding = new Padding(6);

        form.Controls.Add(textBox);
        form.Controls.Add(buttons);
        form.CancelButton = closeButton;
        form.ShowDialog(this);
    }
}
