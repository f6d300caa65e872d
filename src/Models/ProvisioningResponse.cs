/*
 * Maps a provisioning reply with snake_case JSON keys onto properties that mirror AppSettings
 * values such as state codes, polling interval, counties and operators.
 */
using System.Text.Json.Serialization;

namespace SkywarnIlnLogger.Models
{
    internal class ProvisioningResponse
    {
        [JsonPropertyName("group_id")]
        public string GroupId { get; set; } = string.Empty;

        [JsonPropertyName("api_token")]
        public string ApiToken { get; set; } = string.Empty;

        [JsonPropertyName("nws_state")]
        public string NwsState { get; set; } = string.Empty;

        [JsonPropertyName("nws_state2")]
        public string NwsState2 { get; set; } = string.Empty;

        [JsonPropertyName("nws_state3")]
        public string NwsState3 { get; set; } = string.Empty;

        [JsonPropertyName("nws_calling_entity")]
        public string NwsCallingEntity { get; set; } = string.Empty;

        [JsonPropertyName("nws_api_call_email")]
        public string NwsApiCallEmail { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to 0 when the key is absent, unlike the 30 that AppSettings starts with.
        /// </summary>
        [JsonPropertyName("alert_polling_seconds")]
        public int AlertPollingSeconds { get; set; }

        [JsonPropertyName("coverage_counties")]
        public List<string> CoverageCounties { get; set; } = new();

        /// <summary>
        /// OperatorEntry has no JsonPropertyName attributes, so its entries bind by the property
        /// names Name and Callsign.
        /// </summary>
        [JsonPropertyName("operators")]
        public List<OperatorEntry> Operators { get; set; } = new();
    }
}
