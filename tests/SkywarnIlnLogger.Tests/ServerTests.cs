/*
 * Runs the program's network clients against the servers the test run provides. Covered are
 * provisioning codes, incident numbering, a two-install sync round trip, NWS alert and county
 * lookups, and the Boondock transcription list. ProvisionedInstall resets the install and
 * provisions it with the good code. In the sync test, calling it a second time acts as a second
 * install: it starts with a fresh local database, while the server keeps what was pushed. Modal
 * dialogs are handled by WinForms timers that tick inside the dialog's message loop, find the open
 * form and click its buttons. The PerformClick that opened a dialog returns only once the timer
 * has closed it.
 */
using System.Net;
using SkywarnIlnLogger.Data;
using SkywarnIlnLogger.Models;
using SkywarnIlnLogger.Services;
using SkywarnIlnLogger.UserControls;
using SkywarnIlnLogger.Utilities;

namespace SkywarnIlnLogger.Tests;

/// <summary>
/// The program's own clients against the stand-in servers (./run test starts them).
/// </summary>
public class ServerTests
{
    /// <summary>
    /// The code the portal accepts for an active group. The tests below use one revoked code and
    /// one code for an inactive group.
    /// </summary>
    private const string GoodCode = "RIVERBEND-2026";

    private static AppSettings ProvisionedInstall()
    {
        var settings = TestSupport.FreshInstall();
        // Provisioning returns a success flag and an error message. ApiBaseUrl is set and saved
        // afterwards, so later sync and numbering calls reach the same portal.
        var (success, error) = TestSupport.Wait(ProvisioningService.ProvisionAsync(TestSupport.PortalUrl, GoodCode));
        // The error text becomes the assertion message when provisioning fails.
        Assert.True(success, error);
        settings.ApiBaseUrl = TestSupport.PortalUrl;
        AppSettingsService.Save(settings);
        return settings;
    }

    [Fact]
    public void Provisioning_RefusesRevokedAndInactiveCodes_AndAGoodOneAppliesTheGroupConfig()
    {
        TestSupport.FreshInstall();
        Assert.Equal((false, "Invalid or revoked provisioning code."),
            TestSupport.Wait(ProvisioningService.ProvisionAsync(TestSupport.PortalUrl, "RIVERBEND-OLD")));
        Assert.Equal((false, "Group is inactive."),
            TestSupport.Wait(ProvisioningService.ProvisionAsync(TestSupport.PortalUrl, "DORMANT-2026")));
        // Refused codes leave the install unprovisioned.
        Assert.False(AppSettingsService.Current.IsProvisioned);
        // A proxy that answers with its own page is a failure, not an exception.
        using (var proxy = new HttpListener())
        {
            // A local listener takes the portal's place and answers with an HTML page and the
            // default status of 200.
            proxy.Prefixes.Add("http://127.0.0.1:8767/");
            proxy.Start();
            // BeginGetContext serves one request, which is all the single provisioning call below
            // makes.
            proxy.BeginGetContext(r =>
            {
                using var response = proxy.EndGetContext(r).Response;
                var page = System.Text.Encoding.UTF8.GetBytes("<html><body>Sign in to the network</body></html>");
                response.ContentType = "text/html";
                response.OutputStream.Write(page, 0, page.Length);
            }, null);
            // The HTML body is reported as this error pair instead of raising a parse exception.
            Assert.Equal((false, "Server returned an empty or invalid response."),
                TestSupport.Wait(ProvisioningService.ProvisionAsync("http://127.0.0.1:8767", GoodCode)));
        }

        using var form = new SettingsForm();
        form.Show();
        var tabs = TestSupport.Find<TabControl>(form, _ => true);
        tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().First(p => p.Text == "Group Server");
        // Both boxes on the Group Server page start empty. Once the first one found holds the URL,
        // the second lookup can only find the other empty box, which takes the code.
        TestSupport.Find<TextBox>(form, t => t.Text == "" && t.Parent!.Parent is TabPage { Text: "Group Server" }).Text = TestSupport.PortalUrl;
        TestSupport.Find<TextBox>(form, t => t.Text == "" && t.Parent!.Parent is TabPage { Text: "Group Server" }).Text = GoodCode;
        TestSupport.Button(form, "Provision").PerformClick();
        // Provisioning runs asynchronously after the click, so the test polls settings until it
        // has finished.
        TestSupport.WaitUntil(() => AppSettingsService.Current.IsProvisioned);

        var settings = AppSettingsService.Current;
        // Group id, calling entity and second state come from the group config returned by the
        // portal.
        Assert.Equal(("riverbend", "RiverbendSpotters", "KY"), (settings.GroupId, settings.NwsCallingEntity, settings.NwsState2));
        // The coverage counties keep the order the server sent.
        Assert.Equal(["Clinton", "Greene", "Warren", "Hamilton"], settings.CoverageCounties);
        Assert.Equal("Sam Roe (N0SAM)", settings.Operators[1].DisplayName);
        Assert.Equal(TestSupport.PortalUrl, settings.ApiBaseUrl);
        // The status label is updated after the settings, so the test waits for it separately.
        TestSupport.WaitUntil(() => TestSupport.Find<Label>(form, l => l.Text.StartsWith("Provisioned")).Text == "Provisioned (group riverbend)");

        // A valid token refreshes without error. An unknown token gives the re-provisioning
        // message.
        Assert.Equal((true, null), TestSupport.Wait(ProvisioningService.RefreshConfigAsync(settings.ApiBaseUrl, settings.ApiToken)));
        Assert.Equal((false, "Authentication failed. Try re-provisioning with a new code."),
            TestSupport.Wait(ProvisioningService.RefreshConfigAsync(settings.ApiBaseUrl, "not-a-token")));
    }

