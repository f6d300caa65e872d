/*
 * Exercises the alerts tab in demo mode. A shared helper makes a fresh install, hosts an
 * AlertsControl, records every AlertStatusChanged event and waits for one refresh. Each test then
 * drives the grid and buttons and checks the repositories. SelectRow finds the alerts grid by its
 * AlertId column and moves the current cell, which chooses the alert that Acknowledge, Clear
 * Acknowledge and Add Selected Alert act on. Counts are read from the last recorded event, so each
 * assertion sees the state after the most recent action.
 */
using SkywarnIlnLogger.Data;
using SkywarnIlnLogger.Models;
using SkywarnIlnLogger.UserControls;

namespace SkywarnIlnLogger.Tests;

public class AlertsTests
{
    /// <summary>
    /// Returns the host form so the caller disposes it with a using declaration. The event list is
    /// returned so tests can read the latest pending and warning counts.
    /// </summary>
    private static (AlertsControl Control, Form Host, List<AlertStatusEventArgs> Counts) RefreshedDemoAlerts(
        Action<AppSettings>? configure = null)
    {
        // Demo mode is set before the optional callback runs, so a callback can still change it.
        // The fresh install starts each test with empty repositories.
        TestSupport.FreshInstall(s =>
        {
            s.EnableDemoMode = true;
            configure?.Invoke(s);
        });
        var control = new AlertsControl();
        var counts = new List<AlertStatusEventArgs>();
        // Subscribed before hosting and refreshing, so the counts raised by the first refresh are
        // captured as well.
        control.AlertStatusChanged += (_, e) => counts.Add(e);
        var host = TestSupport.Host(control);
        // Loaded before the refresh. The county names fill the county filter used below, and the
        // operator entry is what a saved incident records as its operator.
        control.LoadStaticLists(["Clinton", "Warren"], ["Jane Doe (N0CALL)"]);
        // The refresh is awaited synchronously through TestSupport.Wait, so the grid and the alert
        // repository are filled when the helper returns.
        TestSupport.Wait(control.RefreshAlertsAsync());
        return (control, host, counts);
    }

    private static void SelectRow(AlertsControl control, string eventName)
    {
        var grid = TestSupport.Find<DataGridView>(control, g => g.Columns.Contains("AlertId"));
        var row = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Event"].Value == eventName);
        // The buttons act on the row holding the current cell, so setting CurrentCell is how these
        // tests choose an alert.
        grid.CurrentCell = row.Cells["Event"];
    }

    [Fact]
    public void Refresh_ListsAndArchivesOnlyAlertsInCoverage_AndCountsPendingAndWarnings()
    {
        var (control, host, counts) = RefreshedDemoAlerts();
        using var _ = host;

        var grid = TestSupport.Find<DataGridView>(control, g => g.Columns.Contains("AlertId"));
        // Four demo alerts lie in coverage. The out-of-coverage Winter Weather Advisory is neither
        // shown nor archived, so the repository also holds exactly four.
        Assert.Equal(4, grid.Rows.Count);
        Assert.DoesNotContain(AlertRepository.GetAll(), a => a.Event == "Winter Weather Advisory");
        Assert.Equal(4, AlertRepository.GetAll().Count);
        // All four listed alerts are pending, and two of them are warnings.
        Assert.Equal((4, 2), (counts.Last().NewCount, counts.Last().WarningCount));
        // Coloured by the event rules: a tornado warning row is dark red.
        var tornado = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Event"].Value == "Tornado Warning");
        // Compared by ToArgb because Color equality also compares the colour's name, so a named
        // colour and an ARGB colour with the same channels would differ.
        Assert.Equal(System.Drawing.Color.FromArgb(180, 0, 0).ToArgb(), tornado.DefaultCellStyle.BackColor.ToArgb());

        // A county choice narrows the list by the alert's area text.
        TestSupport.Find<ComboBox>(control, c => c.Items.Contains("All Counties")).SelectedItem = "Warren";
        // Only one of the four alerts has Warren in its area text.
        Assert.Equal(1, grid.Rows.Count);
    }

