/*
 * Holds application settings with defaults for alert polling, NWS state codes, printers, the
 * database file, tab visibility, map position and provisioning values, plus operator entries that
 * display with an optional callsign.
 */
namespace SkywarnIlnLogger.Models
{
    public class AppSettings
    {
        public bool ShowArchiveTab { get; set; }
        public bool CopyAlertToIncidentTitle { get; set; }

        public string NwsState { get; set; } = "OH";
        public string NwsState2 { get; set; } = "";
        public string NwsState3 { get; set; } = "";

        public int AlertPollingSeconds { get; set; } = 30;
        public string NwsCallingEntity { get; set; } = "";
        public string NwsApiCallEmail { get; set; } = "";
        public string NwsRadarStation { get; set; } = "KILN";

        /// <summary>
        /// Puts NwsState first and unchanged, even when blank, then adds the second and third codes
        /// trimmed and uppercased only when non-blank; duplicates are dropped ignoring case,
        /// keeping the first. Example: "OH", " oh ", "in" gives ["OH", "IN"].
        /// </summary>
        public List<string> GetAllNwsStates()
        {
            var states = new List<string> { NwsState };
            if (!string.IsNullOrWhiteSpace(NwsState2))
                states.Add(NwsState2.Trim().ToUpperInvariant());
            if (!string.IsNullOrWhiteSpace(NwsState3))
                states.Add(NwsState3.Trim().ToUpperInvariant());
            return states.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        public List<string> CoverageCounties { get; set; } = new();

        public List<OperatorEntry> Operators { get; set; } = new();

        public string LabelPrinterName { get; set; } = "";
        public string LetterPrinterName { get; set; } = "";
        public string DatabaseFile { get; set; } = "skywarn_iln_logger.db";
        public bool ShowAlertDetailTab { get; set; } = true;
        public bool ShowRadarMapTab { get; set; } = true;
        public bool ShowSkypeMessageButton { get; set; } = true;
        public bool AcknowledgeOnIncident { get; set; } = true;
        public bool EnableDemoMode { get; set; } = false;

        public double DefaultMapLatitude { get; set; } = 39.4453;
        public double DefaultMapLongitude { get; set; } = -83.8285;
        public int DefaultMapZoom { get; set; } = 10;
        public bool IsProvisioned { get; set; } = false;
        public string ApiBaseUrl { get; set; } = string.Empty;
        public string ApiToken { get; set; } = string.Empty;
        public string GroupId { get; set; } = string.Empty;
        public string LastIncidentPullAt { get; set; } = string.Empty;
        public string LastSpotterReportPullAt { get; set; } = string.Empty;
    }

    public class OperatorEntry
    {
        public string Name { get; set; } = "";
        public string Callsign { get; set; } = "";

        /// <summary>
        /// Shows Name alone when Callsign is blank; otherwise Name followed by the callsign in
        /// parentheses, as "Name (Callsign)".
        /// </summary>
        public string DisplayName =>
            string.IsNullOrWhiteSpace(Callsign) ? Name : $"{Name} ({Callsign})";
    }
}
