using System.Globalization;
using cyvoLio.Core;
using Microsoft.Data.Sqlite;

namespace cyvoLio.Core.Data;

/// Creación del esquema SQLite (WAL).
public static class Database
{
    /// <summary>
    /// journal_mode=WAL is persistent in the database file, so setting it once lets readers work
    /// alongside a writer. CREATE TABLE IF NOT EXISTS leaves existing tables untouched, so a column
    /// added here must also be added in Migrate or older databases will never get it. The composite
    /// key on JobManifests allows one row per job and kind, which ManifestRepository.Save upserts
    /// into.
    /// </summary>
    private const string Ddl = @"
PRAGMA journal_mode=WAL;

CREATE TABLE IF NOT EXISTS SchemaInfo (Version INTEGER NOT NULL);

CREATE TABLE IF NOT EXISTS BackupJobs (
    Id                INTEGER PRIMARY KEY AUTOINCREMENT,
    Name              TEXT    NOT NULL,
    SourcePath        TEXT    NOT NULL,
    DestinationPath   TEXT    NOT NULL,
    Enabled           INTEGER NOT NULL DEFAULT 1,
    UsePassword        INTEGER NOT NULL DEFAULT 0,
    UseDefaultPassword INTEGER NOT NULL DEFAULT 0,
    EncryptedPassword  TEXT    NULL,
    EncryptionMethod  TEXT    NOT NULL DEFAULT 'Aes256',
    CompressionLevel  INTEGER NOT NULL DEFAULT 6,
    ScheduleType      TEXT    NOT NULL DEFAULT 'Daily',
    IntervalMinutes   INTEGER NOT NULL DEFAULT 60,
    TimeOfDay         TEXT    NOT NULL DEFAULT '02:00',
    DaysOfWeek        INTEGER NOT NULL DEFAULT 127,
    DayOfMonth        INTEGER NOT NULL DEFAULT 1,
    RetentionKeepLast INTEGER NULL,
    RetentionMaxDays  INTEGER NULL,
    UploadToGoogleDrive   INTEGER NOT NULL DEFAULT 0,
    GoogleDriveFolderName TEXT    NULL,
    UploadToNextcloud     INTEGER NOT NULL DEFAULT 0,
    NextcloudFolderPath   TEXT    NULL,
    BackupMode            TEXT    NOT NULL DEFAULT 'Full',
    ForceFullEveryDays    INTEGER NULL,
    CreatedAt         TEXT    NOT NULL,
    UpdatedAt         TEXT    NOT NULL
);

CREATE TABLE IF NOT EXISTS Exclusions (
    Id          INTEGER PRIMARY KEY AUTOINCREMENT,
    BackupJobId INTEGER NOT NULL,
    Pattern     TEXT    NOT NULL,
    MatchType   TEXT    NOT NULL DEFAULT 'FolderName',
    FOREIGN KEY (BackupJobId) REFERENCES BackupJobs(Id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS BackupRuns (
    Id          INTEGER PRIMARY KEY AUTOINCREMENT,
    BackupJobId INTEGER NOT NULL,
    StartedAt   TEXT    NOT NULL,
    FinishedAt  TEXT    NULL,
    Status      TEXT    NOT NULL,
    ZipPath     TEXT    NULL,
    SizeBytes   INTEGER NULL,
    FileCount   INTEGER NULL,
    DurationMs  INTEGER NULL,
    TriggeredBy TEXT    NOT NULL DEFAULT 'Manual',
    ErrorMessage TEXT   NULL,
    FOREIGN KEY (BackupJobId) REFERENCES BackupJobs(Id) ON DELETE CASCADE
);

CREATE INDEX IF NOT EXISTS IX_BackupRuns_Job_Started ON BackupRuns(BackupJobId, StartedAt DESC);

CREATE TABLE IF NOT EXISTS Settings (
    Key   TEXT PRIMARY KEY,
    Value TEXT
);

CREATE TABLE IF NOT EXISTS JobManifests (
    BackupJobId INTEGER NOT NULL,
    Kind        TEXT    NOT NULL,
    Json        TEXT    NOT NULL,
    UpdatedAt   TEXT    NOT NULL,
    PRIMARY KEY (BackupJobId, Kind),
    FOREIGN KEY (BackupJobId) REFERENCES BackupJobs(Id) ON DELETE CASCADE
);
";

    /// <summary>
    /// Rebuilt on every access from AppPaths.DatabasePath. ReadWriteCreate creates the file when it
    /// is missing. ForeignKeys=true makes the provider enable enforcement on each connection, since
    /// SQLite leaves it off by default and the ON DELETE CASCADE clauses would otherwise do
    /// nothing.
    /// </summary>
    public static string ConnectionString
    {
        get
        {
            var csb = new SqliteConnectionStringBuilder
            {
                DataSource = AppPaths.DatabasePath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                ForeignKeys = true,
                Cache = SqliteCacheMode.Shared
            };
            return csb.ConnectionString;
        }
    }

    /// <summary>
    /// The caller owns the returned open connection and must dispose it. busy_timeout applies per
    /// connection, so it is set on each one: a statement blocked by another writer retries for up
    /// to 5000 ms before failing as busy instead of failing at once.
    /// </summary>
    public static SqliteConnection OpenConnection()
    {
        var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using (var pragma = conn.CreateCommand())
        {
            pragma.CommandText = "PRAGMA busy_timeout=5000;";
            pragma.ExecuteNonQuery();
        }

        return conn;
    }

    /// <summary>
    /// Must run before any repository touches the database. Directories come first so the file can
    /// be created, and the DDL runs before Migrate because ALTER TABLE needs the table to exist.
    /// </summary>
    public static void EnsureCreated()
    {
        AppPaths.EnsureDirectories();
        using var conn = OpenConnection();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = Ddl;
            cmd.ExecuteNonQuery();
        }

        Migrate(conn);
    }

    /// <summary>
    /// Every step is guarded by ColumnExists, so rerunning it is harmless, and a database freshly
    /// created from the DDL already has all the columns, so no step fires. A NOT NULL column added
    /// this way needs a default, which fills existing rows; for example, old jobs get BackupMode
    /// 'Full'.
    /// </summary>
    private static void Migrate(SqliteConnection conn)
    {
        if (!ColumnExists(conn, "BackupJobs", "UseDefaultPassword"))
        {
            Execute(conn, "ALTER TABLE BackupJobs ADD COLUMN UseDefaultPassword INTEGER NOT NULL DEFAULT 0");
        }

        if (!ColumnExists(conn, "BackupJobs", "UploadToGoogleDrive"))
        {
            Execute(conn, "ALTER TABLE BackupJobs ADD COLUMN UploadToGoogleDrive INTEGER NOT NULL DEFAULT 0");
        }

        if (!ColumnExists(conn, "BackupJobs", "GoogleDriveFolderName"))
        {
            Execute(conn, "ALTER TABLE BackupJobs ADD COLUMN GoogleDriveFolderName TEXT NULL");
        }

        if (!ColumnExists(conn, "BackupJobs", "UploadToNextcloud"))
        {
            Execute(conn, "ALTER TABLE BackupJobs ADD COLUMN UploadToNextcloud INTEGER NOT NULL DEFAULT 0");
        }

        if (!ColumnExists(conn, "BackupJobs", "NextcloudFolderPath"))
        {
            Execute(conn, "ALTER TABLE BackupJobs ADD COLUMN NextcloudFolderPath TEXT NULL");
        }

        if (!ColumnExists(conn, "BackupJobs", "BackupMode"))
        {
            Execute(conn, "ALTER TABLE BackupJobs ADD COLUMN BackupMode TEXT NOT NULL DEFAULT 'Full'");
        }

        if (!ColumnExists(conn, "BackupJobs", "ForceFullEveryDays"))
        {
            Execute(conn, "ALTER TABLE BackupJobs ADD COLUMN ForceFullEveryDays INTEGER NULL");
        }
    }

    private static bool ColumnExists(SqliteConnection conn, string table, string column)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA table_info(" + table + ")";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            if (string.Equals(r.GetString(1), column, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static void Execute(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Converts to UTC before formatting with "o", so stored values carry a trailing Z and a
    /// fixed-width fraction, and their text order matches their time order. A value of Unspecified
    /// kind is treated as local time by ToUniversalTime.
    /// </summary>
    internal static string DtToDb(DateTime d) => d.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    /// <summary>
    /// RoundtripKind keeps the Z, so text written by DtToDb comes back with Kind Utc; malformed
    /// text throws FormatException.
    /// </summary>
    internal static DateTime DtFromDb(string s) => DateTime.Parse(
        s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    internal static string TimeToDb(TimeOnly t) => t.ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Text that is not exactly HH:mm, for example "02:00:30" or an empty string, falls back to
    /// midnight instead of throwing.
    /// </summary>
    internal static TimeOnly TimeFromDb(string s) => TimeOnly.TryParseExact(
        s, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var r)
        ? r : new TimeOnly(0, 0);
}
