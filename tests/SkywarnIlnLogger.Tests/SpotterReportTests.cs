/*
 * Drives the spotter report tab through its named input controls: saving and editing a report,
 * picking a point in the map dialog, and building chat messages. Field finds a control by its
 * Name, so the tests depend on those names rather than on layout. Each button that opens a modal
 * dialog is handled by a WinForms timer that ticks inside the dialog's message loop, acts on the
 * open form and closes it. The button's PerformClick therefore returns only after the dialog has
 * gone and its result has reached the tab.
 */
using System.Reflection;
using SkywarnIlnLogger.Data;
using SkywarnIlnLogger.Models;
using SkywarnIlnLogger.UserControls;
using SkywarnIlnLogger.Utilities;

namespace SkywarnIlnLogger.Tests;

public class SpotterReportTests
{
    /// <summary>
    /// Finds a descendant of the given type by control Name.
    /// </summary>
    private static T Field<T>(Control root, string name) where T : Control => TestSupport.Find<T>(root, c => c.Name == name);

    [Fact]
    public void Report_IsSavedInUtcWithItsIncident_ListedAndEditedInPlace()
    {
        TestSupport.FreshInstall();
        var incidentId = IncidentRepository.Insert(new Incident { Title = "Storm net", Status = "Open", OpenedUtc = DateTime.UtcNow, UpdatedUtc = DateTime.UtcNow });
        var control = new SpotterReportsControl();
        using var host = TestSupport.Host(control);
        control.LoadStaticLists(["Clinton", "Warren"]);
        // Fills the recent-reports grid that the edit step later clicks.
        control.LoadRecentSpotterReports();

        // A local-kind time. The saved report must hold its UTC equivalent.
        var localTime = new DateTime(2026, 6, 1, 16, 30, 0, DateTimeKind.Local);
        Field<DateTimePicker>(control, "ReportTime").Value = localTime;
        Field<ComboBox>(control, "County").SelectedItem = "Clinton";
        Field<TextBox>(control, "Location").Text = "2 mi N Wilmington";
        Field<TextBox>(control, "Latitude").Text = "39.4753";
        Field<TextBox>(control, "Longitude").Text = "-83.8285";
        Field<TextBox>(control, "Reporter").Text = "Spotter A";
        Field<ComboBox>(control, "ReportType").SelectedItem = "Hail";
        Field<TextBox>(control, "Magnitude").Text = "1.00 in";
        var incidentCombo = Field<ComboBox>(control, "Incident");
        // Incident entries display text that includes the incident title, so the entry is chosen
        // by that text.
        incidentCombo.SelectedItem = incidentCombo.Items.Cast<object>().First(i => i.ToString()!.Contains("Storm net"));
        TestSupport.Button(control, "Save").PerformClick();

        var saved = Assert.Single(SpotterReportRepository.GetRecent(10));
        Assert.Equal(localTime.ToUniversalTime(), saved.ReportTimeUtc);
        Assert.Equal((39.4753, -83.8285), (saved.Latitude, saved.Longitude));
        Assert.Equal(incidentId, saved.IncidentId);
        Assert.Equal(("Clinton", "Hail", "1.00 in"), (saved.County, saved.ReportType, saved.MagnitudeText));

        // Choosing the listed report loads it; saving again updates the same row.
        TestSupport.Button(control, "New").PerformClick();
        var grid = TestSupport.Find<DataGridView>(control, _ => true);
        Assert.Equal(1, grid.Rows.Count);
        // OnCellClick is protected and is called through reflection. This raises the same click a
        // user would make on row 0, column 1, which setting CurrentCell does not.
        typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(grid, [new DataGridViewCellEventArgs(1, 0)]);
        Assert.Equal("2 mi N Wilmington", Field<TextBox>(control, "Location").Text);
        // A blank latitude is stored as null, not zero.
        Field<TextBox>(control, "Latitude").Text = "";
        TestSupport.Button(control, "Save").PerformClick();

        var edited = Assert.Single(SpotterReportRepository.GetRecent(10));
        // The same id shows the save updated the loaded row.
        Assert.Equal(saved.Id, edited.Id);
        Assert.Null(edited.Latitude);
        // The incident link survives the edit.
        Assert.Equal(incidentId, edited.IncidentId);
    }

