/*
 * Locates the SQLite database under the user's application data folder, opens connections to it,
 * and brings its schema up to date at start-up. InitializeDatabase first makes sure the folder
 * exists, copies a database found beside the executable when none exists at the target path, and
 * then creates any missing tables. CREATE TABLE IF NOT EXISTS leaves existing tables as they are,
 * so RunSyncMigrations then adds the sync columns one by one and fills them for rows that lack
 * values. All data access in the repositories goes through GetOpenConnection, which rebuilds the
 * path from the current settings on each call.
 */
using Microsoft.Data.Sqlite;
using SkywarnIlnLogger.Utilities;

namespace SkywarnIlnLogger.Data;

public static class DatabaseManager
{
    /// <summary>
    /// Fallback file name used when no database file name is configured.
    /// </summary>
    private const string DefaultDatabaseFile = "skywarn_iln_logger.db";

    /// <summary>
    /// Path.Combine returns the second argument unchanged when it is rooted, so an absolute
    /// configured path bypasses AppDataFolder, while a relative name with a folder part lands in a
    /// subfolder of it.
    /// </summary>
    public static string GetDatabasePath()
    {
        var dbFile = AppSettingsService.Current.DatabaseFile;
        if (string.IsNullOrWhiteSpace(dbFile))
            dbFile = DefaultDatabaseFile;

        return Path.Combine(AppDataFolder, dbFile);
    }

    public static string GetConnectionString()
    {
        return $"Data Source={GetDatabasePath()}";
    }

    /// <summary>
    /// The caller owns the returned open connection and must dispose it; each call creates a new
    /// one, and opening creates the SQLite file if it does not exist yet.
    /// </summary>
    public static SqliteConnection GetOpenConnection()
    {
        var connection = new SqliteConnection(GetConnectionString());
        connection.Open();
        return connection;
    }

