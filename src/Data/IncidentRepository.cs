/*
 * Reads and writes rows of the Incidents table, both for local editing and for two-way
 * synchronization. Each method opens its own connection through DatabaseManager.GetOpenConnection
 * and disposes it before returning, and ReadIncident turns the shared column list of every SELECT
 * into an Incident. Local writes stamp UpdatedAt with the current time, while SyncedAt is set only
 * by MarkSynced and UpsertFromSync. GetUnsyncedIncidents finds rows that were never synced or that
 * changed after their last sync. Incoming rows are matched on SyncId, and a strictly newer local
 * UpdatedAt wins over the incoming copy.
 */
using System.Configuration;
using Microsoft.Data.Sqlite;
using SkywarnIlnLogger.Models;

namespace SkywarnIlnLogger.Data;

public static class IncidentRepository
{
    private static int IncidentsLines;
    /// <summary>
    /// Fixed-width UTC text with whole seconds and a literal Z, used for UpdatedAt and SyncedAt;
    /// since every such value has the same length and field order, SQLite's text comparison of two
    /// of them matches their time order. Milliseconds are dropped, so two edits within the same
    /// second store equal values.
    /// </summary>
    private const string UtcFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    /// <summary>
    /// Reads IncidentsGridLinesToDisplay from the application config once per process; a missing
    /// key or text that is not an integer, such as "abc", leaves the value at 50.
    /// </summary>
    static IncidentRepository()
    {
        IncidentsLines = int.TryParse(ConfigurationManager.AppSettings["IncidentsGridLinesToDisplay"], out var lines) ? lines : 50;
    }

