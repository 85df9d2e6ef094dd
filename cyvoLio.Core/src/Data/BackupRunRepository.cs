/*
 * Records backup runs in SQLite. StartRun inserts a row with status 'Running' and returns its id;
 * the caller sets that id on a BackupRun and passes the run to CompleteRun, which fills in the
 * outcome columns. GetLastRun returns the newest run of one job, and GetRecent returns a list of
 * recent runs joined with job names, both through MapRun. Each call opens its own connection.
 */
using Microsoft.Data.Sqlite;
using cyvoLio.Core.Models;

namespace cyvoLio.Core.Data;

public class BackupRunRepository
{
    // Columnas de la tabla BackupRuns. MapRun lee por índice posicional:
    // asegurate de que el SELECT siga EXACTAMENTE este orden.
    private const string Cols =
        "Id,BackupJobId,StartedAt,FinishedAt,Status,ZipPath,SizeBytes,FileCount,DurationMs,TriggeredBy,ErrorMessage";

    /// <summary>
    /// StartedAt is the current UTC time, and the literal 'Running' must match a BackupStatus name
    /// for MapRun to parse it.
    /// </summary>
    public long StartRun(long jobId, string triggeredBy)
    {
        using var conn = Database.OpenConnection();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = @"INSERT INTO BackupRuns (BackupJobId,StartedAt,Status,TriggeredBy)
                                VALUES ($job,$started,'Running',$by);";
            cmd.Parameters.AddWithValue("$job", jobId);
            cmd.Parameters.AddWithValue("$started", Database.DtToDb(DateTime.UtcNow));
            cmd.Parameters.AddWithValue("$by", triggeredBy);
            cmd.ExecuteNonQuery();
        }
        // last_insert_rowid is tracked per connection, so it runs on the connection that did the
        // INSERT.
        using var idCmd = conn.CreateCommand();
        idCmd.CommandText = "SELECT last_insert_rowid();";
        return (long)idCmd.ExecuteScalar()!;
    }

    /// <summary>
    /// Overwrites every outcome column by Id, with null properties written as NULL. BackupJobId,
    /// StartedAt and TriggeredBy keep the values StartRun set.
    /// </summary>
    public void CompleteRun(BackupRun run)
    {
        using var conn = Database.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
UPDATE BackupRuns SET
 FinishedAt=$fin,Status=$st,ZipPath=$zip,SizeBytes=$sz,FileCount=$fc,DurationMs=$dur,ErrorMessage=$err
 WHERE Id=$id;";
        cmd.Parameters.AddWithValue("$fin", run.FinishedAt.HasValue ? Database.DtToDb(run.FinishedAt.Value) : DBNull.Value);
        cmd.Parameters.AddWithValue("$st", run.Status.ToString());
        cmd.Parameters.AddWithValue("$zip", (object?)run.ZipPath ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$sz", (object?)run.SizeBytes ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$fc", (object?)run.FileCount ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$dur", (object?)run.DurationMs ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$err", (object?)run.ErrorMessage ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$id", run.Id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the run with the latest StartedAt, or null when the job has no runs.
    /// </summary>
    public BackupRun? GetLastRun(long jobId)
    {
        using var conn = Database.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT " + Cols + " FROM BackupRuns WHERE BackupJobId=$id ORDER BY StartedAt DESC LIMIT 1";
        cmd.Parameters.AddWithValue("$id", jobId);
        using var r = cmd.ExecuteReader();
        // hasJobName is false because this SELECT returns only the 11 Cols columns and has no
        // ordinal 11.
        return r.Read() ? MapRun(r, hasJobName: false) : null;
    }

    /// <summary>
    /// The LEFT JOIN keeps runs whose job row is gone; those runs get JobName null.
    /// </summary>
    public List<BackupRun> GetRecent(int limit = 200)
    {
        using var conn = Database.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT r.Id,r.BackupJobId,r.StartedAt,r.FinishedAt,r.Status,r.ZipPath,r.SizeBytes,r.FileCount,r.DurationMs,r.TriggeredBy,r.ErrorMessage,j.Name
FROM BackupRuns r LEFT JOIN BackupJobs j ON j.Id = r.BackupJobId
ORDER BY r.StartedAt DESC LIMIT $n";
        cmd.Parameters.AddWithValue("$n", limit);
        var list = new List<BackupRun>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(MapRun(r, hasJobName: true));
        return list;
    }

    /// <summary>
    /// Ordinals follow Cols, with ordinal 11 holding the joined job name only when hasJobName is
    /// true.
    /// </summary>
    private static BackupRun MapRun(SqliteDataReader r, bool hasJobName) => new BackupRun
    {
        Id = r.GetInt64(0),
        BackupJobId = r.GetInt64(1),
        StartedAt = Database.DtFromDb(r.GetString(2)),
        FinishedAt = r.IsDBNull(3) ? null : Database.DtFromDb(r.GetString(3)),
        Status = Enum.Parse<BackupStatus>(r.GetString(4), true),
        ZipPath = r.IsDBNull(5) ? null : r.GetString(5),
        SizeBytes = r.IsDBNull(6) ? null : r.GetInt64(6),
        FileCount = r.IsDBNull(7) ? null : r.GetInt32(7),
        DurationMs = r.IsDBNull(8) ? null : r.GetInt64(8),
        TriggeredBy = r.GetString(9),
        ErrorMessage = r.IsDBNull(10) ? null : r.GetString(10),
        JobName = hasJobName && !r.IsDBNull(11) ? r.GetString(11) : null,
    };
}