    [Fact]
    public void PickOnMap_AfterAPlaceSearch_FillsTheCoordinatesOfThePickedPoint()
    {
        TestSupport.FreshInstall();
        var control = new SpotterReportsControl();
        using var host = TestSupport.Host(control);

        // On a system that writes decimals with a comma, the map still opens at the report's point.
        Field<TextBox>(control, "Latitude").Text = "39.4453";
        Field<TextBox>(control, "Longitude").Text = "-83.8285";
        // Saved here and restored in finally. The de-DE culture writes decimals with a comma,
        // which the map must not pick up.
        var culture = Thread.CurrentThread.CurrentCulture;
        Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        // Records the picker's label text as it opens.
        string opened = "";

        // While the picker is open: search a place, then click the map (the page posts its centre)
        // and take the point.
        var searched = false;
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            var picker = Application.OpenForms.OfType<MapLocationPickerDialog>().FirstOrDefault();
            // The dialog is not open yet.
            if (picker == null) return;
            // The first tick records the opening label and starts the search. Later ticks wait for
            // the result.
            if (!searched)
            {
                opened = TestSupport.Find<Label>(picker, l => l.Text.StartsWith("(page of")).Text;
                searched = true;
                TestSupport.Find<TextBox>(picker, _ => true).Text = "sabina";
                TestSupport.Button(picker, "Search").PerformClick();
                return;
            }
            var map = TestSupport.Find<Label>(picker, l => l.Text.StartsWith("(page of"));
            // Wait until the search has moved the map to the found place.
            if (!map.Text.Contains("39.4881")) return;
            timer.Stop();
            // OnClick is protected, so it is called through reflection. It takes the point the
            // page reports as its centre.
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(map, [EventArgs.Empty]);
            TestSupport.Button(picker, "Select Location").PerformClick();
        };
        timer.Start();
        try
        {
            // Blocks until the timer has closed the picker.
            TestSupport.Button(control, "Pick on Map…").PerformClick();
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = culture;
        }

        // The map opened at the typed point, written with decimal points despite the de-DE
        // culture.
        Assert.Contains("Centre 39.4453, -83.8285", opened);
        // Coordinates come back with six decimals and a decimal point.
        Assert.Equal("39.488100", Field<TextBox>(control, "Latitude").Text);
        Assert.Equal("-83.636600", Field<TextBox>(control, "Longitude").Text);
    }

    [Fact]
    public void ChatMessages_CarryTheEditorsReport_InPlainAndSlackForms()
    {
        TestSupport.FreshInstall();
        var control = new SpotterReportsControl();
        using var host = TestSupport.Host(control);
        control.LoadStaticLists(["Clinton"]);
        Field<ComboBox>(control, "County").SelectedItem = "Clinton";
        Field<TextBox>(control, "Location").Text = "Sabina";
        Field<TextBox>(control, "Latitude").Text = "39.4881";
        Field<TextBox>(control, "Reporter").Text = "Spotter A";
        Field<ComboBox>(control, "ReportType").SelectedItem = "Funnel Cloud";
        Field<TextBox>(control, "Notes").Text = "Rotating, no touchdown";

        // Opens a message form with the given button, reads the text from its single text box, and
        // closes it.
        string Message<TForm>(string button) where TForm : Form
        {
            var text = "";
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) =>
            {
                var form = Application.OpenForms.OfType<TForm>().FirstOrDefault();
                if (form == null) return;
                timer.Stop();
                text = TestSupport.Find<TextBox>(form, _ => true).Text;
                TestSupport.Button(form, "Close").PerformClick();
            };
            timer.Start();
            TestSupport.Button(control, button).PerformClick();
            return text;
        }

        var plain = Message<SkypeMessageForm>("Skype Message…");
        // Each filled field appears as a labelled plain-text line.
        foreach (var line in new[] { "Entity: TestNet", "County: Clinton", "Location: Sabina", "Latitude: 39.4881", "Reporter: Spotter A", "Type: Funnel Cloud", "Notes: Rotating, no touchdown" })
            Assert.Contains(line, plain);

        var slack = Message<SlackMessageForm>("Slack Message…");
        // The Slack form uses bold labels and quotes its lines, and it leaves out the coordinates.
        Assert.Contains(">*Entity:* TestNet", slack);
        Assert.Contains("*Location:* Sabina", slack);
        Assert.Contains("*Type:* Funnel Cloud", slack);
        Assert.DoesNotContain("Latitude", slack);

        // Hiding the button in Settings hides it at once.
        AppSettingsService.Current.ShowSkypeMessageButton = false;
        // The settings change takes effect only when this method is called.
        control.ApplySkypeMessageButtonVisibility();
        Assert.False(TestSupport.Button(control, "Skype Message…").Visible);
        // And a tab made while it is turned off starts without it.
        using var hiddenHost = TestSupport.Host(new SpotterReportsControl());
        Assert.False(TestSupport.Button(hiddenHost, "Skype Message…").Visible);
    }
}
