using System.Text.Json;

namespace SkywarnIlnLogger.Models
{
    /// <summary>
    /// A flat grid row in which every column is a string that defaults to empty.
    /// </summary>
    public class AlertGridRow
    {
        public string AlertId { get; set; } = string.Empty;
        public string Event { get; set; } = string.Empty;
        public string Severity { get; set; } = string.Empty;
        public string Urgency { get; set; } = string.Empty;
        public string Area { get; set; } = string.Empty;
        public string Sent { get; set; } = string.Empty;
        public string Expires { get; set; } = string.Empty;
        public string Headline { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }

    /// <summary>
    /// A decoded NWS weather alert from the api.weather.gov feed.
    ///
    /// All string fields default to empty string (never null) so the grid can
    /// bind them safely without null-coalescing in every handler.
    ///
    /// Nullable timestamps (SentUtc, EffectiveUtc, ExpiresUtc) are nullable
    /// because weather.gov may omit them.
    /// </summary>
    public sealed class AlertRow
    {
        public string Id { get; set; } = string.Empty;
        public string Event { get; set; } = string.Empty;
        public string Severity { get; set; } = string.Empty;
        public string Urgency { get; set; } = string.Empty;
        public string Certainty { get; set; } = string.Empty;

        // Location data — AreaDesc is the raw weather.gov areaDesc string, often a free-form list.
        // AffectedZones contains the zone references as a fallback for alerts where
        // the geocode block is absent or ambiguous.
        public string AreaDesc { get; set; } = string.Empty;

