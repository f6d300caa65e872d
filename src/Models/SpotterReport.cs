/*
 * Holds one spotter report; each new instance gets a fresh GUID string as SyncId and the current
 * UTC time as UpdatedAt, and SyncedAt stays null until assigned.
 */
namespace SkywarnIlnLogger.Models
{
    public sealed class SpotterReport
    {
        public int Id { get; set; }
        public string SyncId { get; set; } = Guid.NewGuid().ToString();
        /// <summary>
        /// Both incident links are nullable, so a report can exist without either.
        /// </summary>
        public int? IncidentId { get; set; }
        public string? IncidentSyncId { get; set; }

        public string County { get; set; } = string.Empty;
        public string LocationText { get; set; } = string.Empty;
        public string ReporterName { get; set; } = string.Empty;
        public DateTime ReportTimeUtc { get; set; }
        public string ReportType { get; set; } = string.Empty;
        public string MagnitudeText { get; set; } = string.Empty;
        public string SourceText { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;

        /// <summary>
        /// Nullable so a report without coordinates keeps null instead of 0,0.
        /// </summary>
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }

        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? SyncedAt { get; set; }
    }
}
