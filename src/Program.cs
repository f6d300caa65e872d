/*
 * Starts the desktop application. It first lets Velopack handle its startup hooks, then builds an
 * update manager, writing any failure to a local log file instead of stopping. Next it shows a
 * splash screen while settings and the database load, and then loops over the required-settings
 * checks until they pass or the user exits, after which it runs the main form. A second static
 * class with its own Main opens only the settings form, starting at a field chosen by the first
 * command-line argument.
 */
using SkywarnIlnLogger.Data;
using Velopack;
using Velopack.Sources;

namespace SkywarnIlnLogger
{
    static class Program
    {
        public static UpdateManager? UpdateManager { get; private set; }

        [STAThread]
        static void Main()
        {
            // Runs before any other startup work so Velopack can handle its install and update
            // hook arguments before any UI exists.
            VelopackApp.Build().Run();

            try
            {
                // Releases come from a GitHub repository with no access token and with prereleases
                // excluded. If construction throws, the property is left null, so any code that
                // uses it has to check for null.
                UpdateManager = new UpdateManager(new GithubSource("https://github.com/riverbend-spotters/skywarn-operators-console", null, false));
            }
            catch (Exception ex)
            {
                // Logging is best-effort. Any error while writing the log is swallowed, so a
                // failed update setup never stops the application from starting.
                try
                {
                    var logPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "SkywarnOperatorsConsole", "update_error.log");
                    var logDir = Path.GetDirectoryName(logPath);
                    if (!string.IsNullOrEmpty(logDir) && !Directory.Exists(logDir))
                        Directory.CreateDirectory(logDir);
                    var fullLog = $"UpdateManager Initialization Error\n" +
                                  $"=====================================\n" +
                                  $"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n" +
                                  $"Exception Type: {ex.GetType().FullName}\n" +
                                  $"Message: {ex.Message}\n" +
                                  $"Stack Trace:\n{ex.StackTrace}\n";
                    if (ex.InnerException != null)
                    {
                        fullLog += $"\nInner Exception Type: {ex.InnerException.GetType().FullName}\n" +
                                   $"Inner Message: {ex.InnerException.Message}\n" +
                                   $"Inner Stack Trace:\n{ex.InnerException.StackTrace}\n";
                    }
                    // WriteAllText replaces the file, so the log holds only the most recent
                    // initialization failure.
                    File.WriteAllText(logPath, fullLog);
                }
                catch { }
                UpdateManager = null;
            }

            ApplicationConfiguration.Initialize();
            var splash = new SplashForm();
            splash.Show();
            // No message loop runs yet, so Refresh and DoEvents are needed to paint the splash
            // before the blocking load calls below.
            splash.Refresh();
            Application.DoEvents();

            // Settings are loaded here, before validation reads AppSettingsService.Current.
            Utilities.AppSettingsService.Load();
            DatabaseManager.InitializeDatabase();

            // Keeps the splash on screen for a fixed 2.5 seconds after loading, however long the
            // loading took.
            Thread.Sleep(2500);
            splash.Close();
            splash.Dispose();

            // Returns false only after the user chooses to exit from the missing-settings prompt.
            if (!ValidateStartupSettings()) return;

            Application.Run(new MainForm());
        }

        /// <summary>
        /// Checks the required fields in a fixed order and reports only the first failure. The
        /// settings are read again on every pass, so after the dialog closes with OK the loop
        /// checks them again. For example, a Calling Entity of "River Spotters" passes the blank
        /// check, fails the space check, and opens the dialog at CallingEntity.
        /// </summary>
        private static bool ValidateStartupSettings()
        {
            while (true)
            {
                var settings = Utilities.AppSettingsService.Current;
                SettingsField? invalidField = null;
                var reason = string.Empty;

                if (string.IsNullOrWhiteSpace(settings.NwsCallingEntity))
                {
                    invalidField = SettingsField.CallingEntity;
                    reason = "A Calling Entity is required.\n\n" +
                             "This is the name of the organization using the application (no spaces allowed).\n\n" +
                             "Please enter a Calling Entity in Settings.";
                }
                else if (settings.NwsCallingEntity.Contains(' '))
                {
                    invalidField = SettingsField.CallingEntity;
                    reason = "The Calling Entity must not contain spaces.\n\n" +
                             "Please correct the Calling Entity in Settings.";
                }
                else if (string.IsNullOrWhiteSpace(settings.NwsApiCallEmail))
                {
                    invalidField = SettingsField.ContactEmail;
                    reason = "A valid Contact Email is required for NWS API requests.\n\n" +
                             "Please enter a Contact Email in Settings.";
                }
                else if (settings.CoverageCounties.Count == 0)
                {
                    invalidField = SettingsField.CoverageCounties;
                    reason = "Coverage Counties are required.\n\n" +
                             "Please enter covered counties manually, or use the " +
                             "\"Import Counties\" or \"Fetch from NWS Office\" buttons in Settings.";
                }
                else if (settings.Operators.Count == 0)
                {
                    invalidField = SettingsField.Operators;
                    reason = "At least one Operator is required.\n\n" +
                             "Please add an Operator in Settings.";
                }

                if (invalidField == null) return true;

                MessageBox.Show(reason, "Setup Required", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The using declaration disposes the dialog at the end of each loop pass, and a
                // new one is built on the next pass.
                using var settingsDialog = new SettingsForm(invalidField.Value);
                if (settingsDialog.ShowDialog() != DialogResult.OK)
                {
                    // The default button is No. Choosing No starts the loop again, so the user
                    // sees the same failure message until it is fixed or they exit.
                    if (MessageBox.Show(
                        "Required settings are not configured.\n\nThe application cannot start without them.\nDo you want to exit?",
                        "Exit Application?", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                        break;
                }
            }

            // Reached only through the break taken when the user confirms exit.
            return false;
        }
    }

    /// <summary>
    /// Standalone settings editor.
    /// </summary>
    static class ProgramSettingsEditor
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // With no arguments, or with a first argument that matches no case, the form opens
            // with SettingsField.None. Only args[0] is examined, and the match ignores case.
            var tabArg = SettingsField.None;
            if (args.Length > 0)
            {
                switch (args[0].ToLowerInvariant())
                {
                    case "--calling-entity" or "-c":
                        tabArg = SettingsField.CallingEntity;
                        break;
                    case "--contact-email" or "-e":
                        tabArg = SettingsField.ContactEmail;
                        break;
                    case "--counties" or "-co":
                        tabArg = SettingsField.CoverageCounties;
                        break;
                    case "--operators" or "-o":
                        tabArg = SettingsField.Operators;
                        break;
                }
            }

            using var form = new SettingsForm(tabArg);
            Application.Run(form);
        }
    }
}
