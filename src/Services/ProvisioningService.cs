/*
 * Fetches group configuration from the portal over HTTP in two ways: once by exchanging a
 * provisioning code, and later by presenting a stored bearer token. Both methods send a GET with
 * the same version-based User-Agent and machine-name header through one shared client. On success
 * they pass the parsed response to AppSettingsService. Non-success statuses and the caught
 * network, timeout and JSON errors become a (false, message) tuple instead of exceptions.
 */
using System.Net.Http.Json;
using System.Text.Json;
using SkywarnIlnLogger.Models;
using SkywarnIlnLogger.Utilities;

namespace SkywarnIlnLogger.Services;

/// <summary>
/// Handles first-time provisioning and config refresh against the Skywarn ILN portal.
/// </summary>
internal static class ProvisioningService
{
    /// <summary>
    /// Both methods reuse this one client for the life of the process instead of creating one per
    /// request.
    /// </summary>
    private static readonly HttpClient _httpClient = HttpClientFactory.Create();

    /// <summary>
    /// Exchanges a one-time provisioning code for the group configuration and applies it.
    /// Returns (true, null) on success or (false, errorMessage) on failure.
    /// </summary>
    internal static async Task<(bool Success, string? Error)> ProvisionAsync(string baseUrl, string code)
    {
        try
        {
            string url = $"{baseUrl.TrimEnd('/')}/api/provision/{Uri.EscapeDataString(code)}";
            string version = System.Reflection.Assembly.GetExecutingAssembly()
                .GetName().Version?.ToString(3) ?? "1.0.0";

            using HttpRequestMessage request = new(HttpMethod.Get, url);
            request.Headers.UserAgent.ParseAdd($"SkywarnIlnLogger/{version}");
            // TryAddWithoutValidation adds the machine name as-is and returns false rather than
            // throwing if the header cannot be added.
            request.Headers.TryAddWithoutValidation("X-Instance-Name", Environment.MachineName);

            using HttpResponseMessage response = await _httpClient.SendAsync(request);

            if (response.IsSuccessStatusCode)
            {
                // Case-insensitive matching lets camelCase JSON names bind to the model's property
                // names.
                ProvisioningResponse? data = await response.Content
                    .ReadFromJsonAsync<ProvisioningResponse>(new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

                // A body that is the JSON literal null deserializes to null instead of throwing,
                // so it is checked here.
                if (data is null)
                {
                    return (false, "Server returned an empty or invalid response.");
                }

                // Settings are applied only after a non-null parse, so every failure path above
                // leaves them unchanged.
                AppSettingsService.ApplyProvisioningResponse(data);
                return (true, null);
            }

            // Only 403 and 404 get specific messages; any other status, such as 500, yields
            // "Server returned an error (500).".
            return (int)response.StatusCode switch
            {
                403 => (false, "Group is inactive."),
                404 => (false, "Invalid or revoked provisioning code."),
                _ => (false, $"Server returned an error ({(int)response.StatusCode})."),
            };
        }
        catch (HttpRequestException)
        {
            return (false, "Could not reach the server. Check the Web Portal URL and your connection.");
        }
        catch (TaskCanceledException)
        {
            // No cancellation token is passed, so a cancellation here is reported as a timeout.
            return (false, "The request timed out. Check the Web Portal URL and your connection.");
        }
        catch (JsonException)
        {
            // A success status with a body that is not JSON, such as a proxy's HTML page.
            return (false, "Server returned an empty or invalid response.");
        }
    }

    /// <summary>
    /// Fetches the latest group configuration from the server using stored credentials.
    /// Returns (true, null) on success or (false, errorMessage) on failure.
    /// </summary>
    internal static async Task<(bool Success, string? Error)> RefreshConfigAsync(string baseUrl, string apiToken)
    {
        try
        {
            string url = $"{baseUrl.TrimEnd('/')}/api/config";
            string version = System.Reflection.Assembly.GetExecutingAssembly()
                .GetName().Version?.ToString(3) ?? "1.0.0";

            using HttpRequestMessage request = new(HttpMethod.Get, url);
            request.Headers.UserAgent.ParseAdd($"SkywarnIlnLogger/{version}");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                "Bearer", apiToken.Replace("Bearer ", ""));
            request.Headers.TryAddWithoutValidation("X-Instance-Name", Environment.MachineName);

            using HttpResponseMessage response = await _httpClient.SendAsync(request);

            if (response.IsSuccessStatusCode)
            {
                ProvisioningResponse? data = await response.Content
                    .ReadFromJsonAsync<ProvisioningResponse>(new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

                if (data is null)
                {
                    return (false, "Server returned an empty or invalid response.");
                }

                // Refresh results go through ApplyConfigRefresh rather than the provisioning apply
                // path.
                AppSettingsService.ApplyConfigRefresh(data);
                return (true, null);
            }

            // A 401 means the stored token was rejected, so the message points the user to
            // provisioning again rather than retrying.
            return (int)response.StatusCode switch
            {
                401 => (false, "Authentication failed. Try re-provisioning with a new code."),
                403 => (false, "Group is inactive."),
                _ => (false, $"Server returned an error ({(int)response.StatusCode})."),
            };
        }
        catch (HttpRequestException)
        {
            return (false, "Could not reach the server. Check the Web Portal URL and your connection.");
        }
        catch (TaskCanceledException)
        {
            return (false, "The request timed out. Check the Web Portal URL and your connection.");
        }
        catch (JsonException)
        {
            return (false, "Server returned an empty or invalid response.");
        }
    }
}