    [Fact]
    public void IncidentNumbers_ComeFromTheServerInSequence_ForIncidentsSavedFromTheAlertsTab()
    {
        ProvisionedInstall();
        var first = TestSupport.Wait(SyncService.GetNextIncidentNumberAsync());
        var second = TestSupport.Wait(SyncService.GetNextIncidentNumberAsync());
        // Numbers have the form prefix-number, and each request returns the previous number plus
        // one.
        Assert.Equal(int.Parse(first!.Split('-')[1]) + 1, int.Parse(second!.Split('-')[1]));

        var control = new AlertsControl();
        using var host = TestSupport.Host(control);
        control.LoadStaticLists(["Clinton"], ["Jane Doe (N0CALL)"]);
        // Saving with no alert selected still creates an incident. On a provisioned install it
        // fetches the next server number asynchronously, so the test waits for the row.
        TestSupport.Button(control, "Save Incident").PerformClick();
        TestSupport.WaitUntil(() => IncidentRepository.GetRecent(1).Count == 1);
        // The saved incident gets the number after the two requested above.
        Assert.Equal(int.Parse(second.Split('-')[1]) + 1, int.Parse(IncidentRepository.GetRecent(1)[0].IncidentNumber!.Split('-')[1]));
    }

    [Fact]
    public void Sync_PushesFromOneInstall_AndAnotherPullsTheIncidentWithItsLinkedReport()
    {
        var first = ProvisionedInstall();
        var incidentId = IncidentRepository.Insert(new Incident
        {
            Title = "Hail core over Wilmington", Status = "Open", OperatorName = "Jane Doe",
            OpenedUtc = DateTime.UtcNow, UpdatedUtc = DateTime.UtcNow
        });
        var reportId = SpotterReportRepository.Insert(new SpotterReport
        {
            IncidentId = incidentId, ReportTimeUtc = DateTime.UtcNow, County = "Clinton", ReportType = "Hail",
            MagnitudeText = "1.75 in", LocationText = "Wilmington", Latitude = 39.4453, Longitude = -83.8285
        });
        var statuses = new List<string>();
        EventHandler<string> record = (_, s) => statuses.Add(s);
        // SyncStatusChanged is static, so the handler is removed in finally to keep it from
        // outliving this test.
        SyncService.SyncStatusChanged += record;
        try
        {
            // One cycle pushes the incident and its report, assigns a server number and clears
            // both unsynced lists.
            TestSupport.Wait(SyncService.RunSyncCycleAsync());
            Assert.StartsWith("Synced", statuses.Last());
            var pushed = IncidentRepository.GetById(incidentId)!;
            Assert.NotNull(pushed.IncidentNumber);
            Assert.Empty(IncidentRepository.GetUnsyncedIncidents());
            Assert.Empty(SpotterReportRepository.GetUnsyncedReports());
            var own = SpotterReportRepository.GetById(reportId)!;
            // The pushed report keeps its coordinates.
            Assert.Equal((39.4453, -83.8285), (own.Latitude, own.Longitude));

            ProvisionedInstall();
            TestSupport.Wait(SyncService.RunSyncCycleAsync());
            // Looked up by SyncId, because local ids differ between installs.
            var pulled = IncidentRepository.GetBySyncId(pushed.SyncId)!;
            Assert.Equal((pushed.Title, pushed.IncidentNumber), (pulled.Title, pulled.IncidentNumber));
            var report = Assert.Single(SpotterReportRepository.GetRecent(10), r => r.MagnitudeText == "1.75 in");
            // The pulled report points at the local id of the pulled incident, so the link is
            // remapped on pull.
            Assert.Equal((pulled.Id, 39.4453, -83.8285), (report.IncidentId, report.Latitude, report.Longitude));
            Assert.NotEmpty(AppSettingsService.Current.LastIncidentPullAt);

            // A token the server no longer knows ends provisioning, and the cycle with it.
            var unsentId = IncidentRepository.Insert(new Incident { Title = "Unsent", Status = "Open", OpenedUtc = DateTime.UtcNow, UpdatedUtc = DateTime.UtcNow });
            // Changed only in the current settings, so the next cycle sends this token.
            AppSettingsService.Current.ApiToken = "revoked-token";
            TestSupport.Wait(SyncService.RunSyncCycleAsync());
            // The server rejecting the token clears provisioning and reports this status. The
            // unsent incident stays unsynced, so the cycle stopped before pushing it.
            Assert.False(AppSettingsService.Current.IsProvisioned);
            Assert.Equal("Not provisioned — token revoked", statuses.Last());
            Assert.Contains(IncidentRepository.GetUnsyncedIncidents(), i => i.Id == unsentId);
        }
        finally
        {
            SyncService.SyncStatusChanged -= record;
        }
    }

