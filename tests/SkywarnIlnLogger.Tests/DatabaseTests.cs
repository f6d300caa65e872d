/*
 * Checks the repository layer against the SQLite file itself. One test writes an older Incidents
 * table by hand and then runs InitializeDatabase over it twice. The other inserts incidents with
 * mixed statuses and bulk-closes them. Settings choose the database file, so giving DatabaseFile a
 * new name gives a test an empty database.
 */
using Microsoft.Data.Sqlite;
using SkywarnIlnLogger.Data;
using SkywarnIlnLogger.Models;
using SkywarnIlnLogger.Utilities;

namespace SkywarnIlnLogger.Tests;

public class DatabaseTests
{
    [Fact]
    public void InitializeDatabase_MigratesAnOlderFile_AddingSyncColumnsAndBackfillingThem()
    {
        AppSettingsService.Load();
        // A GUID in the name points at a file that does not exist yet, so the hand-made table is
        // the only schema in it.
        AppSettingsService.Save(new AppSettings { DatabaseFile = $"old-{Guid.NewGuid():N}.db" });
        using (var connection = DatabaseManager.GetOpenConnection())
        using (var command = connection.CreateCommand())
        {
            // This table has none of the sync columns. Its stored UpdatedUtc later shows that
            // migration keeps existing values.
            command.CommandText = @"
CREATE TABLE Incidents (Id INTEGER PRIMARY KEY AUTOINCREMENT, IncidentNumber TEXT NOT NULL, Title TEXT NOT NULL,
    OperatorName TEXT, Status TEXT, Narrative TEXT, OpenedUtc TEXT NOT NULL, UpdatedUtc TEXT NOT NULL);
INSERT INTO Incidents (IncidentNumber, Title, Status, Narrative, OpenedUtc, UpdatedUtc)
VALUES ('ILN-1', 'Old incident', 'Open', '', '2025-05-01T10:00:00.0000000Z', '2025-05-01T11:00:00.0000000Z');";
            command.ExecuteNonQuery();
        }

        DatabaseManager.InitializeDatabase();
        // A second run over the already-migrated file must complete without error and leave the
        // single row intact.
        DatabaseManager.InitializeDatabase();

        var incident = Assert.Single(IncidentRepository.GetRecent(10));
        Assert.False(string.IsNullOrEmpty(incident.SyncId));
        // UpdatedAt comes from the stored UpdatedUtc and is read back as UTC.
        Assert.Equal(new DateTime(2025, 5, 1, 11, 0, 0, DateTimeKind.Utc), incident.UpdatedAt);
        // Never synced, so the old row is the first thing the next sync pushes.
        Assert.Single(IncidentRepository.GetUnsyncedIncidents());
        // Reading spotter reports succeeds and is empty, even though the old file had no such
        // table.
        Assert.Empty(SpotterReportRepository.GetRecent(10));
    }

    [Fact]
    public void CloseAllOpen_EndsEveryOpenIncident_AndCountsOnlyThose()
    {
        TestSupport.FreshInstall();
        foreach (var status in new[] { "Open", "Monitoring", "Closed" })
            IncidentRepository.Insert(new Incident { Title = status, Status = status, OpenedUtc = DateTime.UtcNow, UpdatedUtc = DateTime.UtcNow });

        // Open and Monitoring both count as open while Closed does not, so two rows change.
        Assert.Equal(2, IncidentRepository.CloseAllOpen());
        Assert.All(IncidentRepository.GetRecent(10), i => Assert.Equal("Closed", i.Status));
        // A second call finds nothing left to close and returns 0.
        Assert.Equal(0, IncidentRepository.CloseAllOpen());
    }
}
