/*
 * Reads and writes backup job rows and their exclusion rows in SQLite through the shared Database
 * helper, opening a new connection for each public call. Every job read also loads that job's
 * Exclusions rows on the same connection once the job reader has been closed. Insert and Update
 * each run in one transaction that writes the job row and then writes its exclusion rows, so if
 * any step throws, the transaction is disposed without Commit and none of it is kept. BindJobData
 * and MapJob are the two places that turn BackupJob properties into columns and back.
 */
using Microsoft.Data.Sqlite;
using cyvoLio.Core.Models;

namespace cyvoLio.Core.Data;

public class BackupJobRepository
{
    // Columnas de la tabla BackupJobs. TODAS las SELECT deben usar esta constante y
    // MapJob lee por índice posicional: asegurate de que el SELECT siga EXACTAMENTE este orden.
    private const string Cols =
        "Id,Name,SourcePath,DestinationPath,Enabled,UsePassword,EncryptedPassword,EncryptionMethod," +
        "CompressionLevel,ScheduleType,IntervalMinutes,TimeOfDay,DaysOfWeek,DayOfMonth," +
        "RetentionKeepLast,RetentionMaxDays,CreatedAt,UpdatedAt,UseDefaultPassword," +
        "UploadToGoogleDrive,GoogleDriveFolderName,UploadToNextcloud,NextcloudFolderPath," +
        "BackupMode,ForceFullEveryDays";

    /// <summary>
    /// Sorted with COLLATE NOCASE, so "backup" and "Backup" sort together; SQLite's NOCASE folds
    /// only ASCII letters.
    /// </summary>
    public List<BackupJob> GetAll() =>
        Query("SELECT " + Cols + " FROM BackupJobs ORDER BY Name COLLATE NOCASE");

    /// <summary>
    /// Enabled=1 matches the 0/1 values that BindJobData and SetEnabled write.
    /// </summary>
    public List<BackupJob> GetEnabled() =>
        Query("SELECT " + Cols + " FROM BackupJobs WHERE Enabled=1 ORDER BY Name COLLATE NOCASE");