        public string Headline { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Instruction { get; set; } = string.Empty;
        public string SenderName { get; set; } = string.Empty;
        public string Web { get; set; } = string.Empty;

        /// <summary>weather.gov status field: "Actual", "Test", "Exercise", "System", "Draft".</summary>
        public string Status { get; set; } = string.Empty;

        /// <summary>weather.gov messageType field: "Alert", "Update", "Cancel".</summary>
        public string MessageType { get; set; } = string.Empty;

        /// <summary>Formatted locally as MM/dd/yyyy HH:mm:ss.</summary>
        public string Sent
        {
            // Converted with the machine's time zone. In a custom format, '/' and ':' are the
            // current culture's separators, so the text depends on culture. A null time gives "".
            get => SentUtc?.ToLocalTime().ToString("MM/dd/yyyy HH:mm:ss") ?? "";
        }

        public string Expires
        {
            get => ExpiresUtc?.ToLocalTime().ToString("MM/dd/yyyy HH:mm:ss") ?? "";
        }
        /// <summary>
        /// Filled from AreaDesc in FromJson; whitespace-only AreaDesc becomes "".
        /// </summary>
        public string CountyArea { get; set; } = string.Empty;
        public List<string> AffectedZones { get; set; } = new();

        /// <summary>
        /// All string values from the geocode block ({ "SAME": [...], "UGC": [...] }).
        /// </summary>
        public List<string> GeocodeValues { get; set; } = new();

        public DateTimeOffset? SentUtc { get; set; }
        public DateTimeOffset? EffectiveUtc { get; set; }
        public DateTimeOffset? ExpiresUtc { get; set; }

        public bool Acknowledged { get; set; } = false;

        /// <summary>
        /// Multi-line operator summary of the alert. Format is pipe-free and
        /// clipboard-friendly.
        /// </summary>
        public string AlertSummary
        {
            // Two leading line breaks leave a blank line when the summary is appended to existing
            // text. A description longer than 120 characters is cut to 120 plus "…", so a
            // 300-character description becomes 121 characters.
            get =>
                $"\r\n\r\nEVENT: {Event}\r\nSEVERITY: {Severity}    URGENCY: {Urgency}\r\nSENT: {Sent}\r\nEXPIRES: {Expires}\r\nAREA: {CountyArea}\r\nHEADLINE: {Headline}\r\nDESCRIPTION: {(Description.Length > 120 ? Description[..120] + "…" : Description)}";
        }

        /// <summary>
        /// Deserializes a single NWS feature object from the GeoJSON features array.
        /// Every property read is guarded with TryGetProperty so a missing field
        /// never throws; the field stays at its default.
        /// </summary>
        public static AlertRow FromJson(JsonElement feature)
        {
            var row = new AlertRow
            {
                Id = ReadString(feature, "id"),
            };

            // A missing "properties" gives a default JsonElement with ValueKind Undefined.
            // ReadString and the block below check for Undefined before calling TryGetProperty,
            // which throws on a non-object.
            JsonElement props = feature.TryGetProperty("properties", out var p) ? p : default;

            row.Event = ReadString(props, "event");
            row.Severity = ReadString(props, "severity");
            row.Urgency = ReadString(props, "urgency");
            row.Certainty = ReadString(props, "certainty");
            row.AreaDesc = ReadString(props, "areaDesc");
            row.Headline = ReadString(props, "headline");
            row.Description = ReadString(props, "description");
            row.Instruction = ReadString(props, "instruction");
            row.SenderName = ReadString(props, "senderName");
            row.Web = ReadString(props, "web");
            row.Status = ReadString(props, "status");
            row.MessageType = ReadString(props, "messageType");

            // Initialise CountyArea from AreaDesc as a best-effort fallback.
            row.CountyArea = string.IsNullOrWhiteSpace(row.AreaDesc) ? string.Empty : row.AreaDesc;

            // Timestamps, zones and geocode stay at null or empty lists when properties is absent.
            if (props.ValueKind != JsonValueKind.Undefined)
            {
                // Timestamps are ISO 8601 with offset; DateTimeOffset preserves
                // the timezone offset that weather.gov emits.
                if (props.TryGetProperty("sent", out var sent) &&
                    sent.ValueKind == JsonValueKind.String &&
                    DateTimeOffset.TryParse(sent.GetString(), out var sentDto))
                    row.SentUtc = sentDto;

                if (props.TryGetProperty("effective", out var eff) &&
                    eff.ValueKind == JsonValueKind.String &&
                    DateTimeOffset.TryParse(eff.GetString(), out var effDto))
                    row.EffectiveUtc = effDto;

                if (props.TryGetProperty("expires", out var exp) &&
                    exp.ValueKind == JsonValueKind.String &&
                    DateTimeOffset.TryParse(exp.GetString(), out var expDto))
                    row.ExpiresUtc = expDto;

                // affectedZones: array of zone URLs.
                if (props.TryGetProperty("affectedZones", out var zones) &&
                    zones.ValueKind == JsonValueKind.Array)
                {
                    // Entries that are not strings are skipped, and zone order follows the feed.
                    foreach (var z in zones.EnumerateArray())
                    {
                        if (z.ValueKind == JsonValueKind.String)
                            row.AffectedZones.Add(z.GetString() ?? string.Empty);
                    }
                }

                // geocode: a dictionary { "SAME": ["020003"], "UGC": ["KSC003"] }.
                // Flatten all values regardless of key name so we don't need to
                // hard-code which key carries which purpose.
                if (props.TryGetProperty("geocode", out var geocode) &&
                    geocode.ValueKind == JsonValueKind.Object)
                {
                    // Values from every key go into one list in key order, so which key a value
                    // came from is lost.
                    foreach (var prop in geocode.EnumerateObject())
                    {
                        if (prop.Value.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var v in prop.Value.EnumerateArray())
                            {
                                if (v.ValueKind == JsonValueKind.String)
                                    row.GeocodeValues.Add(v.GetString() ?? string.Empty);
                            }
                        }
                    }
                }
            }

            return row;
        }

        // -----------------------------------------------------------------
        // Private helpers
        // -----------------------------------------------------------------

        private static string ReadString(JsonElement element, string name)
        {
            // Non-string values, including numbers and JSON null, read as "" rather than throwing.
            return element.ValueKind != JsonValueKind.Undefined &&
                   element.TryGetProperty(name, out var v) &&
                   v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? string.Empty
                : string.Empty;
        }
    }

    // -------------------------------------------------------------------------
    // AlertStatusEventArgs — carries the current pending alert counts.
    // -------------------------------------------------------------------------
    public sealed class AlertStatusEventArgs : EventArgs
    {
        /// <summary>Pending alerts that are new.</summary>
        public int NewCount { get; }

        /// <summary>Pending warning alerts.</summary>
        public int WarningCount { get; }

        /// <summary>
        /// Both counts are set only here and are read-only afterwards.
        /// </summary>
        public AlertStatusEventArgs(int newCount, int warningCount)
        {
            NewCount = newCount;
            WarningCount = warningCount;
        }
    }
}
