/*
 * Maps an alert feed's JSON onto classes: a response holds a list of features, each feature an id
 * plus a properties object, with JsonPropertyName binding the camelCase keys.
 */
using System.Text.Json.Serialization;

namespace SkywarnIlnLogger.Models
{
    public class NwsAlertResponse
    {
        /// <summary>
        /// Starts as an empty list, so a response without a features key still yields an empty
        /// collection; an explicit null replaces it with null.
        /// </summary>
        [JsonPropertyName("features")]
        public List<NwsFeature> Features { get; set; } = new();
    }

    public class NwsFeature
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("properties")]
        public NwsAlertProperties? Properties { get; set; }
    }

    public class NwsAlertProperties
    {
        [JsonPropertyName("event")]
        public string? Event { get; set; }

        [JsonPropertyName("headline")]
        public string? Headline { get; set; }

        [JsonPropertyName("severity")]
        public string? Severity { get; set; }

        [JsonPropertyName("urgency")]
        public string? Urgency { get; set; }

        [JsonPropertyName("areaDesc")]
        public string? AreaDesc { get; set; }

        /// <summary>
        /// Timestamps bind as DateTimeOffset; absent or null values stay null, and text the
        /// serializer cannot read as a date makes deserialization throw.
        /// </summary>
        [JsonPropertyName("sent")]
        public DateTimeOffset? Sent { get; set; }

        [JsonPropertyName("effective")]
        public DateTimeOffset? Effective { get; set; }

        [JsonPropertyName("expires")]
        public DateTimeOffset? Expires { get; set; }

        [JsonPropertyName("description")]
        public string? Description { get; set; }

        [JsonPropertyName("instruction")]
        public string? Instruction { get; set; }
    }
}
