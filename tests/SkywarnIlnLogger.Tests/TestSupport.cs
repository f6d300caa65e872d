using SkywarnIlnLogger.Data;
using SkywarnIlnLogger.Models;
using SkywarnIlnLogger.Utilities;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SkywarnIlnLogger.Tests;

/// <summary>
/// Each test gets settings of its own and a database file of its own under the run's HOME.
/// </summary>
internal static class TestSupport
{
    public static AppSettings FreshInstall(Action<AppSettings>? configure = null)
    {
        AppSettingsService.Load();
        var settings = new AppSettings
        {
            DatabaseFile = $"test-{Guid.NewGuid():N}.db",
            NwsCallingEntity = "TestNet",
            NwsApiCallEmail = "test@example.org",
            CoverageCounties = ["Clinton", "Warren"],
            Operators = [new OperatorEntry { Name = "Jane Doe", Callsign = "N0CALL" }]
        };
        configure?.Invoke(settings);
        AppSettingsService.Save(settings);

        // An existing (empty) file keeps InitializeDatabase from showing its "not found" message.
        Directory.CreateDirectory(Path.GetDirectoryName(DatabaseManager.GetDatabasePath())!);
        File.WriteAllBytes(DatabaseManager.GetDatabasePath(), []);
        DatabaseManager.InitializeDatabase();
        return settings;
    }

    /// <summary>
    /// Shows a control in a form so that its grids bind and select as they do on screen.
    /// </summary>
    public static Form Host(Control control)
    {
        var form = new Form { Width = 1400, Height = 900 };
        control.Dock = DockStyle.Fill;
        form.Controls.Add(control);
        form.Show();
        Application.DoEvents();
        return form;
    }

    /// <summary>
    /// Waits for work started on the UI thread, pumping its messages so that its continuations run.
    /// </summary>
    public static T Wait<T>(Task<T> task)
    {
        while (!task.IsCompleted)
            Application.DoEvents();
        return task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Pumps messages until the condition holds, for work a button starts without handing back.
    /// </summary>
    public static void WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out: " + string.Join(" | ", Application.OpenForms.Cast<Form>().SelectMany(f => All(f)).OfType<Label>().Select(l => l.Text)));
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// The stand-in servers' addresses, set by stubs/with-standins.
    /// </summary>
    public static string PortalUrl => Environment.GetEnvironmentVariable("SKYWARN_PORTAL_URL")!;

    public static void Wait(Task task) => Wait(task.ContinueWith(t => { t.GetAwaiter().GetResult(); return true; }));

    public static T Find<T>(Control root, Func<T, bool> match) where T : Control =>
        All(root).OfType<T>().First(match);

    public static Button Button(Control root, string text) => Find<Button>(root, b => b.Text == text);

    private static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
}