    public static void InitializeDatabase()
    {
        // The folder must exist before the copy below, because File.Copy does not create the
        // target directory.
        if (!Directory.Exists(AppDataFolder))
            Directory.CreateDirectory(AppDataFolder);
        
        var dbPath = GetDatabasePath();
        
        // Migration: Check for database in old location (same directory as exe)
        var oldLocationDb = Path.Combine(AppContext.BaseDirectory, AppSettingsService.Current.DatabaseFile ?? DefaultDatabaseFile);
        // Runs only when nothing exists at the target path, so existing data is never overwritten;
        // the old file is copied, not moved, and stays beside the executable.
        if (!File.Exists(dbPath) && File.Exists(oldLocationDb))
        {
            try
            {
                File.Copy(oldLocationDb, dbPath, false);
                System.Windows.Forms.MessageBox.Show(
                    $"Database migrated to:\n\n{dbPath}\n\nYour data has been preserved.", 
                    "Database Migration", 
                    System.Windows.Forms.MessageBoxButtons.OK, 
                    System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // A failed copy is reported but not rethrown; start-up continues, and the
                // connection opened below creates an empty database.
                System.Windows.Forms.MessageBox.Show(
                    $"Failed to migrate database from old location:\n\n{ex.Message}\n\nA new database will be created.", 
                    "Migration Error", 
                    System.Windows.Forms.MessageBoxButtons.OK, 
                    System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }
        
        // Check if database file exists after potential migration
        if (!File.Exists(dbPath))
        {
            // The configured name can carry its own folder part or be absolute, so the directory
            // holding dbPath can differ from AppDataFolder and still be missing.
            var dbDirectory = Path.GetDirectoryName(dbPath);
            if (!string.IsNullOrEmpty(dbDirectory) && !Directory.Exists(dbDirectory))
                Directory.CreateDirectory(dbDirectory);
            
            // The notice is informational only; the file itself is created by the Open call inside
            // GetOpenConnection.
            System.Windows.Forms.MessageBox.Show(
                $"The database file was not found at:\n\n{dbPath}\n\nA new database will be created automatically.",
                "Database Not Found", 
                System.Windows.Forms.MessageBoxButtons.OK, 
                System.Windows.Forms.MessageBoxIcon.Information);
        }
        
        using var connection = GetOpenConnection();
        using var command = connection.CreateCommand();

        // Each statement is idempotent, so this can run on every start; tables that already exist
        // keep their current columns, which is why column additions are handled separately
        // afterwards.
        command.CommandText = @"
CREATE TABLE IF NOT EXISTS Alerts (
    AlertId TEXT PRIMARY KEY,
    Event TEXT,
    Severity TEXT,
    Urgency TEXT,
    AreaDesc TEXT,
    Headline TEXT,
    Description TEXT,
    Instruction TEXT,
    SenderName TEXT,
    Web TEXT,
    SentUtc TEXT,
    ExpiresUtc TEXT,
    Acknowledged INTEGER NOT NULL DEFAULT 0,
    LastSeenUtc TEXT
);

CREATE TABLE IF NOT EXISTS Incidents (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IncidentNumber TEXT NOT NULL,
    Title TEXT NOT NULL,
    OperatorName TEXT,
    Status TEXT,
    Narrative TEXT,
    OpenedUtc TEXT NOT NULL,
    UpdatedUtc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS SpotterReports (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IncidentId INTEGER,
    ReportTimeUtc TEXT NOT NULL,
    County TEXT,
    LocationText TEXT,
    Latitude REAL,
    Longitude REAL,
    ReporterName TEXT,
    ReportType TEXT,
    MagnitudeText TEXT,
    SourceText TEXT,
    Notes TEXT,
    FOREIGN KEY (IncidentId) REFERENCES Incidents(Id)
);

CREATE TABLE IF NOT EXISTS ActivityLog (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IncidentId INTEGER,
    EntryTimeUtc TEXT NOT NULL,
    OperatorName TEXT,
    EntryType TEXT,
    EntryText TEXT,
    FOREIGN KEY (IncidentId) REFERENCES Incidents(Id)
);";
        command.ExecuteNonQuery();

        // Must follow table creation, because the migrations read and alter these tables.
        RunSyncMigrations(connection);
    }

    /// <summary>
    /// Column additions come first because both backfill steps write SyncId and UpdatedAt, which
    /// would not yet exist in an older table; Latitude and Longitude are re-checked for
    /// SpotterReports tables created without them.
    /// </summary>
    private static void RunSyncMigrations(SqliteConnection connection)
    {
        AddColumnIfNotExists(connection, "SpotterReports", "Latitude", "REAL");
        AddColumnIfNotExists(connection, "SpotterReports", "Longitude", "REAL");

        AddColumnIfNotExists(connection, "Incidents", "SyncId", "TEXT");
        AddColumnIfNotExists(connection, "Incidents", "UpdatedAt", "TEXT");
        AddColumnIfNotExists(connection, "Incidents", "SyncedAt", "TEXT");
        AddColumnIfNotExists(connection, "Incidents", "NwsAlertId", "TEXT");

        AddColumnIfNotExists(connection, "SpotterReports", "SyncId", "TEXT");
        AddColumnIfNotExists(connection, "SpotterReports", "UpdatedAt", "TEXT");
        AddColumnIfNotExists(connection, "SpotterReports", "SyncedAt", "TEXT");

        AddColumnIfNotExists(connection, "ActivityLog", "SyncId", "TEXT");
        AddColumnIfNotExists(connection, "ActivityLog", "UpdatedAt", "TEXT");
        AddColumnIfNotExists(connection, "ActivityLog", "SyncedAt", "TEXT");

        // SyncIds produced here are 32 lowercase hex characters, a different shape from the
        // hyphenated Guid strings that IncidentRepository.Insert assigns.
        BackfillSyncIds(connection, "Incidents");
        BackfillSyncIds(connection, "SpotterReports");
        BackfillSyncIds(connection, "ActivityLog");

        // UpdatedAt is seeded from each table's own timestamp column and keeps that column's text
        // format.
        BackfillUpdatedAt(connection, "Incidents", "UpdatedUtc");
        BackfillUpdatedAt(connection, "SpotterReports", "ReportTimeUtc");
        BackfillUpdatedAt(connection, "ActivityLog", "EntryTimeUtc");
    }

    private static void AddColumnIfNotExists(SqliteConnection conn, string table, string column, string definition)
    {
        using var check = conn.CreateCommand();
        check.CommandText = $"PRAGMA table_info({table})";
        using var reader = check.ExecuteReader();
        while (reader.Read())
        {
            if (reader.GetString(1).Equals(column, StringComparison.OrdinalIgnoreCase))
                return;
        }

        using var alter = conn.CreateCommand();
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition}";
        alter.ExecuteNonQuery();
    }

    private static void BackfillSyncIds(SqliteConnection conn, string table)
    {
        using var cmd = conn.CreateCommand();
        // randomblob(16) gives 16 random bytes, which hex turns into 32 characters and lower puts
        // in lowercase. Rows whose SyncId is an empty string are treated the same as NULL.
        cmd.CommandText = $"UPDATE {table} SET SyncId = lower(hex(randomblob(16))) WHERE SyncId IS NULL OR SyncId = ''";
        cmd.ExecuteNonQuery();
    }

    private static void BackfillUpdatedAt(SqliteConnection conn, string table, string sourceColumn)
    {
        using var cmd = conn.CreateCommand();
        // Only blank values are filled, so any UpdatedAt already set by later writes is kept.
        cmd.CommandText = $"UPDATE {table} SET UpdatedAt = {sourceColumn} WHERE UpdatedAt IS NULL OR UpdatedAt = ''";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// ApplicationData resolves per user, so each account gets its own database folder.
    /// </summary>
    private static readonly string AppDataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SkywarnIlnLogger");
}
