/*
 * Talks to the weather.gov API: fetches active alerts for every configured state and merges them
 * by alert id, or reads them from a local demo file when demo mode is on, and resolves an office's
 * responsible county URLs into a sorted, distinct list of names. Both paths read settings from
 * AppSettingsService.Current to build a User-Agent header on the shared HttpClient, added only
 * when the client has none. Per-item failures are collected or traced and the loop continues,
 * while configuration problems and summaries reach the user through message boxes.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows.Forms;
using SkywarnIlnLogger.Models;
using SkywarnIlnLogger.Utilities;

namespace SkywarnIlnLogger.Services;

public class NwsApiClient
{
    /// <summary>
    /// Used by the parameterless constructor; the other constructor replaces it with the injected
    /// client.
    /// </summary>
    private readonly HttpClient _httpClient = HttpClientFactory.Create();

    public NwsApiClient()
    {
    }

    public NwsApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
        // Adds a product token only when the caller's client has no User-Agent, so an injected
        // identity is kept; the geo+json Accept value is added regardless.
        if (_httpClient.DefaultRequestHeaders.UserAgent.Count == 0)
        {
            _httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("SkywarnIlnLogger", "1.0"));
        }

        _httpClient.DefaultRequestHeaders.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/geo+json"));
    }

    public static string BuildAlertsUrl(string stateCode)
    {
        // Trim and upper-case before escaping, so " oh " becomes "OH" and the URL ends in area=OH;
        // a null stateCode throws at Trim.
        var normalized = stateCode.Trim().ToUpperInvariant();
        return $"https://api.weather.gov/alerts/active?area={Uri.EscapeDataString(normalized)}";
    }

    /// <summary>
    /// Fetches the list of county names for an NWS office via /offices/{id} API.
    /// Responsible counties are returned as API result URLs (one per zone).
    /// </summary>
    /// <param name="officeId">NWS office 3-letter identifier (e.g., "ILN", "IWX").</param>
    /// <returns>List of county names (e.g., "Franklin", "Delaware").</returns>
    public async Task<List<string>> GetOfficeCountiesAsync(string officeId)
    {
        var countyNames = new List<string>();
        var failedZones = new List<string>();
        // Sets a User-Agent before the first request if none is present.
        EnsureUserAgent();
        // Fetch the office description
        var officeUrl = $"https://api.weather.gov/offices/{Uri.EscapeDataString(officeId.Trim().ToUpperInvariant())}";
        // Failures of the office request itself are not caught here: EnsureSuccessStatusCode
        // throws and the exception reaches the caller, unlike per-zone errors below.
        using var officeResponse = await _httpClient.GetAsync(officeUrl);
        officeResponse.EnsureSuccessStatusCode();

        var officeJson = await officeResponse.Content.ReadAsStringAsync();
        using var officeDoc = JsonDocument.Parse(officeJson);
        var root = officeDoc.RootElement;

        if (!root.TryGetProperty("responsibleCounties", out var countiesElement) ||
            countiesElement.ValueKind != JsonValueKind.Array)
        {
            // No responsibleCounties array means an empty list and no dialog.
            return countyNames;
        }

        // totalZones counts every array entry, including empty URLs, and is only used in the
        // summary message.
        var totalZones = countiesElement.GetArrayLength();
        var processedZones = 0;

        // Each element in responsibleCounties is a URL to a zone with its properties
        foreach (var zoneUrlElement in countiesElement.EnumerateArray())
        {
            var zoneUrl = zoneUrlElement.GetString();
            if (string.IsNullOrWhiteSpace(zoneUrl))
            {
                failedZones.Add("(empty URL)");
                continue;
            }

            try
            {
                // Add small delay every 10 requests to avoid overwhelming server
                if (processedZones > 0 && processedZones % 10 == 0)
                {
                    await Task.Delay(500);
                }

                // Each zone URL is fetched as given from the office response; a non-success status
                // is recorded with its status code rather than thrown.
                using var zoneResponse = await _httpClient.GetAsync(zoneUrl);
                if (!zoneResponse.IsSuccessStatusCode)
                {
                    failedZones.Add($"{zoneUrl} (HTTP {zoneResponse.StatusCode})");
                    continue;
                }

                var zoneJson = await zoneResponse.Content.ReadAsStringAsync();
                using var zoneDoc = JsonDocument.Parse(zoneJson);

                // Navigate to the zone properties, then extract the "name" field
                if (zoneDoc.RootElement.TryGetProperty("properties", out var properties) &&
                    properties.TryGetProperty("name", out var nameElement))
                {
                    var name = nameElement.GetString();
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        countyNames.Add(name);
                        processedZones++;
                    }
                    else
                    {
                        failedZones.Add($"{zoneUrl} (empty name)");
                    }
                }
                else
                {
                    failedZones.Add($"{zoneUrl} (missing properties/name)");
                }
            }
            catch (Exception ex)
            {
                // Log failures but continue processing remaining zones
                failedZones.Add($"{zoneUrl} ({ex.Message})");
            }
        }

        // Remove duplicates (case-insensitive)
        var distinctCounties = countyNames
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // If there were failures or duplicates, show the details
        if (failedZones.Count > 0 || countyNames.Count != distinctCounties.Count)
        {
            // Example: 12 names collected, 10 distinct and 3 failed zones out of 15 gives "Fetched
            // 10 counties from ILN (out of 15 zones)", a note about 2 duplicates and the 3 failure
            // lines.
            var message = $"Fetched {distinctCounties.Count} counties from {officeId} (out of {totalZones} zones)\n\n";
            
            if (countyNames.Count != distinctCounties.Count)
            {
                var duplicateCount = countyNames.Count - distinctCounties.Count;
                message += $"Note: {duplicateCount} duplicate county name(s) were removed.\n\n";
            }
            
            if (failedZones.Count > 0)
            {
                message += $"Warning: {failedZones.Count} zone(s) failed to load:\n";
                // At most the first 10 failures are listed and the rest are summarized as a count,
                // so 14 failures show 10 lines plus "... and 4 more".
                message += string.Join("\n", failedZones.Take(10));
                if (failedZones.Count > 10)
                {
                    message += $"\n... and {failedZones.Count - 10} more";
                }
            }
            
            MessageBox.Show(message, "County Fetch Details", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // The result is case-insensitively distinct and ordered, e.g. "Butler", "butler", "Adams"
        // yields "Adams", "Butler".
        return distinctCounties;
    }

    /// <summary>
    /// Returns demo alerts when demo mode is on; otherwise queries each configured state in turn
    /// and merges results, returning whatever was gathered even after errors.
    /// </summary>
    public async Task<List<AlertRow>> GetActiveAlertsAsync(string nwsApiCallEmail, string nwsCallingEntity)
    {
        var results = new List<AlertRow>();

        try
        {
            var settings = AppSettingsService.Current;

            // Check if demo mode is enabled
            if (settings.EnableDemoMode)
            {
                return await LoadDemoAlertsAsync();
            }

            var callingEntity = settings.NwsCallingEntity;
            var apiCallerEmail = settings.NwsApiCallEmail;

            // Both settings are required before any live request; after the warning dialog an
            // empty list is returned.
            if (string.IsNullOrEmpty(callingEntity) || string.IsNullOrEmpty(apiCallerEmail))
            {
                MessageBox.Show(
                    "NWS Calling Entity and Contact Email must be configured in Settings (⚙).",
                    "Configuration Required",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return results;
            }

            // Ensure the User-Agent header includes entity and contact as requested
            if (!_httpClient.DefaultRequestHeaders.Contains("User-Agent") || !_httpClient.DefaultRequestHeaders.UserAgent.Any())
            {
                _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd($"({callingEntity}, contact: {apiCallerEmail})");
            }

            var states = settings.GetAllNwsStates();
            // Alerts covering several states appear in each state's response; the case-insensitive
            // id set keeps the first copy, so an alert returned for OH and IN is listed once.
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var state in states)
            {
                var url = BuildAlertsUrl(state);
                try
                {
                    using var response = await _httpClient.GetAsync(url);
                    // A failed status throws HttpRequestException, which the filter below catches
                    // so only this state is skipped.
                    response.EnsureSuccessStatusCode();
                    var json = await response.Content.ReadAsStringAsync();

                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("features", out var features) && features.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var feature in features.EnumerateArray())
                        {
                            try
                            {
                                // A feature that fails to parse is traced and skipped without
                                // stopping the rest of the state's features.
                                var row = AlertRow.FromJson(feature);
                                if (!seenIds.Add(row.Id))
                                {
                                    continue; // skip duplicate
                                }

                                results.Add(row);
                            }
                            catch (Exception parseEx)
                            {
                                System.Diagnostics.Trace.TraceWarning("Failed to parse feature: " + parseEx.Message);
                            }
                        }
                    }
                    else
                    {
                        // A body without a features array is treated as the wrong endpoint and
                        // shown to the user; the loop then moves on to the next state.
                        MessageBox.Show($"NWS response from '{url}' did not return an alerts FeatureCollection (no 'features' array). If you intended to fetch active alerts use an alerts endpoint such as 'https://api.weather.gov/alerts/active?area=OH'.", "Unexpected NWS Response", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                catch (Exception httpEx) when (httpEx is HttpRequestException or TaskCanceledException or JsonException)
                {
                    // A timeout or a body that is not JSON skips the state the same way.
                    System.Diagnostics.Trace.TraceWarning($"HTTP error fetching alerts for state {state}: {httpEx.Message}");
                }
            }
        }
        catch(HttpRequestException hex)
        {
            MessageBox.Show(
                "HTTP error contacting NWS API: " + hex.Message,
                "NWS API Error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        catch (Exception ex)
        {
            // Any other error, such as a User-Agent value that ParseAdd rejects, shows its message
            // and returns the alerts gathered so far.
            MessageBox.Show(ex.Message);
        }

        return results;
    }

    /// <summary>
    /// Reads demo-alerts.json from the application base directory and parses its features the same
    /// way as live data, without id de-duplication; a missing or malformed file shows a warning and
    /// yields an empty or partial list.
    /// </summary>
    private async Task<List<AlertRow>> LoadDemoAlertsAsync()
    {
        var results = new List<AlertRow>();

        try
        {
            var demoFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "demo-alerts.json");
            
            if (!File.Exists(demoFilePath))
            {
                MessageBox.Show(
                    $"Demo mode is enabled but the demo-alerts.json file was not found at:\n{demoFilePath}\n\nPlease ensure the file exists or disable demo mode in Settings.",
                    "Demo File Not Found",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return results;
            }

            var json = await File.ReadAllTextAsync(demoFilePath);
            using var doc = JsonDocument.Parse(json);

            if (doc.RootElement.TryGetProperty("features", out var features) && features.ValueKind == JsonValueKind.Array)
            {
                foreach (var feature in features.EnumerateArray())
                {
                    try
                    {
                        var row = AlertRow.FromJson(feature);
                        results.Add(row);
                    }
                    catch (Exception parseEx)
                    {
                        System.Diagnostics.Trace.TraceWarning("Failed to parse demo alert feature: " + parseEx.Message);
                    }
                }
            }
            else
            {
                MessageBox.Show("The demo-alerts.json file does not contain a valid 'features' array.", "Invalid Demo File", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error loading demo alerts: " + ex.Message, "Demo Mode Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        return results;
    }

    /// <summary>
    /// Adds a User-Agent only when none is set: the settings-based contact string when entity and
    /// email are both present, otherwise the plain product token.
    /// </summary>
    private void EnsureUserAgent()
    {
        if (_httpClient.DefaultRequestHeaders.UserAgent.Any())
        {
            return;
        }

        var settings = AppSettingsService.Current;
        var callingEntity = settings.NwsCallingEntity;
        var apiCallerEmail = settings.NwsApiCallEmail;

        if (!string.IsNullOrEmpty(callingEntity) && !string.IsNullOrEmpty(apiCallerEmail))
        {
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd($"({callingEntity}, contact: {apiCallerEmail})");
        }
        else
        {
            _httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("SkywarnIlnLogger", "1.0"));
        }
    }
}
