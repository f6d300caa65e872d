/*
 * Holds one incident; every new instance gets a fresh GUID string as SyncId and the current UTC
 * time as UpdatedAt, while OpenedUtc and UpdatedUtc start at DateTime's default value.
 */
namespace SkywarnIlnLogger.Models
{
    public sealed class Incident
    {
        public int Id { get; set; }
        public string SyncId { get; set; } = Guid.NewGuid().ToString();
        public string? IncidentNumber { get; set; }
        public string Title { get; set; } = string.Empty;
        public string OperatorName { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string Narrative { get; set; } = string.Empty;

        public DateTime OpenedUtc { get; set; }
        public DateTime UpdatedUtc { get; set; }
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? SyncedAt { get; set; }
        public string? NwsAlertId { get; set; }
    }
}
