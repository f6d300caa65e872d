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
    private const string GoodCode = "RIVERBEND-2026";

    private static AppSettings ProvisionedInstall()
    {
        var settings = TestSupport.FreshInstall();
        var (success, error) = TestSupport.Wait(ProvisioningService.ProvisionAsync(TestSupport.PortalUrl, GoodCode));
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
        Assert.False(AppSettingsService.Current.IsProvisioned);

        using var form = new SettingsForm();
        form.Show();
        var tabs = TestSupport.Find<TabControl>(form, _ => true);
        tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().First(p => p.Text == "Group Server");
        TestSupport.Find<TextBox>(form, t => t.Text == "" && t.Parent!.Parent is TabPage { Text: "Group Server" }).Text = TestSupport.PortalUrl;
        TestSupport.Find<TextBox>(form, t => t.Text == "" && t.Parent!.Parent is TabPage { Text: "Group Server" }).Text = GoodCode;
        TestSupport.Button(form, "Provision").PerformClick();
        TestSupport.WaitUntil(() => AppSettingsService.Current.IsProvisioned);

        var settings = AppSettingsService.Current;
        Assert.Equal(("riverbend", "RiverbendSpotters", "KY"), (settings.GroupId, settings.NwsCallingEntity, settings.NwsState2));
        Assert.Equal(["Clinton", "Greene", "Warren", "Hamilton"], settings.CoverageCounties);
        Assert.Equal("Sam Roe (N0SAM)", settings.Operators[1].DisplayName);
        Assert.Equal(TestSupport.PortalUrl, settings.ApiBaseUrl);
        TestSupport.WaitUntil(() => TestSupport.Find<Label>(form, l => l.Text.StartsWith("Provisioned")).Text == "Provisioned (group riverbend)");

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
        Assert.Equal(int.Parse(first!.Split('-')[1]) + 1, int.Parse(second!.Split('-')[1]));

        var control = new AlertsControl();
        using var host = TestSupport.Host(control);
        control.LoadStaticLists(["Clinton"], ["Jane Doe (N0CALL)"]);
        TestSupport.Button(control, "Save Incident").PerformClick();
        TestSupport.WaitUntil(() => IncidentRepository.GetRecent(1).Count == 1);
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
        SyncService.SyncStatusChanged += record;
        try
        {
            TestSupport.Wait(SyncService.RunSyncCycleAsync());
            Assert.StartsWith("Synced", statuses.Last());
            var pushed = IncidentRepository.GetById(incidentId)!;
            Assert.NotNull(pushed.IncidentNumber);
            Assert.Empty(IncidentRepository.GetUnsyncedIncidents());
            Assert.Empty(SpotterReportRepository.GetUnsyncedReports());
            var own = SpotterReportRepository.GetById(reportId)!;
            Assert.Equal((39.4453, -83.8285), (own.Latitude, own.Longitude));

            ProvisionedInstall();
            TestSupport.Wait(SyncService.RunSyncCycleAsync());
            var pulled = IncidentRepository.GetBySyncId(pushed.SyncId)!;
            Assert.Equal((pushed.Title, pushed.IncidentNumber), (pulled.Title, pulled.IncidentNumber));
            var report = Assert.Single(SpotterReportRepository.GetRecent(10), r => r.MagnitudeText == "1.75 in");
            Assert.Equal((pulled.Id, 39.4453, -83.8285), (report.IncidentId, report.Latitude, report.Longitude));
            Assert.NotEmpty(AppSettingsService.Current.LastIncidentPullAt);

            // A token the server no longer knows ends provisioning.
            AppSettingsService.Current.ApiToken = "revoked-token";
            TestSupport.Wait(SyncService.RunSyncCycleAsync());
            Assert.False(AppSettingsService.Current.IsProvisioned);
            Assert.Contains("Not provisioned — token revoked", statuses);
        }
        finally
        {
            SyncService.SyncStatusChanged -= record;
        }
    }

    [Fact]
    public void NwsAlerts_ForTwoStates_KeepAnAlertSharedByBothOnce()
    {
        TestSupport.FreshInstall(s => (s.NwsState, s.NwsState2) = ("OH", "ky"));

        var alerts = TestSupport.Wait(new NwsApiClient().GetActiveAlertsAsync("", ""));

        Assert.Single(alerts, a => a.Event == "Severe Thunderstorm Warning");
        Assert.Equal(4, alerts.Count);
        var coverage = new IlnCoverageService();
        Assert.DoesNotContain(alerts.Where(coverage.IsInCoverage), a => a.Event == "Wind Advisory");
    }

    [Fact]
    public void FetchFromNwsOffice_FillsTheCountyList_AndAnUnknownOfficeFails()
    {
        TestSupport.FreshInstall();
        using var form = new SettingsForm(SettingsField.CoverageCounties);
        form.Show();
        TestSupport.Find<TextBox>(form, t => t.Text == "ILN").Text = "iln";
        TestSupport.Button(form, "Fetch from NWS Office").PerformClick();
        var list = TestSupport.Find<ListBox>(form, _ => true);
        TestSupport.WaitUntil(() => list.Items.Count == 11);
        Assert.Equal("Boone", list.Items[0]);

        Assert.ThrowsAny<HttpRequestException>(() => TestSupport.Wait(new NwsApiClient().GetOfficeCountiesAsync("XYZ")));
    }

    [Fact]
    public void Transcriptions_ListTheRecordingsWithText_NewestFirst()
    {
        var client = new BoondockApiClient(new HttpClient(), Environment.GetEnvironmentVariable("SKYWARN_BOONDOCK_URL")!,
            Environment.GetEnvironmentVariable("SKYWARN_BOONDOCK_KEY")!);

        var page = TestSupport.Wait(client.GetTranscriptionsAsync(1, 20));

        Assert.Equal([101, 102, 104], page.Select(t => t.Id).ToArray());
        Assert.Contains("quarter size hail", page[0].Transcription);
        Assert.Equal([102], TestSupport.Wait(client.GetTranscriptionsAsync(2, 1)).Select(t => t.Id).ToArray());
    }
}
