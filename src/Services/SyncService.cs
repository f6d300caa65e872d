using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using SkywarnIlnLogger.Data;
using SkywarnIlnLogger.Models;
using SkywarnIlnLogger.Utilities;

namespace SkywarnIlnLogger.Services
{
    /// <summary>
    /// Handles incremental incident and spotter report synchronization with the central server.
    ///
    /// Push direction:
    ///   Unsynced local incidents are POSTed to POST /api/sync/incidents and
    ///   unsynced spotter reports to POST /api/sync/spotter-reports. The server
    ///   echoes back the synced rows, including any newly assigned IncidentNumber.
    ///
    /// Pull direction:
    ///   Changed incidents and spotter reports are GETed from the same endpoints
    ///   and upserted locally. This gives all logger instances visibility into
    ///   incidents opened elsewhere in the region.
    ///</summary>
    internal static class SyncService
    {
        /// <summary>
        /// One HttpClient serves every request in this class, so connections are reused across sync
        /// cycles.
        /// </summary>
        private static readonly HttpClient _http = HttpClientFactory.Create();

        /// <summary>
        /// Checked and set without a lock, so the guard only holds when cycles start on the same
        /// thread.
        /// </summary>
        private static bool _syncInProgress = false;

        // ---------------------------------------------------------------
        // Entry points
        // ---------------------------------------------------------------

        public static event EventHandler<string>? SyncStatusChanged;

        /// <summary>
        /// Runs one full synchronization cycle: push local changes, then pull.
        /// </summary>
        public static async Task RunSyncCycleAsync()
        {
            // A second call while a cycle is running returns at once and does not queue another
            // cycle.
            if (_syncInProgress)
            {
                // Skip if already running to prevent concurrent syncs
                return;
            }

            AppSettings settings = AppSettingsService.Current;
            if (!settings.IsProvisioned)
            {
                return;
            }

            // The finally block always clears this flag, so an exception in one cycle cannot block
            // later cycles.
            _syncInProgress = true;
            try
            {
                // Incidents are pushed before spotter reports so that a report's incident_sync_id
                // names an incident already sent to the server. Pulls keep the same order, so
                // parent incidents are upserted before their reports.
                // A 401 in any step revokes provisioning, and the steps after it are skipped.
                await PushIncidentsAsync(settings);
                if (settings.IsProvisioned) await PushSpotterReportsAsync(settings);
                if (settings.IsProvisioned) await PullIncidentsAsync(settings);
                if (settings.IsProvisioned) await PullSpotterReportsAsync(settings);
                if (!settings.IsProvisioned)
                    return;
                
                // Persist updated last-pull cursor
                AppSettingsService.Save(settings);
                
                // Reached only when no step threw and the token still holds. A failed batch or a
                // non-success pull throws, and the catch below reports it.
                SyncStatusChanged?.Invoke(null, $"Synced {DateTime.Now:HH:mm}");
            }
            catch (Exception ex)
            {
                // Any exception ends the cycle here, including a network failure, a non-success
                // status or a malformed JSON body. Rows not yet marked synced are sent again next
                // cycle.
                SyncStatusChanged?.Invoke(null, $"Sync error — {ex.Message}");
            }
            finally
            {
                _syncInProgress = false;
            }
        }

        /// <summary>
        /// Queries the next sequential ILN incident number from the server.
        ///</summary>
        public static async Task<string?> GetNextIncidentNumberAsync()
        {
            AppSettings settings = AppSettingsService.Current;
            // Callers get null for every failure (not provisioned, no URL, HTTP error, missing
            // field, exception), so they must handle null.
            if (!settings.IsProvisioned || string.IsNullOrEmpty(settings.ApiBaseUrl))
                return null;

            try
            {
                HttpRequestMessage request = BuildRequest(
                    HttpMethod.Get,
                    $"{settings.ApiBaseUrl.TrimEnd('/')}/api/incidents/next-number",
                    settings.ApiToken);

                using HttpResponseMessage response = await _http.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    // A 401 clears provisioning as well as returning null, so later sync cycles
                    // stop until the app is provisioned again.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                        HandleRevocation(settings);
                    return null;
                }

                string body = await response.Content.ReadAsStringAsync();
                using JsonDocument doc = JsonDocument.Parse(body);
                // GetString returns null for a JSON null and throws for a number; the catch below
                // turns that throw into null.
                return doc.RootElement.TryGetProperty("incident_number", out var num)
                    ? num.GetString()
                    : null;
            }
            catch
            {
                return null;
            }
        }

