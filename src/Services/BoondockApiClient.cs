using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows.Forms;
using SkywarnIlnLogger.Models;

namespace SkywarnIlnLogger.Services;

/// <summary>
/// Client for the Boondock API to fetch transcription metadata.
/// </summary>
public sealed class BoondockApiClient
{
    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;
    private readonly string _apiKey;

    /// <summary>
    /// Initializes a new instance of the BoondockApiClient.
    /// </summary>
    /// <param name="httpClient">HTTP client to use for requests (recommended: pass a singleton instance).</param>
    /// <param name="baseUrl">Base URL of the Boondock API server.</param>
    /// <param name="apiKey">API key for authentication (Bearer token).</param>
    public BoondockApiClient(HttpClient httpClient, string baseUrl, string apiKey)
    {
        _httpClient = httpClient;
        // Trailing slashes are stripped so appending "/api/..." never produces a doubled slash.
        _baseUrl = baseUrl.TrimEnd('/');
        _apiKey = apiKey;
    }

    /// <summary>
    /// Fetches transcription metadata from the Boondock API.
    /// Errors are reported to the user and an empty or partial list is returned.
    /// </summary>
    /// <param name="page">Page number (1-indexed).</param>
    /// <param name="perPage">Results per page (1-100).</param>
    /// <returns>List of transcription objects.</returns>
    public async Task<List<BoondockTranscription>> GetTranscriptionsAsync(int page = 1, int perPage = 20)
    {
        var allTranscriptions = new List<BoondockTranscription>();

        // The argument checks sit inside the try, so a bad page or perPage is shown in the error
        // dialog and an empty list comes back instead of an exception.
        try
        {
            if (page < 1)
                throw new ArgumentException("Page must be >= 1", nameof(page));
            if (perPage < 1 || perPage > 100)
                throw new ArgumentException("PerPage must be between 1 and 100", nameof(perPage));

            var apiUrl = $"{_baseUrl}/api/v1/transcriptions";

            // Build query string
            var builder = new UriBuilder(apiUrl);
            // Going through the name/value collection URL-encodes the values when ToString renders
            // the query.
            var query = System.Web.HttpUtility.ParseQueryString(builder.Query);
            query["page"] = page.ToString(CultureInfo.InvariantCulture);
            query["per_page"] = perPage.ToString(CultureInfo.InvariantCulture);
            builder.Query = query.ToString();

            using var request = new HttpRequestMessage(HttpMethod.Get, builder.Uri);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

            using var response = await _httpClient.SendAsync(request);
            
            if (!response.IsSuccessStatusCode)
            {
                // The body is read only to carry the server's error text into the exception
                // message that the catch below displays.
                var errorContent = await response.Content.ReadAsStringAsync();
                throw new HttpRequestException($"API returned {(int)response.StatusCode} {response.StatusCode}: {errorContent}");
            }

            var json = await response.Content.ReadAsStringAsync();

            using var doc = JsonDocument.Parse(json);
            // A response without a "data" array gives an empty list, not an error. Items that
            // FromJson turns into null are dropped one by one.
            if (doc.RootElement.TryGetProperty("data", out var dataElement))
            {
                if (dataElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in dataElement.EnumerateArray())
                    {
                        var transcription = BoondockTranscription.FromJson(item);
                        if (transcription != null)
                            allTranscriptions.Add(transcription);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Every failure ends here and the method never throws, so a caller cannot tell an
            // error from an empty page.
            MessageBox.Show(
                $"Failed to fetch transcriptions from Boondock API:\n{ex.Message}",
                "API Error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }

        return allTranscriptions;
    }

    /// <summary>
    /// Loads Boondock API configuration from Boondock.dat file.
    /// </summary>
    /// <returns>Tuple containing (URL, APIKey), or null if configuration cannot be loaded.</returns>
    public static (string Url, string ApiKey)? LoadConfiguration()
    {
        try
        {
            // Resolved against the application directory, not the working directory.
            var boondockPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Boondock.dat");
            if (!File.Exists(boondockPath))
                return null;

            // Blank lines are removed before indexing, so the URL and key are the first two
            // non-blank lines. Any later lines are ignored.
            var lines = File.ReadAllLines(boondockPath)
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .Select(l => l.Trim())
                .ToArray();

            if (lines.Length < 2)
                return null;

            var url = lines[0];
            var apiKey = lines[1];

            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(apiKey))
                return null;

            return (url, apiKey);
        }
        catch
        {
            // A missing, unreadable or short file all count as not configured.
            return null;
        }
    }

    /// <summary>
    /// Checks if Boondock API is configured and available.
    /// </summary>
    /// <returns>True if configuration can be loaded, false otherwise.</returns>
    public static bool IsConfigured()
    {
        // Re-reads the file on every call.
        return LoadConfiguration() != null;
    }

    /// <summary>
    /// Downloads a recording file from the API to a user-specified location.
    /// </summary>
    /// <param name="filename">The filename to download (e.g., "2025-12-22_048182.wav").</param>
    /// <returns>Task representing the asynchronous operation.</returns>
    /// <exception cref="HttpRequestException">Thrown if the API request fails.</exception>
    /// <exception cref="ArgumentException">Thrown if parameters are invalid.</exception>
    public async Task DownloadFileAsync(string filename)
    {
        // Checked outside the try, so an empty name throws without showing a dialog.
        if (string.IsNullOrWhiteSpace(filename))
            throw new ArgumentException("Filename cannot be empty", nameof(filename));

        try
        {
            // Show save file dialog
            using var saveDialog = new SaveFileDialog();
            saveDialog.FileName = Path.GetFileName(filename);
            // GetFullPath resolves a bare file name against the current working directory, so the
            // dialog opens there.
            saveDialog.InitialDirectory = Path.GetDirectoryName(Path.GetFullPath(filename));
            saveDialog.Filter = "Audio Files (*.wav;*.mp3)|*.wav;*.mp3|All Files (*.*)|*.*";
            saveDialog.Title = "Save Recording";

            // Cancelling returns before any request is sent.
            if (saveDialog.ShowDialog() != DialogResult.OK)
                return;

            var apiUrl = $"{_baseUrl}/api/{filename}";

            using var request = new HttpRequestMessage(HttpMethod.Get, apiUrl);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

            // ResponseHeadersRead lets the body stream straight into the file instead of being
            // buffered in memory first.
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            
            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                throw new HttpRequestException($"API returned {(int)response.StatusCode} {response.StatusCode}: {errorContent}");
            }

            // The file is created only after a success status, so an HTTP error leaves no empty
            // file. FileMode.Create overwrites an existing one.
            using var fileStream = new FileStream(saveDialog.FileName, FileMode.Create, FileAccess.Write, FileShare.None);
            
            await response.Content.CopyToAsync(fileStream);

            MessageBox.Show(
                $"Recording downloaded successfully to:\n{saveDialog.FileName}",
                "Download Complete",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Failed to download recording:\n{ex.Message}",
                "Download Error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            // The error is both shown and rethrown, so callers must still catch it.
            throw;
        }
    }

}
