/*
 * Persists spotter reports in the SpotterReports SQLite table and supports two-way sync keyed by
 * SyncId. Every method opens its own connection from DatabaseManager, binds values as parameters,
 * and stores timestamps as fixed-width UTC text, so string comparison in SQL orders them by time.
 * Local edits go through Insert or Update, which stamp UpdatedAt. GetUnsyncedReports then returns
 * rows whose UpdatedAt is newer than SyncedAt, and MarkSynced closes that gap after a push.
 * Incoming remote rows go through UpsertFromSync, which keeps the newer copy and sets SyncedAt
 * equal to UpdatedAt; ReadReport turns each selected row back into a model.
 */
using Microsoft.Data.Sqlite;
using SkywarnIlnLogger.Models;

namespace SkywarnIlnLogger.Data;

public static class SpotterReportRepository
{
    /// <summary>
    /// Zero-padded, second-precision UTC text. Every field has a fixed width, so SQL string
    /// comparison and ORDER BY agree with time order; for example, ...T09:05:00Z sorts before
    /// ...T10:00:00Z. Sub-second parts are dropped on write.
    /// </summary>
    private const string UtcFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    /// <summary>
    /// This column order is the ordinal contract for ReadReport (Id is 0, SyncedAt is 14), so
    /// adding or moving a column needs the matching change there.
    /// </summary>
    private const string SelectColumns = @"
Id, IncidentId, ReportTimeUtc, County, LocationText, Latitude, Longitude, ReporterName, ReportType,
MagnitudeText, SourceText, Notes, SyncId, UpdatedAt, SyncedAt";

