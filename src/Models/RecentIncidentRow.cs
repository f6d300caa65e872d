/*
 * Carries the fields of one incident for a recent-incidents list; Updated is plain text rather
 * than a DateTime.
 */
namespace SkywarnIlnLogger.Models
{
    public class RecentIncidentRow
    {
        public int Id { get; set; }
        public string IncidentNumber { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;

        public string Updated { get; set; } = string.Empty;
    }
}
