/*
 * Tests drive the startup settings check and the settings dialog through their real WinForms UI,
 * then reload settings from disk to see what was written. Each test starts from
 * TestSupport.FreshInstall, and its optional override blanks the fields under test. The startup
 * test answers modal dialogs from a timer, because the check blocks while they are open. The other
 * tests show forms directly and click their buttons, and the last two call static helpers with no
 * UI.
 */
using System.Reflection;
using SkywarnIlnLogger.Services;
using SkywarnIlnLogger.Utilities;

namespace SkywarnIlnLogger.Tests;

public class StartupAndSettingsTests
{
    [Fact]
    public void StartupCheck_ReportsTheFirstMissingField_OpensSettingsThere_AndPassesOnceSaved()
    {
        // With both the contact email and the operators list empty, the check has two missing
        // fields to report, one after the other.
        TestSupport.FreshInstall(s => (s.NwsApiCallEmail, s.Operators) = ("", []));
        var captions = new List<string>();
        Control? focused = null;

        // Answer the dialogs as a user would: read each message, and fill in the field Settings
        // opens at.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        // The modal dialogs keep pumping messages, so this tick runs on the UI thread and can act
        // on whichever form is open. The message is checked first because Settings may be open
        // behind it.
        timer.Tick += (_, _) =>
        {
            var settings = Application.OpenForms.OfType<SettingsForm>().FirstOrDefault();
            var message = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is not SettingsForm && f.Text == "Setup Required");
            if (message != null)
            {
                captions.Add(message.Text);
                TestSupport.Button(message, "OK").PerformClick();
            }
            else if (settings != null)
            {
                // Only the last control seen is kept, and the test expects it to be the operators
                // grid.
                focused = settings.ActiveControl;
                if (focused is TextBox box)
                    box.Text = "net@example.org";
                else
                    ((DataGridView)focused!).Rows.Add("Sam Roe", "N0SAM");
                TestSupport.Button(settings, "Save").PerformClick();
            }
        };
        timer.Start();
        // ValidateStartupSettings is private and static on Program, so reflection reaches it; the
        // call returns only after the dialogs close.
        var passed = (bool)typeof(Program).GetMethod("ValidateStartupSettings", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, null)!;
        timer.Stop();

        Assert.True(passed);
        // One "Setup Required" message for each of the two empty fields.
        Assert.Equal(2, captions.Count);
        AppSettingsService.Load();
        Assert.Equal("net@example.org", AppSettingsService.Current.NwsApiCallEmail);
        Assert.Equal("Sam Roe (N0SAM)", Assert.Single(AppSettingsService.Current.Operators).DisplayName);
        Assert.IsType<DataGridView>(focused);
    }

    [Theory]
    [InlineData(SettingsField.CallingEntity, "NWS")]
    [InlineData(SettingsField.ContactEmail, "NWS")]
    [InlineData(SettingsField.CoverageCounties, "Counties")]
    [InlineData(SettingsField.Operators, "Operators")]
    public void SettingsForm_OpensOnThePageOfTheFieldItIsGiven(SettingsField field, string page)
    {
        TestSupport.FreshInstall();
        using var form = new SettingsForm(field);
        form.Show();
        Application.DoEvents();

        Assert.Equal(page, TestSupport.Find<TabControl>(form, _ => true).SelectedTab!.Text);
    }

    [Fact]
    public void SettingsForm_Save_WritesTheEditedValues_AndCancelLeavesThem()
    {
        TestSupport.FreshInstall(s => s.NwsCallingEntity = "");
        using (var form = new SettingsForm(SettingsField.CallingEntity))
        {
            form.Show();
            // The blanked calling-entity box is taken as the first empty text box on the form.
            TestSupport.Find<TextBox>(form, t => t.Text == "").Text = "Edited";
            TestSupport.Button(form, "Cancel").PerformClick();
            Assert.False(form.Visible);
        }
        AppSettingsService.Load();
        Assert.Equal("", AppSettingsService.Current.NwsCallingEntity);

        using (var form = new SettingsForm(SettingsField.CallingEntity))
        {
            form.Show();
            TestSupport.Find<TextBox>(form, t => t.Text == "").Text = "RiverbendNet";
            TestSupport.Button(form, "Save").PerformClick();
            Assert.Equal(DialogResult.OK, form.DialogResult);
        }
        AppSettingsService.Load();
        Assert.Equal("RiverbendNet", AppSettingsService.Current.NwsCallingEntity);
        // Counties and operators come from FreshInstall and must come through the save unchanged.
        Assert.Equal(["Clinton", "Warren"], AppSettingsService.Current.CoverageCounties);
        Assert.Equal("Jane Doe (N0CALL)", Assert.Single(AppSettingsService.Current.Operators).DisplayName);

        // A load while the file is held by another writer keeps it, rather than saving defaults over it.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SkywarnIlnLogger", "settings.json");
        // FileShare.None locks the file, so the Load inside cannot read it; the next Load, with
        // the lock released, must still find the saved value.
        using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            AppSettingsService.Load();
        AppSettingsService.Load();
        Assert.Equal("RiverbendNet", AppSettingsService.Current.NwsCallingEntity);
    }

    [Fact]
    public void ReadCountyFile_TakesNamesByLineOrComma_TrimmedWithoutBlanks()
    {
        var path = Path.GetTempFileName();
        // Mixed CRLF and LF breaks, padding, doubled commas and a blank line give empty or padded
        // entries, which should be trimmed or dropped.
        File.WriteAllText(path, " Clinton \r\nWarren, Greene,,\n\n  Highland\n");

        Assert.Equal(["Clinton", "Warren", "Greene", "Highland"], SettingsForm.ReadCountyFile(path));
    }

    [Fact]
    public void NwsQueryUrl_IsTheActiveAlertsUrlOfTheNormalizedState()
    {
        // The state " oh " is trimmed and upper-cased before it goes into the area query.
        Assert.Equal("https://api.weather.gov/alerts/active?area=OH", NwsApiClient.BuildAlertsUrl(" oh "));
    }
}
