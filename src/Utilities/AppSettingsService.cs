/*
 * Keeps one shared AppSettings in Current and persists it as indented JSON in a folder under the
 * user's ApplicationData directory. Load picks the first source it can read: the profile file,
 * then a settings.json beside the executable, then app.config values over built-in defaults. It
 * writes the profile file when it is missing. Save replaces Current and overwrites the file. The
 * two Apply methods change Current in place and then save it. Until Load runs, Current is a
 * default-constructed AppSettings.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.Json;
using SkywarnIlnLogger.Models;

namespace SkywarnIlnLogger.Utilities;

public static class AppSettingsService
{
    /// <summary>
    /// Resolved once, when the type is first used; Load creates it before anything is copied or
    /// saved there.
    /// </summary>
    private static readonly string AppDataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SkywarnIlnLogger");
    private static readonly string SettingsPath = Path.Combine(AppDataFolder, "settings.json");
    /// <summary>
    /// Points at the application's base directory, so it is read only as a fallback and never
    /// written by Save.
    /// </summary>
    private static readonly string LegacySettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");

    /// <summary>
    /// Case-insensitive matching lets property names that differ only in case still bind on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Callers holding this reference see later in-place changes made by the Apply methods, but not
    /// a replacement made by Save or Load.
    /// </summary>
    public static AppSettings Current { get; private set; } = new();

    public static void Load()
    {
        // Errors from creating the folder are not caught and leave Load.
        if (!Directory.Exists(AppDataFolder))
            Directory.CreateDirectory(AppDataFolder);

        // Migrate legacy settings.json from exe folder to %APPDATA%
        if (!File.Exists(SettingsPath) && File.Exists(LegacySettingsPath))
        {
            // Copy throws if the target already exists or the source cannot be read; the error is
            // swallowed and the legacy file is still tried below.
            try { File.Copy(LegacySettingsPath, SettingsPath); } catch { }
        }

        if (File.Exists(SettingsPath))
        {
            // A read or parse failure falls through to the legacy file. JSON whose content is null
            // yields a fresh AppSettings rather than a null Current.
            try
            {
                var json = File.ReadAllText(SettingsPath);
                Current = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
                return;
            }
            catch { }
        }

        if (File.Exists(LegacySettingsPath))
        {
            try
            {
                var json = File.ReadAllText(LegacySettingsPath);
                Current = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
                // Writes the legacy content into the profile folder so later loads use it, unless a
                // profile file is there that could not be read.
                if (!File.Exists(SettingsPath))
                    Save(Current);
                return;
            }
            catch { }
        }

        // Reached only when neither file could be read. Saving here means the next Load reads the
        // profile file; one that exists but could not be read is kept as it is.
        Current = MigrateFromAppConfig();
        if (!File.Exists(SettingsPath))
            Save(Current);
    }

    /// <summary>
    /// Current is assigned before the write, so if WriteAllText throws, memory and disk differ and
    /// the exception reaches the caller.
    /// </summary>
    public static void Save(AppSettings settings)
    {
        Current = settings;
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        File.WriteAllText(SettingsPath, json);
    }

    /// <summary>
    /// Copies identity fields (GroupId, ApiToken) as well as configuration and marks the install
    /// provisioned. Fields the response does not carry, such as DatabaseFile and the printer names,
    /// keep their current values.
    /// </summary>
    internal static void ApplyProvisioningResponse(ProvisioningResponse response)
    {
        var settings = Current;
        settings.GroupId = response.GroupId;
        settings.ApiToken = response.ApiToken;
        settings.NwsState = response.NwsState;
        settings.NwsState2 = response.NwsState2;
        settings.NwsState3 = response.NwsState3;
        settings.AlertPollingSeconds = response.AlertPollingSeconds;
        settings.NwsCallingEntity = response.NwsCallingEntity;
        settings.NwsApiCallEmail = response.NwsApiCallEmail;
        settings.CoverageCounties = response.CoverageCounties;
        settings.Operators = response.Operators;
        settings.IsProvisioned = true;
        Save(settings);
    }

    /// <summary>
    /// Same as ApplyProvisioningResponse but leaves GroupId, ApiToken and IsProvisioned untouched,
    /// so a refresh cannot change identity.
    /// </summary>
    internal static void ApplyConfigRefresh(ProvisioningResponse response)
    {
        var settings = Current;
        settings.NwsState = response.NwsState;
        settings.NwsState2 = response.NwsState2;
        settings.NwsState3 = response.NwsState3;
        settings.AlertPollingSeconds = response.AlertPollingSeconds;
        settings.NwsCallingEntity = response.NwsCallingEntity;
        settings.NwsApiCallEmail = response.NwsApiCallEmail;
        settings.CoverageCounties = response.CoverageCounties;
        settings.Operators = response.Operators;
        Save(settings);
    }

    /// <summary>
    /// Starts from fixed defaults and overrides each one only where the app.config key is present
    /// and non-empty.
    /// </summary>
    private static AppSettings MigrateFromAppConfig()
    {
        var settings = new AppSettings
        {
            NwsState = "OH",
            AlertPollingSeconds = 30,
            DatabaseFile = "skywarn_iln_logger.db",
            NwsCallingEntity = "",
            NwsApiCallEmail = "",
            LabelPrinterName = "",
            LetterPrinterName = "",
            CoverageCounties = new(),
            Operators = new(),
        };

        var nwsApiUrl = ConfigurationManager.AppSettings["NwsAlertsEndpoint"];
        // Example: "...?area=ky&urgency=x" gives "ky&urgency=x" after "area=", then "ky" before
        // the first '&', then "KY". Any result that is not two characters long keeps "OH". Only
        // the first "area=" is used.
        if (!string.IsNullOrEmpty(nwsApiUrl) && nwsApiUrl.Contains("area=", StringComparison.OrdinalIgnoreCase))
        {
            var stateStart = nwsApiUrl.IndexOf("area=", StringComparison.OrdinalIgnoreCase) + 5;
            var state = nwsApiUrl[stateStart..].Split('&')[0].Trim().ToUpperInvariant();
            if (state.Length == 2) settings.NwsState = state;
        }

        var pollInterval = ConfigurationManager.AppSettings["AlertPollingSeconds"];
        // A non-numeric value keeps 30; any parsed integer, including zero or a negative, is taken
        // as is.
        if (!string.IsNullOrEmpty(pollInterval) && int.TryParse(pollInterval, out var interval))
            settings.AlertPollingSeconds = interval;

        var entity = ConfigurationManager.AppSettings["NwsCallingEntity"];
        if (!string.IsNullOrEmpty(entity)) settings.NwsCallingEntity = entity;

        var email = ConfigurationManager.AppSettings["NwsApiCallEmail"];
        if (!string.IsNullOrEmpty(email)) settings.NwsApiCallEmail = email;

        var labelPrinter = ConfigurationManager.AppSettings["LabelPrinterName"];
        if (!string.IsNullOrEmpty(labelPrinter)) settings.LabelPrinterName = labelPrinter;

        var letterPrinter = ConfigurationManager.AppSettings["LetterPrinterName"];
        if (!string.IsNullOrEmpty(letterPrinter)) settings.LetterPrinterName = letterPrinter;

        var dbFile = ConfigurationManager.AppSettings["DatabaseFile"];
        if (!string.IsNullOrEmpty(dbFile)) settings.DatabaseFile = dbFile;

        // Example: "A, B,,C " becomes ["A","B","C"], because empty and blank entries are dropped
        // after trimming.
        var countiesRaw = ConfigurationManager.AppSettings["CoverageCounties"];
        if (!string.IsNullOrEmpty(countiesRaw))
        {
            settings.CoverageCounties = countiesRaw
                .Split(',')
                .Select(c => c.Trim())
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .ToList();
        }

        var operatorsRaw = ConfigurationManager.AppSettings["Operators"];
        if (!string.IsNullOrEmpty(operatorsRaw))
        {
            settings.Operators = operatorsRaw
                .Split(',')
                .Select(o => o.Trim())
                .Where(o => !string.IsNullOrWhiteSpace(o))
                .Select(o =>
                {
                    // '|' wins over ':' when both appear; '\0' marks an entry with no separator,
                    // which becomes a name with an empty callsign.
                    var sep = o.Contains('|') ? '|' : o.Contains(':') ? ':' : '\0';
                    if (sep == '\0') return new OperatorEntry { Name = o.Trim(), Callsign = "" };
                    // Splits at the first separator only: "A|B:C" gives name "A" and callsign
                    // "B:C".
                    var p = o.Split(new[] { sep }, 2);
                    return new OperatorEntry { Name = p[0].Trim(), Callsign = p[1].Trim() };
                })
                .ToList();
        }

        return settings;
    }
}