    /// <summary>
    /// Mutates the passed incident: UpdatedAt becomes now, and a SyncId is assigned when missing.
    /// SyncedAt stays NULL, so GetUnsyncedIncidents picks up the new row. The new Id comes from
    /// last_insert_rowid in the same batch and is returned, not stored on the incident.
    /// </summary>
    public static int Insert(Incident incident)
    {
        incident.UpdatedAt = DateTime.UtcNow;
        if (string.IsNullOrEmpty(incident.SyncId))
            incident.SyncId = Guid.NewGuid().ToString();

        using var connection = DatabaseManager.GetOpenConnection();
        using var command = connection.CreateCommand();

        command.CommandText = @"
INSERT INTO Incidents
(IncidentNumber, Title, OperatorName, Status, Narrative, OpenedUtc, UpdatedUtc, SyncId, UpdatedAt)
VALUES
($IncidentNumber, $Title, $OperatorName, $Status, $Narrative, $OpenedUtc, $UpdatedUtc, $SyncId, $UpdatedAt);

SELECT last_insert_rowid();";

        command.Parameters.AddWithValue("$IncidentNumber", incident.IncidentNumber ?? string.Empty);
        command.Parameters.AddWithValue("$Title", incident.Title);
        command.Parameters.AddWithValue("$OperatorName", incident.OperatorName);
        command.Parameters.AddWithValue("$Status", incident.Status);
        command.Parameters.AddWithValue("$Narrative", incident.Narrative);
        // OpenedUtc and UpdatedUtc are written with "O" as given, without ToUniversalTime, so
        // their Kind decides the suffix: Utc values end in Z, and Local ones carry an offset.
        command.Parameters.AddWithValue("$OpenedUtc", incident.OpenedUtc.ToString("O"));
        command.Parameters.AddWithValue("$UpdatedUtc", incident.UpdatedUtc.ToString("O"));
        command.Parameters.AddWithValue("$SyncId", incident.SyncId);
        command.Parameters.AddWithValue("$UpdatedAt", incident.UpdatedAt.ToUniversalTime().ToString(UtcFormat));

        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Leaves OpenedUtc, SyncId, SyncedAt and NwsAlertId untouched. UpdatedUtc comes from the
    /// caller, while UpdatedAt is reset to now, which puts it after any earlier SyncedAt and queues
    /// the row for sync again. An Id that matches no row changes nothing and raises no error.
    /// </summary>
    public static void Update(Incident incident)
    {
        incident.UpdatedAt = DateTime.UtcNow;

        using var connection = DatabaseManager.GetOpenConnection();
        using var command = connection.CreateCommand();

        command.CommandText = @"
UPDATE Incidents
SET Title = $Title,
    OperatorName = $OperatorName,
    Status = $Status,
    Narrative = $Narrative,
    UpdatedUtc = $UpdatedUtc,
    UpdatedAt = $UpdatedAt,
    IncidentNumber = $IncidentNumber
WHERE Id = $Id;";

        command.Parameters.AddWithValue("$Id", incident.Id);
        command.Parameters.AddWithValue("$IncidentNumber", incident.IncidentNumber ?? string.Empty);
        command.Parameters.AddWithValue("$Title", incident.Title);
        command.Parameters.AddWithValue("$OperatorName", incident.OperatorName);
        command.Parameters.AddWithValue("$Status", incident.Status);
        command.Parameters.AddWithValue("$Narrative", incident.Narrative);
        command.Parameters.AddWithValue("$UpdatedUtc", incident.UpdatedUtc.ToString("O"));
        command.Parameters.AddWithValue("$UpdatedAt", incident.UpdatedAt.ToUniversalTime().ToString(UtcFormat));

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Orders most recently updated first, by the text order of UpdatedUtc. SQLite treats a
    /// negative LIMIT as no limit, so -1 returns every row.
    /// </summary>
    public static List<Incident> GetRecent(int limit)
    {
        var list = new List<Incident>();

        using var connection = DatabaseManager.GetOpenConnection();
        using var command = connection.CreateCommand();

        command.CommandText = @"
SELECT Id, IncidentNumber, Title, OperatorName, Status, Narrative, OpenedUtc, UpdatedUtc,
       SyncId, UpdatedAt, SyncedAt, NwsAlertId
FROM Incidents
ORDER BY UpdatedUtc DESC
LIMIT $Limit;";

        command.Parameters.AddWithValue("$Limit", limit);

        using var reader = command.ExecuteReader();
        while (reader.Read())
            list.Add(ReadIncident(reader));

        return list;
    }

    /// <summary>
    /// Both bounds are inclusive and are compared as text against the stored OpenedUtc, so they
    /// need the same "O" shape and Kind as the stored values for the order to hold; a Utc bound
    /// ends in Z, while a Local one ends in an offset.
    /// </summary>
    public static List<Incident> GetByDateRange(DateTime startUtc, DateTime endUtc)
    {
        var list = new List<Incident>();
        using var connection = DatabaseManager.GetOpenConnection();
        using var command = connection.CreateCommand();

        command.CommandText = @"
SELECT Id, IncidentNumber, Title, OperatorName, Status, Narrative, OpenedUtc, UpdatedUtc,
       SyncId, UpdatedAt, SyncedAt, NwsAlertId
FROM Incidents
WHERE OpenedUtc >= $StartUtc AND OpenedUtc <= $EndUtc
ORDER BY OpenedUtc DESC;";

        command.Parameters.AddWithValue("$StartUtc", startUtc.ToString("O"));
        command.Parameters.AddWithValue("$EndUtc", endUtc.ToString("O"));

        using var reader = command.ExecuteReader();
        while (reader.Read())
            list.Add(ReadIncident(reader));

        return list;
    }

    /// <summary>
    /// Returns null when no row has this Id.
    /// </summary>
    public static Incident? GetById(int id)
    {
        using var connection = DatabaseManager.GetOpenConnection();
        using var command = connection.CreateCommand();

        command.CommandText = @"
SELECT Id, IncidentNumber, Title, OperatorName, Status, Narrative, OpenedUtc, UpdatedUtc,
       SyncId, UpdatedAt, SyncedAt, NwsAlertId
FROM Incidents
WHERE Id = $Id";

        command.Parameters.AddWithValue("$Id", id);

        using var reader = command.ExecuteReader();
        if (!reader.Read())
            return null;

        return ReadIncident(reader);
    }

    /// <summary>
    /// Returns null when no row matches; if several rows share the SyncId, the first row the query
    /// yields is returned.
    /// </summary>
    public static Incident? GetBySyncId(string syncId)
    {
        using var connection = DatabaseManager.GetOpenConnection();
        using var command = connection.CreateCommand();

        command.CommandText = @"
SELECT Id, IncidentNumber, Title, OperatorName, Status, Narrative, OpenedUtc, UpdatedUtc,
       SyncId, UpdatedAt, SyncedAt, NwsAlertId
FROM Incidents
WHERE SyncId = $SyncId";

        command.Parameters.AddWithValue("$SyncId", syncId);

        using var reader = command.ExecuteReader();
        if (!reader.Read())
            return null;

        return ReadIncident(reader);
    }

    /// <summary>
    /// Picks the row with the highest Id that has a non-empty number, which is the latest inserted
    /// one rather than the highest number. ExecuteScalar gives null when there is no such row, and
    /// that null is returned.
    /// </summary>
    public static string? GetLastIncidentNumber()
    {
        using var connection = DatabaseManager.GetOpenConnection();
        using var command = connection.CreateCommand();

        command.CommandText = @"
SELECT IncidentNumber
FROM Incidents
WHERE IncidentNumber IS NOT NULL AND IncidentNumber != ''
ORDER BY Id DESC
LIMIT 1";

        var result = command.ExecuteScalar()?.ToString();
        return string.IsNullOrEmpty(result) ? null : result;
    }

    /// <summary>
    /// A row qualifies if it was never synced or was edited after its last sync; the oldest change
    /// comes first, so uploads follow the order of edits.
    /// </summary>
    public static List<Incident> GetUnsyncedIncidents()
    {
        var list = new List<Incident>();
        using var connection = DatabaseManager.GetOpenConnection();
        using var command = connection.CreateCommand();

        command.CommandText = @"
SELECT Id, IncidentNumber, Title, OperatorName, Status, Narrative, OpenedUtc, UpdatedUtc,
       SyncId, UpdatedAt, SyncedAt, NwsAlertId
FROM Incidents
WHERE SyncedAt IS NULL OR UpdatedAt > SyncedAt
ORDER BY UpdatedAt ASC;";

        using var reader = command.ExecuteReader();
        while (reader.Read())
            list.Add(ReadIncident(reader));

        return list;
    }

    /// <summary>
    /// UpdatedAt is not touched, so the row leaves the unsynced set only if syncedAt is at or after
    /// it: with UpdatedAt 10:00:05 and syncedAt 10:00:03, GetUnsyncedIncidents still returns the
    /// row. A non-empty serverIncidentNumber replaces the local number in the same statement.
    /// </summary>
    public static void MarkSynced(string syncId, DateTime syncedAt, string? serverIncidentNumber = null)
    {
        using var connection = DatabaseManager.GetOpenConnection();
        using var command = connection.CreateCommand();

        if (!string.IsNullOrEmpty(serverIncidentNumber))
        {
            command.CommandText = @"
UPDATE Incidents
SET SyncedAt = $SyncedAt, IncidentNumber = $IncidentNumber
WHERE SyncId = $SyncId;";
            command.Parameters.AddWithValue("$IncidentNumber", serverIncidentNumber);
        }
        else
        {
            command.CommandText = @"
UPDATE Incidents
SET SyncedAt = $SyncedAt
WHERE SyncId = $SyncId;";
        }

        command.Parameters.AddWithValue("$SyncedAt", syncedAt.ToUniversalTime().ToString(UtcFormat));
        command.Parameters.AddWithValue("$SyncId", syncId);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Applies a row received from the server, matched on SyncId. The incoming copy is skipped only
    /// when the local UpdatedAt is strictly later, so equal timestamps let it overwrite.
    /// </summary>
    public static void UpsertFromSync(Incident incident)
    {
        var existing = GetBySyncId(incident.SyncId!);

        if (existing != null && existing.UpdatedAt > incident.UpdatedAt)
            return;

        using var connection = DatabaseManager.GetOpenConnection();
        using var command = connection.CreateCommand();

        // The insert path leaves NwsAlertId NULL, and the update path leaves the existing Id and
        // NwsAlertId alone.
        if (existing == null)
        {
            command.CommandText = @"
INSERT INTO Incidents
(IncidentNumber, Title, OperatorName, Status, Narrative, OpenedUtc, UpdatedUtc, SyncId, UpdatedAt, SyncedAt)
VALUES
($IncidentNumber, $Title, $OperatorName, $Status, $Narrative, $OpenedUtc, $UpdatedUtc, $SyncId, $UpdatedAt, $SyncedAt);";
        }
        else
        {
            command.CommandText = @"
UPDATE Incidents
SET IncidentNumber = $IncidentNumber,
    Title = $Title,
    OperatorName = $OperatorName,
    Status = $Status,
    Narrative = $Narrative,
    UpdatedUtc = $UpdatedUtc,
    UpdatedAt = $UpdatedAt,
    SyncedAt = $SyncedAt
WHERE SyncId = $SyncId;";
        }

        command.Parameters.AddWithValue("$SyncId", incident.SyncId!);
        command.Parameters.AddWithValue("$IncidentNumber", incident.IncidentNumber ?? string.Empty);
        command.Parameters.AddWithValue("$Title", incident.Title);
        command.Parameters.AddWithValue("$OperatorName", incident.OperatorName);
        command.Parameters.AddWithValue("$Status", incident.Status);
        command.Parameters.AddWithValue("$Narrative", incident.Narrative);
        command.Parameters.AddWithValue("$OpenedUtc", incident.OpenedUtc.ToUniversalTime().ToString("O"));
        command.Parameters.AddWithValue("$UpdatedUtc", incident.UpdatedUtc.ToUniversalTime().ToString("O"));
        command.Parameters.AddWithValue("$UpdatedAt", incident.UpdatedAt.ToUniversalTime().ToString(UtcFormat));
        // SyncedAt is set equal to the incoming UpdatedAt, so UpdatedAt > SyncedAt is false and
        // GetUnsyncedIncidents does not send the row back.
        command.Parameters.AddWithValue("$SyncedAt", incident.UpdatedAt.ToUniversalTime().ToString(UtcFormat));

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the number of rows changed. The explicit IS NULL test is needed because NULL !=
    /// 'Closed' evaluates to NULL in SQL, which would skip rows with no status. Each changed row
    /// gets a new UpdatedAt and so becomes unsynced.
    /// </summary>
    public static int CloseAllOpen()
    {
        var now = DateTime.UtcNow;
        using var connection = DatabaseManager.GetOpenConnection();
        using var command = connection.CreateCommand();

        command.CommandText = @"
UPDATE Incidents
SET Status = 'Closed',
    UpdatedUtc = $UpdatedUtc,
    UpdatedAt = $UpdatedAt
WHERE Status != 'Closed' OR Status IS NULL;";

        command.Parameters.AddWithValue("$UpdatedUtc", now.ToString("O"));
        command.Parameters.AddWithValue("$UpdatedAt", now.ToString(UtcFormat));

        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Column indexes follow the SELECT lists above, so a column added to one list must be added to
    /// every list at the same position. A NULL SyncId gets a fresh Guid that is not written back,
    /// so repeated reads of that row yield different values, and a NULL UpdatedAt becomes the
    /// current time. RoundtripKind keeps the Kind encoded by the "O" suffix, while UpdatedAt and
    /// SyncedAt are read as UTC.
    /// </summary>
    private static Incident ReadIncident(SqliteDataReader reader)
    {
        // A NULL or empty incident number becomes null on the Incident, and NULL text columns
        // become empty strings.
        var incidentNumber = reader.IsDBNull(1) ? "" : reader.GetString(1);
        return new Incident
        {
            Id = reader.GetInt32(0),
            IncidentNumber = string.IsNullOrEmpty(incidentNumber) ? null : incidentNumber,
            Title = reader.IsDBNull(2) ? "" : reader.GetString(2),
            OperatorName = reader.IsDBNull(3) ? "" : reader.GetString(3),
            Status = reader.IsDBNull(4) ? "" : reader.GetString(4),
            Narrative = reader.IsDBNull(5) ? "" : reader.GetString(5),
            OpenedUtc = DateTime.Parse(reader.GetString(6), null, System.Globalization.DateTimeStyles.RoundtripKind),
            UpdatedUtc = DateTime.Parse(reader.GetString(7), null, System.Globalization.DateTimeStyles.RoundtripKind),
            SyncId = reader.IsDBNull(8) ? Guid.NewGuid().ToString() : reader.GetString(8),
            UpdatedAt = reader.IsDBNull(9)
                ? DateTime.UtcNow
                : DateTime.Parse(reader.GetString(9), null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal),
            SyncedAt = reader.IsDBNull(10)
                ? null
                : DateTime.Parse(reader.GetString(10), null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal),
            NwsAlertId = reader.IsDBNull(11) ? null : reader.GetString(11)
        };
    }
}