    [Fact]
    public void AcknowledgeAndClear_StoreTheFlag_AndMoveTheCounts()
    {
        var (control, host, counts) = RefreshedDemoAlerts();
        using var _ = host;

        SelectRow(control, "Tornado Warning");
        TestSupport.Button(control, "Acknowledge").PerformClick();
        // Acknowledging the tornado warning removes it from both counts: 4 pending becomes 3, and
        // 2 warnings becomes 1.
        Assert.Equal((3, 1), (counts.Last().NewCount, counts.Last().WarningCount));
        Assert.True(AlertRepository.IsAcknowledged("https://api.weather.gov/alerts/demo-tornado-warning-1"));

        // The acknowledgement outlives the next refresh.
        TestSupport.Wait(control.RefreshAlertsAsync());
        // After the repository is re-read, the count stays at 3, so the flag is stored and not
        // only held in the grid.
        Assert.Equal(3, counts.Last().NewCount);

        SelectRow(control, "Tornado Warning");
        TestSupport.Button(control, "Clear Acknowledge").PerformClick();
        // Clearing the flag restores both counts to their values before the acknowledgement.
        Assert.Equal((4, 2), (counts.Last().NewCount, counts.Last().WarningCount));
        Assert.False(AlertRepository.IsAcknowledged("https://api.weather.gov/alerts/demo-tornado-warning-1"));
    }

    [Fact]
    public void IncidentFromAlert_IsSavedPending_WithTheAlertsTitleAndSummary_AndAcknowledgesIt()
    {
        // Both settings drive the assertions below: the incident title comes from the alert
        // headline, and saving acknowledges the alert.
        var (control, host, _) = RefreshedDemoAlerts(s =>
        {
            s.CopyAlertToIncidentTitle = true;
            s.AcknowledgeOnIncident = true;
        });
        using var __ = host;
        var saved = 0;
        control.IncidentSaved += (_, _) => saved++;
        AlertRow? detailed = null;
        control.SelectedAlertChanged += (_, a) => detailed = a;
        // Read after the first refresh, so its id and headline match the row the grid shows.
        var alert = AlertRepository.GetAll().First(a => a.Event == "Flood Watch");

        // The chosen alert, not the first one, stays selected across the next poll.
        SelectRow(control, "Flood Watch");
        // The refresh repopulates the grid. SelectedAlertChanged must still report the Flood
        // Watch, showing the selection is restored by id rather than reset to the first row.
        TestSupport.Wait(control.RefreshAlertsAsync());
        Assert.Equal(alert.Id, detailed?.Id);
        TestSupport.Button(control, "Add Selected Alert").PerformClick();
        TestSupport.Button(control, "Save Incident").PerformClick();

        var incident = Assert.Single(IncidentRepository.GetRecent(10));
        Assert.Equal(alert.Headline, incident.Title);
        Assert.Contains("EVENT: Flood Watch", incident.Narrative);
        // With no provisioned server, no incident number is assigned, so the incident is saved
        // with a null number.
        Assert.Null(incident.IncidentNumber);
        Assert.Equal("Open", incident.Status);
        Assert.Equal("Jane Doe (N0CALL)", incident.OperatorName);
        Assert.True(AlertRepository.IsAcknowledged(alert.Id));
        Assert.Equal(1, saved);

        // Saving again updates the same incident.
        TestSupport.Find<TextBox>(control, t => t.Text == alert.Headline).Text = "Edited";
        TestSupport.Button(control, "Save Incident").PerformClick();
        // There is still a single incident, so the second save updated the row instead of
        // inserting a new one.
        Assert.Equal("Edited", Assert.Single(IncidentRepository.GetRecent(10)).Title);
    }

    [Fact]
    public void BuildAlertNarrative_HoldsTheWholeAlert()
    {
        var alert = new AlertRow
        {
            Event = "Flood Watch", Severity = "Moderate", Urgency = "Future", Certainty = "Possible",
            Status = "Actual", AreaDesc = "Clinton; Highland", SenderName = "NWS Wilmington OH",
            Headline = "Flood Watch issued", Description = "Rain of two inches.", Instruction = "Monitor forecasts.",
            Web = "https://www.weather.gov/iln"
        };

        var text = AlertsControl.BuildAlertNarrative(alert);

        // Every field that was set on the alert must appear in the narrative text.
        foreach (var part in new[] { "Flood Watch", "Moderate", "Future", "Possible", "Actual", "Clinton; Highland",
                     "NWS Wilmington OH", "Flood Watch issued", "Rain of two inches.", "Monitor forecasts.", "https://www.weather.gov/iln" })
            Assert.Contains(part, text);
    }
}
