/*
 * Flattens an Incident into display-ready strings and flags for a summary row. FromIncident maps
 * one incident at construction, and every property is init-only after that.
 */
using SkywarnIlnLogger.Models;

namespace SkywarnIlnLogger.ViewModels;

internal class IncidentSummaryRow
{
    public int Id { get; init; }
    public string DisplayNumber { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string OperatorName { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string Updated { get; init; } = string.Empty;
    public bool IsPending { get; init; }

    /// <summary>
    /// A null IncidentNumber shows "PENDING" and sets IsPending. A narrative longer than 120
    /// characters keeps its first 120 plus an ellipsis. UpdatedUtc is converted to local time and
    /// formatted with a 24-hour clock.
    /// </summary>
    public static IncidentSummaryRow FromIncident(Incident i) => new()
    {
        Id = i.Id,
        DisplayNumber = i.IncidentNumber ?? "PENDING",
        Title = i.Title,
        Description = i.Narrative.Length > 120 ? i.Narrative[..120] + "…" : i.Narrative,
        OperatorName = i.OperatorName,
        Status = i.Status,
        Updated = i.UpdatedUtc.ToLocalTime().ToString("MM/dd/yyyy HH:mm:ss"),
        IsPending = i.IncidentNumber is null
    };
}