    [Fact]
    public void NwsAlerts_ForTwoStates_KeepAnAlertSharedByBothOnce()
    {
        // The tuple assignment sets both states; the second is given in lower case.
        TestSupport.FreshInstall(s => (s.NwsState, s.NwsState2) = ("OH", "ky"));

        // Called with empty arguments. The two states configured above decide which areas are
        // fetched, as the OH handler below relies on.
        var alerts = TestSupport.Wait(new NwsApiClient().GetActiveAlertsAsync("", ""));

        // A warning returned for both states is kept once, leaving four alerts in all.
        Assert.Single(alerts, a => a.Event == "Severe Thunderstorm Warning");
        Assert.Equal(4, alerts.Count);
        var coverage = new IlnCoverageService();
        // The Wind Advisory is fetched but lies outside coverage.
        Assert.DoesNotContain(alerts.Where(coverage.IsInCoverage), a => a.Event == "Wind Advisory");

        // A state whose answer is not JSON is skipped, and the next state is still fetched.
        var messages = new List<string>();
        // Any form with an empty title that opens during the fetch is recorded and closed. None
        // may appear, so a bad state is skipped silently.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.Text == "").ToList())
            {
                messages.Add(box.Text);
                TestSupport.Button(box, "OK").PerformClick();
            }
        };
        timer.Start();
        // OH answers with HTML and is skipped. KY is still fetched, and yields the single Severe
        // Thunderstorm Warning.
        var withBadState = TestSupport.Wait(new NwsApiClient(new HttpClient(new NotJsonFor("OH"))).GetActiveAlertsAsync("", ""));
        timer.Stop();
        Assert.Empty(messages);
        Assert.Equal("Severe Thunderstorm Warning", Assert.Single(withBadState).Event);
    }

    /// <summary>Answers one state's alerts request with a page that is not JSON.</summary>
    private sealed class NotJsonFor(string area) : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// Only a request whose query ends with this area gets the HTML page. Every other request
        /// goes on to a real HttpClientHandler.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            request.RequestUri!.Query.EndsWith("area=" + area)
                ? Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent("<html>Gateway busy</html>") })
                : base.SendAsync(request, cancellationToken);
    }

    [Fact]
    public void FetchFromNwsOffice_FillsTheCountyList_AndAnUnknownOfficeFails()
    {
        TestSupport.FreshInstall();
        // The form opens on the coverage counties field.
        using var form = new SettingsForm(SettingsField.CoverageCounties);
        form.Show();
        // The office box starts as ILN and is retyped in lower case, which the fetch must still
        // accept.
        TestSupport.Find<TextBox>(form, t => t.Text == "ILN").Text = "iln";
        TestSupport.Button(form, "Fetch from NWS Office").PerformClick();
        var list = TestSupport.Find<ListBox>(form, _ => true);
        // The fetch is asynchronous, so the test polls until the list holds the office's 11
        // counties.
        TestSupport.WaitUntil(() => list.Items.Count == 11);
        Assert.Equal("Boone", list.Items[0]);

        // An unknown office raises HttpRequestException instead of returning an empty list.
        Assert.ThrowsAny<HttpRequestException>(() => TestSupport.Wait(new NwsApiClient().GetOfficeCountiesAsync("XYZ")));
    }

    [Fact]
    public void Transcriptions_ListTheRecordingsWithText_NewestFirst()
    {
        var client = new BoondockApiClient(new HttpClient(), Environment.GetEnvironmentVariable("SKYWARN_BOONDOCK_URL")!,
            Environment.GetEnvironmentVariable("SKYWARN_BOONDOCK_KEY")!);

        // Page 1 with a page size of 20 returns three recordings with text, in this order.
        var page = TestSupport.Wait(client.GetTranscriptionsAsync(1, 20));

        Assert.Equal([101, 102, 104], page.Select(t => t.Id).ToArray());
        Assert.Contains("quarter size hail", page[0].Transcription);
        // Page 2 at a size of one holds only the second recording, 102.
        Assert.Equal([102], TestSupport.Wait(client.GetTranscriptionsAsync(2, 1)).Select(t => t.Id).ToArray());

        // On the tab, a keyword removed in the management dialog stops highlighting its rows, the last one too.
        var dat = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Boondock.dat");
        var keywords = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TranscriptionKeywords.json");
        File.WriteAllLines(dat, [Environment.GetEnvironmentVariable("SKYWARN_BOONDOCK_URL")!, Environment.GetEnvironmentVariable("SKYWARN_BOONDOCK_KEY")!]);
        // Maps each keyword to the hex colour used for rows that contain it.
        File.WriteAllText(keywords, "{ \"hail\": \"#FFA500\", \"tornado\": \"#FF0000\" }");
        try
        {
            var control = new TranscriptionsControl();
            using var host = TestSupport.Host(control);
            var grid = TestSupport.Find<DataGridView>(control, _ => true);
            TestSupport.Button(control, "Refresh").PerformClick();
            // Refresh loads asynchronously, so the test waits for the three rows.
            TestSupport.WaitUntil(() => grid.Rows.Count == 3);
            // Cell 1 holds the recording id.
            int Shade(int id) => grid.Rows.Cast<DataGridViewRow>().First(r => (int)r.Cells[1].Value == id).DefaultCellStyle.BackColor.ToArgb();
            // Recording 101 mentions hail, so it is shaded orange.
            Assert.Equal(System.Drawing.Color.FromArgb(255, 165, 0).ToArgb(), Shade(101));

            // Captured by the timer. Changing it between the two dialog openings makes the same
            // timer remove a different keyword.
            var remove = "hail";
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            // Each tick takes one step: confirm a pending removal, otherwise select and remove the
            // keyword, otherwise close the dialog once the keyword is gone.
            timer.Tick += (_, _) =>
            {
                var confirm = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Confirm Remove");
                var manage = Application.OpenForms.OfType<KeywordManagementForm>().FirstOrDefault();
                if (confirm != null)
                    TestSupport.Button(confirm, "Yes").PerformClick();
                else if (manage != null && manage.Keywords.ContainsKey(remove))
                {
                    var list = TestSupport.Find<DataGridView>(manage, _ => true);
                    list.ClearSelection();
                    list.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Keyword"].Value == remove).Selected = true;
                    // Posted, so that this tick ends before the confirmation opens.
                    manage.BeginInvoke(new Action(TestSupport.Button(manage, "Remove Selected").PerformClick));
                }
                else if (manage != null)
                    TestSupport.Button(manage, "Close").PerformClick();
            };
            timer.Start();
            TestSupport.Button(control, "Manage Keyword Highlighting...").PerformClick();
            // With hail removed, row 101 turns white, while row 104 keeps the tornado red.
            Assert.Equal(System.Drawing.Color.White.ToArgb(), Shade(101));
            Assert.Equal(System.Drawing.Color.FromArgb(255, 0, 0).ToArgb(), Shade(104));
            remove = "tornado";
            TestSupport.Button(control, "Manage Keyword Highlighting...").PerformClick();
            timer.Stop();
            // With the last keyword removed, row 104's back colour is Color.Empty, not the white
            // set in the earlier case.
            Assert.Equal(System.Drawing.Color.Empty.ToArgb(), Shade(104));
        }
        finally
        {
            File.Delete(dat);
            File.Delete(keywords);
        }
    }
}
