using SkywarnIlnLogger.Services;
using SkywarnIlnLogger.Utilities;

namespace SkywarnIlnLogger.Tests;

public class StartupAndSettingsTests
{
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
            TestSupport.Find<TextBox>(form, t => t.Text == "").Text = "Edited";
            TestSupport.Button(form, "Cancel").PerformClick();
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
        Assert.Equal(["Clinton", "Warren"], AppSettingsService.Current.CoverageCounties);
        Assert.Equal("Jane Doe (N0CALL)", Assert.Single(AppSettingsService.Current.Operators).DisplayName);
    }

    [Fact]
    public void ReadCountyFile_TakesNamesByLineOrComma_TrimmedWithoutBlanks()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, " Clinton \r\nWarren, Greene,,\n\n  Highland\n");

        Assert.Equal(["Clinton", "Warren", "Greene", "Highland"], SettingsForm.ReadCountyFile(path));
    }

    [Fact]
    public void NwsQueryUrl_IsTheActiveAlertsUrlOfTheNormalizedState()
    {
        Assert.Equal("https://api.weather.gov/alerts/active?area=OH", NwsApiClient.BuildAlertsUrl(" oh "));
    }
}