    /// <summary>Inserts a spotter report and returns its new ID.</summary>
    public static int Insert(SpotterReport report)
    {
        // Stamps the caller's object directly, so after the call it holds the same UpdatedAt and
        // SyncId that were stored.
        report.UpdatedAt = DateTime.UtcNow;
        // A new GUID is made only when none was supplied, so a report that already carries an
        // identity keeps it.
        if (string.IsNullOrEmpty(report.SyncId))
            report.SyncId = Guid.NewGuid().ToString();

        using var conn = DatabaseManager.GetOpenConnection();
        using var cmd = conn.CreateCommand();
        // SyncedAt is left out, so it starts NULL and GetUnsyncedReports picks up the new row. The
        // trailing SELECT runs in the same command on the same connection, so last_insert_rowid()
        // returns this insert's Id.
        cmd.CommandText = @"
INSERT INTO SpotterReports
(IncidentId, ReportTimeUtc, County, LocationText, Latitude, Longitude, ReporterName, ReportType, MagnitudeText, SourceText, Notes, SyncId, UpdatedAt)
VALUES
($IncidentId, $ReportTimeUtc, $County, $LocationText, $Latitude, $Longitude, $ReporterName, $ReportType, $MagnitudeText, $SourceText, $Notes, $SyncId, $UpdatedAt);

SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$IncidentId", report.IncidentId.HasValue ? (object)report.IncidentId.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("$ReportTimeUtc", report.ReportTimeUtc.ToUniversalTime().ToString(UtcFormat));
        // Text fields are stored as empty strings rather than NULL; only IncidentId, Latitude and
        // Longitude may be NULL.
        cmd.Parameters.AddWithValue("$County", report.County ?? string.Empty);
        cmd.Parameters.AddWithValue("$LocationText", report.LocationText ?? string.Empty);
        cmd.Parameters.AddWithValue("$Latitude", report.Latitude.HasValue ? (object)report.Latitude.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("$Longitude", report.Longitude.HasValue ? (object)report.Longitude.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("$ReporterName", report.ReporterName ?? string.Empty);
        cmd.Parameters.AddWithValue("$ReportType", report.ReportType ?? string.Empty);
        cmd.Parameters.AddWithValue("$MagnitudeText", report.MagnitudeText ?? string.Empty);
        cmd.Parameters.AddWithValue("$SourceText", report.SourceText ?? string.Empty);
        cmd.Parameters.AddWithValue("$Notes", report.Notes ?? string.Empty);
        cmd.Parameters.AddWithValue("$SyncId", report.SyncId);
        cmd.Parameters.AddWithValue("$UpdatedAt", report.UpdatedAt.ToUniversalTime().ToString(UtcFormat));

        // The new Id is returned but not written into report.Id, so callers must assign it
        // themselves.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>Updates an existing spotter report. Bumps UpdatedAt.</summary>
    public static void Update(SpotterReport report)
    {
        // Bumping UpdatedAt past SyncedAt is what puts an already synced report back in the queue
        // for the next push.
        report.UpdatedAt = DateTime.UtcNow;
        using var conn = DatabaseManager.GetOpenConnection();
        using var cmd = conn.CreateCommand();
        // SyncId is not in the SET list, so a report keeps its sync identity across edits. An Id
        // with no matching row updates nothing and raises no error.
        cmd.CommandText = @"
UPDATE SpotterReports
SET IncidentId = $IncidentId,
    ReportTimeUtc = $ReportTimeUtc,
    County = $County,
    LocationText = $LocationText,
    Latitude = $Latitude,
    Longitude = $Longitude,
    ReporterName = $ReporterName,
    ReportType = $ReportType,
    MagnitudeText = $MagnitudeText,
    SourceText = $SourceText,
    Notes = $Notes,
    UpdatedAt = $UpdatedAt
WHERE Id = $Id;";
        cmd.Parameters.AddWithValue("$Id", report.Id);
        cmd.Parameters.AddWithValue("$IncidentId", report.IncidentId.HasValue ? (object)report.IncidentId.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("$ReportTimeUtc", report.ReportTimeUtc.ToUniversalTime().ToString(UtcFormat));
        cmd.Parameters.AddWithValue("$County", report.County ?? string.Empty);
        cmd.Parameters.AddWithValue("$LocationText", report.LocationText ?? string.Empty);
        cmd.Parameters.AddWithValue("$Latitude", report.Latitude.HasValue ? (object)report.Latitude.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("$Longitude", report.Longitude.HasValue ? (object)report.Longitude.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("$ReporterName", report.ReporterName ?? string.Empty);
        cmd.Parameters.AddWithValue("$ReportType", report.ReportType ?? string.Empty);
        cmd.Parameters.AddWithValue("$MagnitudeText", report.MagnitudeText ?? string.Empty);
        cmd.Parameters.AddWithValue("$SourceText", report.SourceText ?? string.Empty);
        cmd.Parameters.AddWithValue("$Notes", report.Notes ?? string.Empty);
        cmd.Parameters.AddWithValue("$UpdatedAt", report.UpdatedAt.ToUniversalTime().ToString(UtcFormat));
        cmd.ExecuteNonQuery();
    }

    /// <summary>Gets the most recent spotter reports by report time, newest first.</summary>
    public static List<SpotterReport> GetRecent(int limit)
    {
        var list = new List<SpotterReport>();
        using var conn = DatabaseManager.GetOpenConnection();
        using var cmd = conn.CreateCommand();
        // Orders newest first by report time, not by edit time.
        cmd.CommandText = $@"
SELECT {SelectColumns}
FROM SpotterReports
ORDER BY ReportTimeUtc DESC
LIMIT $Limit;";
        // SQLite treats a negative LIMIT as no limit, so -1 returns every row, while 0 returns
        // none.
        cmd.Parameters.AddWithValue("$Limit", limit);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(ReadReport(reader));
        return list;
    }

    /// <summary>Gets reports whose ReportTimeUtc falls in the given range (inclusive), newest first.</summary>
    public static List<SpotterReport> GetByDateRange(DateTime startUtc, DateTime endUtc)
    {
        var list = new List<SpotterReport>();
        using var conn = DatabaseManager.GetOpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $@"
SELECT {SelectColumns}
FROM SpotterReports
WHERE ReportTimeUtc >= $StartUtc AND ReportTimeUtc <= $EndUtc
ORDER BY ReportTimeUtc DESC;";
        // Bounds are converted to UTC text before comparing, and ToUniversalTime treats a DateTime
        // of Unspecified kind as local. Both ends are inclusive at whole-second precision, so an
        // end of ...T23:59:59Z covers that last second.
        cmd.Parameters.AddWithValue("$StartUtc", startUtc.ToUniversalTime().ToString(UtcFormat));
        cmd.Parameters.AddWithValue("$EndUtc", endUtc.ToUniversalTime().ToString(UtcFormat));
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(ReadReport(reader));
        return list;
    }

    /// <summary>Gets a spotter report by ID, or null if not found.</summary>
    public static SpotterReport? GetById(int id)
    {
        using var conn = DatabaseManager.GetOpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $@"
SELECT {SelectColumns}
FROM SpotterReports
WHERE Id = $Id;";
        cmd.Parameters.AddWithValue("$Id", id);
        using var reader = cmd.ExecuteReader();
        // Id is the key, so only the first row is read.
        return reader.Read() ? ReadReport(reader) : null;
    }

    /// <summary>Gets a spotter report by its stable SyncId, or null if not found.</summary>
    public static SpotterReport? GetBySyncId(string syncId)
    {
        using var conn = DatabaseManager.GetOpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $@"
SELECT {SelectColumns}
FROM SpotterReports
WHERE SyncId = $SyncId;";
        cmd.Parameters.AddWithValue("$SyncId", syncId);
        using var reader = cmd.ExecuteReader();
        // Only the first matching row is returned.
        return reader.Read() ? ReadReport(reader) : null;
    }

    /// <summary>Gets all spotter reports that haven't been synced yet, or have been modified since.</summary>
    public static List<SpotterReport> GetUnsyncedReports()
    {
        var list = new List<SpotterReport>();
        using var conn = DatabaseManager.GetOpenConnection();
        using var cmd = conn.CreateCommand();
        // Matches never-synced rows and rows edited after their last sync. Ordering by UpdatedAt
        // ascending yields the oldest pending change first.
        cmd.CommandText = $@"
SELECT {SelectColumns}
FROM SpotterReports
WHERE SyncedAt IS NULL OR UpdatedAt > SyncedAt
ORDER BY UpdatedAt ASC;";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(ReadReport(reader));
        return list;
    }

    /// <summary>Marks a spotter report as synced at the given time.</summary>
    public static void MarkSynced(string syncId, DateTime syncedAt)
    {
        using var conn = DatabaseManager.GetOpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
UPDATE SpotterReports
SET SyncedAt = $SyncedAt
WHERE SyncId = $SyncId;";
        // If syncedAt is earlier than the row's UpdatedAt, for example 10:00:00 against an edit at
        // 10:00:05, the row still counts as unsynced.
        cmd.Parameters.AddWithValue("$SyncedAt", syncedAt.ToUniversalTime().ToString(UtcFormat));
        cmd.Parameters.AddWithValue("$SyncId", syncId);
        // Matches by SyncId, so an unknown SyncId changes nothing.
        cmd.ExecuteNonQuery();
    }

    /// <summary>Upserts a spotter report from an external sync.</summary>
    public static void UpsertFromSync(SpotterReport report)
    {
        // Remote reports may reference their incident only by IncidentSyncId, and this maps it to
        // the local incident Id. If no local incident has that SyncId, IncidentId stays null and
        // the report is stored unlinked.
        if (!report.IncidentId.HasValue && !string.IsNullOrEmpty(report.IncidentSyncId))
        {
            var incident = IncidentRepository.GetBySyncId(report.IncidentSyncId);
            if (incident != null)
                report.IncidentId = incident.Id;
        }

        var existing = GetBySyncId(report.SyncId);

        // The last writer wins by UpdatedAt: a strictly newer local copy is kept and the incoming
        // one is dropped. Equal timestamps fall through and overwrite the local copy.
        if (existing != null && existing.UpdatedAt > report.UpdatedAt)
            return;

        using var conn = DatabaseManager.GetOpenConnection();
        using var cmd = conn.CreateCommand();

        // A new row gets a fresh local Id, while an existing row is matched by SyncId and keeps
        // its Id.
        if (existing == null)
        {
            cmd.CommandText = @"
INSERT INTO SpotterReports
(IncidentId, ReportTimeUtc, County, LocationText, Latitude, Longitude, ReporterName, ReportType,
 MagnitudeText, SourceText, Notes, SyncId, UpdatedAt, SyncedAt)
VALUES
($IncidentId, $ReportTimeUtc, $County, $LocationText, $Latitude, $Longitude, $ReporterName, $ReportType,
 $MagnitudeText, $SourceText, $Notes, $SyncId, $UpdatedAt, $SyncedAt);";
        }
        else
        {
            cmd.CommandText = @"
UPDATE SpotterReports
SET IncidentId = $IncidentId,
    ReportTimeUtc = $ReportTimeUtc,
    County = $County,
    LocationText = $LocationText,
    Latitude = $Latitude,
    Longitude = $Longitude,
    ReporterName = $ReporterName,
    ReportType = $ReportType,
    MagnitudeText = $MagnitudeText,
    SourceText = $SourceText,
    Notes = $Notes,
    UpdatedAt = $UpdatedAt,
    SyncedAt = $SyncedAt
WHERE SyncId = $SyncId;";
        }

        cmd.Parameters.AddWithValue("$SyncId", report.SyncId);
        cmd.Parameters.AddWithValue("$IncidentId", report.IncidentId.HasValue ? (object)report.IncidentId.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("$ReportTimeUtc", report.ReportTimeUtc.ToUniversalTime().ToString(UtcFormat));
        cmd.Parameters.AddWithValue("$County", report.County ?? string.Empty);
        cmd.Parameters.AddWithValue("$LocationText", report.LocationText ?? string.Empty);
        cmd.Parameters.AddWithValue("$Latitude", report.Latitude.HasValue ? (object)report.Latitude.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("$Longitude", report.Longitude.HasValue ? (object)report.Longitude.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("$ReporterName", report.ReporterName ?? string.Empty);
        cmd.Parameters.AddWithValue("$ReportType", report.ReportType ?? string.Empty);
        cmd.Parameters.AddWithValue("$MagnitudeText", report.MagnitudeText ?? string.Empty);
        cmd.Parameters.AddWithValue("$SourceText", report.SourceText ?? string.Empty);
        cmd.Parameters.AddWithValue("$Notes", report.Notes ?? string.Empty);
        // Unlike Update, the incoming UpdatedAt is stored unchanged, so timestamps stay comparable
        // across copies.
        cmd.Parameters.AddWithValue("$UpdatedAt", report.UpdatedAt.ToUniversalTime().ToString(UtcFormat));
        // SyncedAt equals UpdatedAt, so UpdatedAt > SyncedAt is false and GetUnsyncedReports skips
        // a received report unless it is edited again locally.
        cmd.Parameters.AddWithValue("$SyncedAt", report.UpdatedAt.ToUniversalTime().ToString(UtcFormat));

        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Builds a model from a row selected with SelectColumns, reading by ordinal. Timestamps are
    /// parsed with AssumeUniversal and AdjustToUniversal, so the Z-suffixed text comes back as a
    /// DateTime of Utc kind. NULL text columns become empty strings. A NULL SyncId yields a new
    /// in-memory GUID and a NULL UpdatedAt yields the current time; neither is written back here.
    /// </summary>
    private static SpotterReport ReadReport(SqliteDataReader reader)
    {
        return new SpotterReport
        {
            Id = reader.GetInt32(0),
            IncidentId = reader.IsDBNull(1) ? null : reader.GetInt32(1),
            ReportTimeUtc = DateTime.Parse(reader.GetString(2), null,
                System.Globalization.DateTimeStyles.AdjustToUniversal |
                System.Globalization.DateTimeStyles.AssumeUniversal),
            County = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
            LocationText = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
            Latitude = reader.IsDBNull(5) ? null : reader.GetDouble(5),
            Longitude = reader.IsDBNull(6) ? null : reader.GetDouble(6),
            ReporterName = reader.IsDBNull(7) ? string.Empty : reader.GetString(7),
            ReportType = reader.IsDBNull(8) ? string.Empty : reader.GetString(8),
            MagnitudeText = reader.IsDBNull(9) ? string.Empty : reader.GetString(9),
            SourceText = reader.IsDBNull(10) ? string.Empty : reader.GetString(10),
            Notes = reader.IsDBNull(11) ? string.Empty : reader.GetString(11),
            SyncId = reader.IsDBNull(12) ? Guid.NewGuid().ToString() : reader.GetString(12),
            UpdatedAt = reader.IsDBNull(13) ? DateTime.UtcNow : DateTime.Parse(reader.GetString(13), null,
                System.Globalization.DateTimeStyles.AdjustToUniversal |
                System.Globalization.DateTimeStyles.AssumeUniversal),
            SyncedAt = reader.IsDBNull(14) ? null : DateTime.Parse(reader.GetString(14), null,
                System.Globalization.DateTimeStyles.AdjustToUniversal |
                System.Globalization.DateTimeStyles.AssumeUniversal)
        };
    }
}