        // ---------------------------------------------------------------
        // Push
        // ---------------------------------------------------------------

        private static async Task PushIncidentsAsync(AppSettings settings)
        {
            var unsynced = IncidentRepository.GetUnsyncedIncidents();
            // Nothing is sent when there are no unsynced rows, which saves a round trip.
            if (unsynced.Count == 0)
                return;

            // Send in batches of 100 to keep request size manageable
            foreach (var batch in Batch(unsynced, 100))
            {
                var body = JsonSerializer.Serialize(batch.Select(i => new
                {
                    sync_id = i.SyncId,
                    incident_number = i.IncidentNumber,
                    title = i.Title,
                    status = i.Status,
                    narrative = i.Narrative,
                    operator_name = i.OperatorName,
                    opened_at = i.OpenedUtc.ToUniversalTime().ToString("O"),
                    updated_at = i.UpdatedAt.ToUniversalTime().ToString("O"),
                    deleted_at = (string?)null,
                }).ToList());

                HttpRequestMessage request = BuildRequest(
                    HttpMethod.Post,
                    $"{settings.ApiBaseUrl.TrimEnd('/')}/api/sync/incidents",
                    settings.ApiToken);
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");

                using HttpResponseMessage response = await _http.SendAsync(request);
                // A 401 revokes provisioning; any other failure throws. Either way the remaining
                // batches are not sent.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    HandleRevocation(settings);
                    return;
                }
                // A failed batch is never marked synced, so its rows stay unsynced and are pushed
                // again next cycle.
                response.EnsureSuccessStatusCode();

                // Server echoes back each incident with its (possibly newly assigned)
                // incident_number. Use those numbers to mark rows as synced.
                string responseBody = await response.Content.ReadAsStringAsync();
                // One timestamp is taken per batch, so every row in the batch gets the same synced
                // time.
                ApplyIncidentPushResponse(responseBody, DateTime.UtcNow);
            }
        }

        private static void ApplyIncidentPushResponse(string responseBody, DateTime syncedAt)
        {
            using JsonDocument doc = JsonDocument.Parse(responseBody);
            // Any body other than an array marks nothing, which leaves the whole batch to be
            // retried.
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return;

            foreach (JsonElement item in doc.RootElement.EnumerateArray())
            {
                string? syncId = item.TryGetProperty("sync_id", out var sid) ? sid.GetString() : null;
                // Echoed rows without a sync_id cannot be matched to a local row and are skipped.
                if (string.IsNullOrEmpty(syncId))
                    continue;

                // Null when the server sends no number or a JSON null. A non-string value throws,
                // and the cycle's catch handles it.
                string? incidentNumber = item.TryGetProperty("incident_number", out var num)
                    ? num.GetString()
                    : null;

                IncidentRepository.MarkSynced(syncId, syncedAt, incidentNumber);
            }
        }

        private static async Task PushSpotterReportsAsync(AppSettings settings)
        {
            var unsyncedReports = SpotterReportRepository.GetUnsyncedReports();
            if (unsyncedReports.Count == 0)
                return;

            foreach (var batch in Batch(unsyncedReports, 100))
            {
                var body = JsonSerializer.Serialize(batch.Select(r =>
                {
                    // Look up the parent incident's syncId
                    string? incidentSyncId = null;
                    // Reports with no parent, or whose parent id is no longer found, send
                    // incident_sync_id as null.
                    if (r.IncidentId.HasValue)
                    {
                        // One repository lookup is made per report, so a batch of 100 reports can
                        // make 100 lookups.
                        Incident? incident = IncidentRepository.GetById(r.IncidentId.Value);
                        incidentSyncId = incident?.SyncId;
                    }

                    return new
                    {
                        sync_id = r.SyncId,
                        incident_sync_id = incidentSyncId,
                        report_time_at = r.ReportTimeUtc.ToUniversalTime().ToString("O"),
                        county = r.County,
                        location_text = r.LocationText,
                        latitude = r.Latitude,
                        longitude = r.Longitude,
                        reporter_name = r.ReporterName,
                        report_type = r.ReportType,
                        magnitude_text = r.MagnitudeText,
                        source_text = r.SourceText,
                        notes = r.Notes,
                        updated_at = r.UpdatedAt.ToUniversalTime().ToString("O"),
                        deleted_at = (string?)null,
                    };
                }).ToList());

                HttpRequestMessage request = BuildRequest(
                    HttpMethod.Post,
                    $"{settings.ApiBaseUrl.TrimEnd('/')}/api/sync/spotter-reports",
                    settings.ApiToken);
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");

                using HttpResponseMessage response = await _http.SendAsync(request);
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    HandleRevocation(settings);
                    return;
                }
                response.EnsureSuccessStatusCode();

                // Server echoes back the synced reports
                string responseBody = await response.Content.ReadAsStringAsync();
                ApplySpotterReportPushResponse(responseBody, DateTime.UtcNow);
            }
        }

        private static void ApplySpotterReportPushResponse(string responseBody, DateTime syncedAt)
        {
            using JsonDocument doc = JsonDocument.Parse(responseBody);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return;

            foreach (JsonElement item in doc.RootElement.EnumerateArray())
            {
                string? syncId = item.TryGetProperty("sync_id", out var sid) ? sid.GetString() : null;
                if (string.IsNullOrEmpty(syncId))
                    continue;

                SpotterReportRepository.MarkSynced(syncId, syncedAt);
            }
        }

        // ---------------------------------------------------------------
        // Pull
        // ---------------------------------------------------------------

        private static async Task PullSpotterReportsAsync(AppSettings settings)
        {
            // The sentinel is the earliest DateTime in ISO form, so the first pull asks for
            // everything.
            string cursor = string.IsNullOrEmpty(settings.LastSpotterReportPullAt)
                ? "0001-01-01T00:00:00Z"  // initial sentinel — NO quotes around it
                : settings.LastSpotterReportPullAt;

            string? newCursor = null;
            bool moreData = true;

            while (moreData)
            {
                // EscapeDataString encodes ':' and '+'. An unescaped '+' in an offset cursor would
                // otherwise reach the server as a space.
                string url = $"{settings.ApiBaseUrl.TrimEnd('/')}/api/sync/spotter-reports?since={Uri.EscapeDataString(cursor)}";
                HttpRequestMessage request = BuildRequest(HttpMethod.Get, url, settings.ApiToken);

                using HttpResponseMessage response = await _http.SendAsync(request);
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    HandleRevocation(settings);
                    return;
                }
                // A failure leaves the saved cursor unchanged, even if earlier pages in this loop
                // were applied. The next cycle re-reads those pages, so applying a row must be
                // repeatable.
                response.EnsureSuccessStatusCode();

                string body = await response.Content.ReadAsStringAsync();
                using JsonDocument doc = JsonDocument.Parse(body);

                string? responseCursor = null;
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement item in doc.RootElement.EnumerateArray())
                    {
                        ApplyPulledSpotterReport(item);
                        // The last row in the array wins, so this is the newest row only if the
                        // server lists rows oldest first.
                        if (item.TryGetProperty("updated_at", out var ua))
                            responseCursor = ua.GetString();
                    }
                }

                var nextSince = response.Headers.TryGetValues("X-Next-Since", out var headers)
                    ? headers.FirstOrDefault()
                    : null;

                // A header means more pages remain. Its value becomes the next since value and is
                // remembered in case the loop ends cleanly.
                if (nextSince != null)
                {
                    newCursor = nextSince;
                    cursor = nextSince;
                    continue;
                }

                // On the final page, the last updated_at replaces the header cursor. An empty
                // final page keeps the header cursor, or keeps no new cursor at all.
                if (responseCursor != null)
                    newCursor = responseCursor;

                moreData = false;
            }

            // Only the in-memory settings change here; RunSyncCycleAsync saves them after all four
            // steps succeed.
            if (newCursor != null)
                settings.LastSpotterReportPullAt = newCursor;
        }
        /// <summary>
        /// Missing text fields become "", and a missing or unparsable timestamp becomes the current
        /// UTC time.
        /// </summary>
        private static void ApplyPulledSpotterReport(JsonElement item)
        {
            var report = new SpotterReport
            {
                SyncId = item.TryGetProperty("sync_id", out var sid) ? sid.GetString() ?? "" : "",
                IncidentSyncId = item.TryGetProperty("incident_sync_id", out var isid) ? isid.GetString() : null,
                ReportTimeUtc = item.TryGetProperty("report_time_at", out var rt) &&
                                DateTime.TryParse(rt.GetString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsedRt) ?
                                parsedRt.ToUniversalTime() : DateTime.UtcNow,
                County = item.TryGetProperty("county", out var c) ? c.GetString() ?? "" : "",
                LocationText = item.TryGetProperty("location_text", out var lt) ? lt.GetString() ?? "" : "",
                Latitude = item.TryGetProperty("latitude", out var lat) && lat.ValueKind == JsonValueKind.Number ? lat.GetDouble() : null,
                Longitude = item.TryGetProperty("longitude", out var lng) && lng.ValueKind == JsonValueKind.Number ? lng.GetDouble() : null,
                ReporterName = item.TryGetProperty("reporter_name", out var rn) ? rn.GetString() ?? "" : "",
                ReportType = item.TryGetProperty("report_type", out var rtype) ? rtype.GetString() ?? "" : "",
                MagnitudeText = item.TryGetProperty("magnitude_text", out var mt) ? mt.GetString() ?? "" : "",
                SourceText = item.TryGetProperty("source_text", out var st) ? st.GetString() ?? "" : "",
                Notes = item.TryGetProperty("notes", out var notes) ? notes.GetString() ?? "" : "",
                UpdatedAt = item.TryGetProperty("updated_at", out var upd) &&
                            DateTime.TryParse(upd.GetString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsedUpd) ?
                            parsedUpd.ToUniversalTime() : DateTime.UtcNow,
            };

            // The report is built before this check, but a row without a sync_id is never
            // upserted.
            if (string.IsNullOrEmpty(report.SyncId))
                return;

            SpotterReportRepository.UpsertFromSync(report);
        }

        private static async Task PullIncidentsAsync(AppSettings settings)
        {
            // The cursor persisted from the last successful pull (ISO-8601, UTC).
            string cursor = string.IsNullOrEmpty(settings.LastIncidentPullAt)
                ? "0001-01-01T00:00:00Z"  // initial sentinel — NO quotes around it
                : settings.LastIncidentPullAt;

            string? newCursor = null;
            bool moreData = true;

            while (moreData)
            {
                // The pull below works like PullSpotterReportsAsync page for page, but stores its
                // cursor in LastIncidentPullAt.
                string url = $"{settings.ApiBaseUrl.TrimEnd('/')}/api/sync/incidents?since={Uri.EscapeDataString(cursor)}";
                HttpRequestMessage request = BuildRequest(HttpMethod.Get, url, settings.ApiToken);

                using HttpResponseMessage response = await _http.SendAsync(request);
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    HandleRevocation(settings);
                    return;
                }
                response.EnsureSuccessStatusCode();

                string body = await response.Content.ReadAsStringAsync();
                using JsonDocument doc = JsonDocument.Parse(body);

                // The response is a bare array of serialized records, each carrying updated_at.
                // The last updated_at in the response body is the fallback cursor.
                string? responseCursor = null;
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement item in doc.RootElement.EnumerateArray())
                    {
                        ApplyPulledIncident(item);

                        if (item.TryGetProperty("updated_at", out var ua))
                            responseCursor = ua.GetString();
                    }
                }

                // An X-Next-Since header means the server has more data; loop again.
                // Without it, we reached the end of the current backlog window.
                var nextSince = response.Headers.TryGetValues("X-Next-Since", out var headers)
                    ? headers.FirstOrDefault()
                    : null;

                if (nextSince != null)
                {
                    // Server has more data; fetch the next batch starting from this cursor.
                    newCursor = nextSince;
                    cursor = nextSince;
                    continue;
                }

                // No more data; advance cursor to the last updated_at we saw in this response
                // (or keep the existing cursor if response was empty).
                if (responseCursor != null)
                    newCursor = responseCursor;

                moreData = false;
            }

            // Persist the updated cursor. If a network, server or auth error occurred mid-loop,
            // this line is skipped by the throw or early return above, preserving the cursor.
            if (newCursor != null)
                settings.LastIncidentPullAt = newCursor;
        }

        private static void ApplyPulledIncident(JsonElement item)
        {
            var incident = new Incident
            {
                SyncId = item.TryGetProperty("sync_id", out var sid) ? sid.GetString() ?? "" : "",
                IncidentNumber = item.TryGetProperty("incident_number", out var num) ? num.GetString() : null,
                Title = item.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "",
                Status = item.TryGetProperty("status", out var s) ? s.GetString() ?? "" : "",
                Narrative = item.TryGetProperty("narrative", out var n) ? n.GetString() ?? "" : "",
                OperatorName = item.TryGetProperty("operator_name", out var o) ? o.GetString() ?? "" : "",
                OpenedUtc = item.TryGetProperty("opened_at", out var oa) &&
                           DateTime.TryParse(oa.GetString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsedOa) ?
                           parsedOa.ToUniversalTime() : DateTime.UtcNow,
                UpdatedUtc = item.TryGetProperty("updated_at", out var ua) &&
                            DateTime.TryParse(ua.GetString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsedUa) ?
                            parsedUa.ToUniversalTime() : DateTime.UtcNow,
                UpdatedAt = item.TryGetProperty("updated_at", out var ua2) &&
                           DateTime.TryParse(ua2.GetString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsedUa2) ?
                           parsedUa2.ToUniversalTime() : DateTime.UtcNow,
            };

            // The empty-string default for a missing sync_id lands here, so malformed rows never
            // reach the repository.
            if (string.IsNullOrEmpty(incident.SyncId))
                return; // Skip malformed rows

            IncidentRepository.UpsertFromSync(incident);
        }

        // ---------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------

        /// <summary>
        /// Builds an HttpRequestMessage with Authorization: Bearer header.
        /// Strips any leading "Bearer " prefix from the stored token.
        /// </summary>
        private static HttpRequestMessage BuildRequest(HttpMethod method, string url, string token)
        {
            // Replace removes every "Bearer " in the token, and Trim drops surrounding spaces. For
            // example, "Bearer abc " is sent as "Bearer abc".
            return new HttpRequestMessage(method, url)
            {
                Headers =
                {
                    Authorization = new AuthenticationHeaderValue("Bearer", token.Replace("Bearer ", "").Trim())
                }
            };
        }

        /// <summary>
        /// Called when a 401 is received. Marks the app as not provisioned and
        /// saves the settings. The next sync cycle checks IsProvisioned before running.
        /// </summary>
        private static void HandleRevocation(AppSettings settings)
        {
            // The change is saved at once, so the unprovisioned state holds across restarts. Both
            // entry points check it before making any request.
            settings.IsProvisioned = false;
            AppSettingsService.Save(settings);
            SyncStatusChanged?.Invoke(null, "Not provisioned — token revoked");
        }

        /// <summary>Splits a list into chunks of at most <paramref name="size"/> items.</summary>
        private static IEnumerable<List<T>> Batch<T>(List<T> source, int size)
        {
            // size must be positive, because 0 would yield empty chunks forever. With 250 items
            // and size 100, the chunks are 100, 100 and 50; an empty list yields none.
            for (int i = 0; i < source.Count; i += size)
                yield return source.GetRange(i, Math.Min(size, source.Count - i));
        }
    }
}