    public BackupJob? GetById(long id)
    {
        using var conn = Database.OpenConnection();
        BackupJob? job = null;
        // The block disposes the reader before LoadExclusions runs its own command on the same
        // connection.
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT " + Cols + " FROM BackupJobs WHERE Id=$id";
            cmd.Parameters.AddWithValue("$id", id);
            using var r = cmd.ExecuteReader();
            if (r.Read()) job = MapJob(r);
        }
        // An unknown id returns null and skips the exclusion query.
        if (job != null) job.Exclusions = LoadExclusions(conn, job.Id);
        return job;
    }

    public long Insert(BackupJob j)
    {
        using var conn = Database.OpenConnection();
        using var tx = conn.BeginTransaction();
        var now = DateTime.UtcNow;
        // Both timestamps get the same UTC instant and are written back onto the caller's object.
        j.CreatedAt = j.UpdatedAt = now;

        long newId;
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = @"
INSERT INTO BackupJobs
 (Name,SourcePath,DestinationPath,Enabled,UsePassword,UseDefaultPassword,EncryptedPassword,EncryptionMethod,CompressionLevel,
  ScheduleType,IntervalMinutes,TimeOfDay,DaysOfWeek,DayOfMonth,RetentionKeepLast,RetentionMaxDays,
  UploadToGoogleDrive,GoogleDriveFolderName,UploadToNextcloud,NextcloudFolderPath,BackupMode,ForceFullEveryDays,CreatedAt,UpdatedAt)
 VALUES
 ($name,$src,$dst,$en,$up,$udp,$ep,$em,$cl,$st,$im,$tod,$dow,$dom,$rkl,$rmd,$ugd,$gdf,$unc,$ncf,$bm,$ffd,$ca,$ua);";
            // BindJobData adds every parameter except $ca and $ua, so those two are added here for
            // the INSERT.
            BindJobData(cmd, j);
            cmd.Parameters.AddWithValue("$ca", Database.DtToDb(j.CreatedAt));
            cmd.Parameters.AddWithValue("$ua", Database.DtToDb(j.UpdatedAt));
            cmd.ExecuteNonQuery();
        }
        using (var idCmd = conn.CreateCommand())
        {
            idCmd.Transaction = tx;
            // last_insert_rowid is tracked per connection, so it has to run on this connection
            // after the INSERT to get the new Id.
            idCmd.CommandText = "SELECT last_insert_rowid();";
            newId = (long)idCmd.ExecuteScalar()!;
        }
        j.Id = newId;
        // The exclusions use the new id and the same transaction, so an error while inserting them
        // also discards the job row.
        InsertExclusions(conn, tx, newId, j.Exclusions);
        tx.Commit();
        return newId;
    }

    public void Update(BackupJob j)
    {
        using var conn = Database.OpenConnection();
        using var tx = conn.BeginTransaction();
        // Only UpdatedAt is refreshed; the UPDATE leaves CreatedAt untouched.
        j.UpdatedAt = DateTime.UtcNow;

        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = @"
UPDATE BackupJobs SET
 Name=$name,SourcePath=$src,DestinationPath=$dst,Enabled=$en,UsePassword=$up,UseDefaultPassword=$udp,EncryptedPassword=$ep,
 EncryptionMethod=$em,CompressionLevel=$cl,ScheduleType=$st,IntervalMinutes=$im,TimeOfDay=$tod,
 DaysOfWeek=$dow,DayOfMonth=$dom,RetentionKeepLast=$rkl,RetentionMaxDays=$rmd,
 UploadToGoogleDrive=$ugd,GoogleDriveFolderName=$gdf,UploadToNextcloud=$unc,NextcloudFolderPath=$ncf,
 BackupMode=$bm,ForceFullEveryDays=$ffd,UpdatedAt=$ua
 WHERE Id=$id;";
            BindJobData(cmd, j);
            cmd.Parameters.AddWithValue("$ua", Database.DtToDb(j.UpdatedAt));
            cmd.Parameters.AddWithValue("$id", j.Id);
            cmd.ExecuteNonQuery();
        }

        // The job's exclusions are replaced as a whole: old rows are deleted, then the current
        // list is inserted, so the exclusion Ids change on every update.
        using (var del = conn.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM Exclusions WHERE BackupJobId=$id";
            del.Parameters.AddWithValue("$id", j.Id);
            del.ExecuteNonQuery();
        }
        InsertExclusions(conn, tx, j.Id, j.Exclusions);
        tx.Commit();
    }

    /// <summary>
    /// Deleting an id that has no row changes nothing and raises no error.
    /// </summary>
    public void Delete(long id)
    {
        using var conn = Database.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM BackupJobs WHERE Id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Changes only Enabled and UpdatedAt, leaving the other columns and the exclusions as stored;
    /// Update, by contrast, rewrites them all.
    /// </summary>
    public void SetEnabled(long id, bool enabled)
    {
        using var conn = Database.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE BackupJobs SET Enabled=$en, UpdatedAt=$ua WHERE Id=$id";
        cmd.Parameters.AddWithValue("$en", enabled ? 1 : 0);
        cmd.Parameters.AddWithValue("$ua", Database.DtToDb(DateTime.UtcNow));
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads all job rows first and then runs one exclusion query per job, for example 10 jobs
    /// means 11 queries on one connection.
    /// </summary>
    private List<BackupJob> Query(string sql)
    {
        using var conn = Database.OpenConnection();
        var list = new List<BackupJob>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = sql;
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(MapJob(r));
        }
        foreach (var j in list) j.Exclusions = LoadExclusions(conn, j.Id);
        return list;
    }

    /// <summary>
    /// Shared by Insert and Update. Booleans are stored as 0/1, and enums as their names.
    /// </summary>
    private static void BindJobData(SqliteCommand cmd, BackupJob j)
    {
        cmd.Parameters.AddWithValue("$name", j.Name);
        cmd.Parameters.AddWithValue("$src", j.SourcePath);
        cmd.Parameters.AddWithValue("$dst", j.DestinationPath);
        cmd.Parameters.AddWithValue("$en", j.Enabled ? 1 : 0);
        cmd.Parameters.AddWithValue("$up", j.UsePassword ? 1 : 0);
        cmd.Parameters.AddWithValue("$udp", j.UseDefaultPassword ? 1 : 0);
        // The (object?) cast lets ?? fall back to DBNull.Value, so a null property is stored as
        // SQL NULL.
        cmd.Parameters.AddWithValue("$ep", (object?)j.EncryptedPassword ?? DBNull.Value);
        // The name is parsed back by Enum.Parse in MapJob, so renaming an enum member makes rows
        // saved under the old name throw on read.
        cmd.Parameters.AddWithValue("$em", j.EncryptionMethod.ToString());
        cmd.Parameters.AddWithValue("$cl", j.CompressionLevel);
        cmd.Parameters.AddWithValue("$st", j.ScheduleType.ToString());
        cmd.Parameters.AddWithValue("$im", j.IntervalMinutes);
        cmd.Parameters.AddWithValue("$tod", Database.TimeToDb(j.TimeOfDay));
        // The flags value is stored as its integer mask and cast back to DaysOfWeekMask by MapJob.
        cmd.Parameters.AddWithValue("$dow", (int)j.DaysOfWeek);
        cmd.Parameters.AddWithValue("$dom", j.DayOfMonth);
        cmd.Parameters.AddWithValue("$rkl", (object?)j.RetentionKeepLast ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$rmd", (object?)j.RetentionMaxDays ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ugd", j.UploadToGoogleDrive ? 1 : 0);
        cmd.Parameters.AddWithValue("$gdf", (object?)j.GoogleDriveFolderName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$unc", j.UploadToNextcloud ? 1 : 0);
        cmd.Parameters.AddWithValue("$ncf", (object?)j.NextcloudFolderPath ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$bm", j.BackupMode.ToString());
        cmd.Parameters.AddWithValue("$ffd", (object?)j.ForceFullEveryDays ?? DBNull.Value);
    }

    /// <summary>
    /// Ordinals follow Cols, not the INSERT column list. For example, UseDefaultPassword is index
    /// 18, after the two timestamps, even though Insert lists it sixth. Nullable columns are
    /// checked with IsDBNull before they are read.
    /// </summary>
    private static BackupJob MapJob(SqliteDataReader r) => new BackupJob
    {
        Id = r.GetInt64(0),
        Name = r.GetString(1),
        SourcePath = r.GetString(2),
        DestinationPath = r.GetString(3),
        Enabled = r.GetBoolean(4),
        UsePassword = r.GetBoolean(5),
        EncryptedPassword = r.IsDBNull(6) ? null : r.GetString(6),
        EncryptionMethod = Enum.Parse<EncryptionMethod>(r.GetString(7), true),
        CompressionLevel = r.GetInt32(8),
        ScheduleType = Enum.Parse<ScheduleType>(r.GetString(9), true),
        IntervalMinutes = r.GetInt32(10),
        TimeOfDay = Database.TimeFromDb(r.GetString(11)),
        DaysOfWeek = (DaysOfWeekMask)r.GetInt32(12),
        DayOfMonth = r.GetInt32(13),
        RetentionKeepLast = r.IsDBNull(14) ? null : r.GetInt32(14),
        RetentionMaxDays = r.IsDBNull(15) ? null : r.GetInt32(15),
        CreatedAt = Database.DtFromDb(r.GetString(16)),
        UpdatedAt = Database.DtFromDb(r.GetString(17)),
        UseDefaultPassword = r.GetBoolean(18),
        UploadToGoogleDrive = r.GetBoolean(19),
        GoogleDriveFolderName = r.IsDBNull(20) ? null : r.GetString(20),
        UploadToNextcloud = r.GetBoolean(21),
        NextcloudFolderPath = r.IsDBNull(22) ? null : r.GetString(22),
        BackupMode = Enum.Parse<BackupMode>(r.GetString(23), true),
        ForceFullEveryDays = r.IsDBNull(24) ? null : r.GetInt32(24),
    };

    /// <summary>
    /// Ordering by Id returns exclusions in insertion order; a job with no rows gets an empty list,
    /// never null.
    /// </summary>
    private static List<Exclusion> LoadExclusions(SqliteConnection conn, long jobId)
    {
        var list = new List<Exclusion>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Id,BackupJobId,Pattern,MatchType FROM Exclusions WHERE BackupJobId=$id ORDER BY Id";
        cmd.Parameters.AddWithValue("$id", jobId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new Exclusion
            {
                Id = r.GetInt64(0),
                BackupJobId = r.GetInt64(1),
                Pattern = r.GetString(2),
                MatchType = Enum.Parse<ExclusionMatchType>(r.GetString(3), true)
            });
        }
        return list;
    }

    /// <summary>
    /// Writes nothing for an empty list. Otherwise a single command is reused, and only the
    /// parameter values change per row.
    /// </summary>
    private static void InsertExclusions(SqliteConnection conn, SqliteTransaction tx, long jobId, List<Exclusion> exclusions)
    {
        if (exclusions.Count == 0) return;
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO Exclusions (BackupJobId,Pattern,MatchType) VALUES ($job,$pat,$mt)";
        var pJob = cmd.Parameters.Add("$job", SqliteType.Integer);
        var pPat = cmd.Parameters.Add("$pat", SqliteType.Text);
        var pMt = cmd.Parameters.Add("$mt", SqliteType.Text);
        foreach (var ex in exclusions)
        {
            // Blank or whitespace-only patterns are skipped, and kept patterns are trimmed, so "
            // *.tmp " is stored as "*.tmp".
            if (string.IsNullOrWhiteSpace(ex.Pattern)) continue;
            pJob.Value = jobId;
            pPat.Value = ex.Pattern.Trim();
            pMt.Value = ex.MatchType.ToString();
            cmd.ExecuteNonQuery();
        }
    }
}
