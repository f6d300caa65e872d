/*
 * Drives the incident log, the alert archive and the exported reports over rows inserted straight
 * into the repositories. AddIncident stamps the opened and updated times with the same instant and
 * a fixed operator, so an incident's place in a date range depends only on the time passed in. The
 * log and archive tests change one filter control at a time and read the grid after each change.
 * Each assertion therefore shows the combined effect of every filter set so far. The report test
 * builds text for a two-hour window and checks what falls inside it.
 */
using SkywarnIlnLogger.Data;
using SkywarnIlnLogger.Models;
using SkywarnIlnLogger.UserControls;

namespace SkywarnIlnLogger.Tests;

public class LogArchiveAndReportTests
{
    /// <summary>
    /// Returns the id that Insert gives the new row.
    /// </summary>
    private static int AddIncident(string title, string status, DateTime openedUtc, string narrative = "")
    {
        return IncidentRepository.Insert(new Incident
        {
            Title = title, Status = status, Narrative = narrative, OperatorName = "Jane Doe",
            OpenedUtc = openedUtc, UpdatedUtc = openedUtc
        });
    }

    [Fact]
    public void IncidentLog_FiltersByOpenStatus_SearchAndCountyFocus()
    {
        TestSupport.FreshInstall();
        AddIncident("Tree down in Clinton", "Open", DateTime.UtcNow);
        AddIncident("Hail report", "Open", DateTime.UtcNow, "Quarter hail near Lebanon, Warren");
        AddIncident("Closed flood", "Closed", DateTime.UtcNow);
        // Opened a year ago and still Open. It is missing from every list below, so the log also
        // limits rows by date, not only by status.
        AddIncident("Last year", "Open", DateTime.UtcNow.AddYears(-1));
        var log = new IncidentLogControl();
        using var host = TestSupport.Host(log);
        log.LoadStaticLists(["Clinton", "Warren"]);
        // The log has a single grid, combo box and text box, so a match-all predicate finds each
        // of them.
        var grid = TestSupport.Find<DataGridView>(log, _ => true);
        // Sorted, so the assertions do not depend on the grid's own row order.
        string[] Titles() => grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["Title"].Value).OrderBy(t => t).ToArray();

        // The default view shows only Open incidents, and leaves out the year-old one.
        Assert.Equal(["Hail report", "Tree down in Clinton"], Titles());

        TestSupport.Find<CheckBox>(log, c => c.Text == "Only Open").Checked = false;
        // Unchecking Only Open adds the closed incident; the year-old one stays out.
        Assert.Equal(["Closed flood", "Hail report", "Tree down in Clinton"], Titles());

        TestSupport.Find<ComboBox>(log, _ => true).SelectedItem = "Warren";
        // Warren appears only in the hail report's narrative, so the county focus matches
        // narrative text as well as titles.
        Assert.Equal(["Hail report"], Titles());

        TestSupport.Find<ComboBox>(log, _ => true).SelectedItem = "All Counties";
        TestSupport.Find<TextBox>(log, _ => true).Text = "flood";
        // Lower-case "flood" matches "Closed flood", so the search ignores case. Only Open is
        // still unchecked at this point.
        Assert.Equal(["Closed flood"], Titles());
    }

    [Fact]
    public void Archive_ReloadsStoredAlerts_AndFiltersBySearchAndSeverity()
    {
        TestSupport.FreshInstall();
        AlertRepository.UpsertAlert(new AlertRow { Id = "a1", Event = "Tornado Warning", Severity = "Extreme", AreaDesc = "Clinton, OH" });
        AlertRepository.UpsertAlert(new AlertRow { Id = "a2", Event = "Flood Watch", Severity = "Moderate", AreaDesc = "Warren, OH" });
        AlertRepository.UpsertAlert(new AlertRow { Id = "a3", Event = "Wind Advisory", Severity = "Moderate", AreaDesc = "Clinton, OH" });
        var archive = new ArchiveControl();
        using var host = TestSupport.Host(archive);
        // The severity choices are loaded before Reload, because the test selects "Moderate" from
        // that combo box.
        archive.LoadStaticLists();
        TestSupport.Button(archive, "Reload").PerformClick();
        var grid = TestSupport.Find<DataGridView>(archive, _ => true);
        Assert.Equal(3, grid.Rows.Count);
        Assert.True(TestSupport.Find<Label>(archive, l => l.Text == "Archived Alerts").Visible);

        TestSupport.Find<ComboBox>(archive, _ => true).SelectedItem = "Moderate";
        // Two of the three stored alerts have Moderate severity.
        Assert.Equal(2, grid.Rows.Count);

        TestSupport.Find<TextBox>(archive, _ => true).Text = "clinton";
        // Lower-case "clinton" matches "Clinton, OH". With Moderate still chosen, this leaves only
        // the Wind Advisory.
        Assert.Equal("Wind Advisory", Assert.Single(grid.Rows.Cast<DataGridViewRow>()).Cells["Event"].Value);
    }

    [Fact]
    public void Reports_ListExactlyTheIncidentsAndSpotterReportsInTheirRange()
    {
        TestSupport.FreshInstall();
        var inside = new DateTime(2026, 6, 1, 18, 0, 0, DateTimeKind.Utc);
        // Three days earlier, well outside the window of one hour either side of the inside time.
        var before = inside.AddDays(-3);
        AddIncident("Inside incident", "Open", inside, "Funnel reported");
        AddIncident("Earlier incident", "Closed", before);
        SpotterReportRepository.Insert(new SpotterReport { ReportTimeUtc = inside, County = "Clinton", ReportType = "Hail", LocationText = "Wilmington", ReporterName = "Spotter A" });
        SpotterReportRepository.Insert(new SpotterReport { ReportTimeUtc = inside.AddMinutes(5), County = "Clinton", ReportType = "Hail", LocationText = "Sabina" });
        SpotterReportRepository.Insert(new SpotterReport { ReportTimeUtc = inside.AddMinutes(9), County = "Warren", ReportType = "Wind Damage", LocationText = "Lebanon" });
        SpotterReportRepository.Insert(new SpotterReport { ReportTimeUtc = before, County = "Warren", ReportType = "Tornado", LocationText = "Mason" });
        // The report builders take local times, so the UTC bounds are converted first.
        var startLocal = inside.AddHours(-1).ToLocalTime();
        var endLocal = inside.AddHours(1).ToLocalTime();

        var eoa = ExportsControl.BuildEndOfActionReport(startLocal, endLocal);
        // The incident has no number, so it is listed as pending, and its narrative text is
        // included.
        Assert.Contains("PENDING: Inside incident", eoa);
        Assert.Contains("Funnel reported", eoa);
        Assert.DoesNotContain("Earlier incident", eoa);
        Assert.Contains("Wilmington", eoa);
        Assert.DoesNotContain("Mason", eoa);

        var summary = ExportsControl.BuildSpotterReportSummary(startLocal, endLocal);
        // Three reports fall in the window: two Hail in Clinton and one Wind Damage in Warren. The
        // earlier Tornado report in Mason is excluded.
        Assert.Contains("Total reports: 3", summary);
        Assert.Contains("Hail: 2", summary);
        Assert.Contains("Wind Damage: 1", summary);
        Assert.Contains("Clinton: 2", summary);
        Assert.DoesNotContain("Tornado", summary);

        // Accepted as it opens, the range ends now, not in the future.
        using var dialog = new EndOfActionReportDialog();
        // The dialog's default end is the moment it opens, so accepting it at once covers up to
        // now.
        Assert.InRange(dialog.EndDate, DateTime.Now.AddMinutes(-1), DateTime.Now);
    }
}
