/*
 * Stores one JSON-serialized FileManifest per job and kind in JobManifests. Save upserts, so a
 * later save replaces the earlier manifest for that kind, and Get reads it back, returning null
 * when it is absent, empty or cannot be parsed. Each call opens and disposes its own connection.
 */
using System.Text.Json;
using cyvoLio.Core.Models;
using Microsoft.Data.Sqlite;

namespace cyvoLio.Core.Data;

/// Manifiestos por job: <c>last</c> (para Incremental) y <c>full</c> (línea base de la cadena Diff).
public class ManifestRepository
{
    public const string KindLast = "last";
    public const string KindFull = "full";

    public FileManifest? Get(long jobId, string kind)
    {
        using var conn = Database.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Json FROM JobManifests WHERE BackupJobId=$id AND Kind=$k";
        cmd.Parameters.AddWithValue("$id", jobId);
        cmd.Parameters.AddWithValue("$k", kind);
        // ExecuteScalar gives null when there is no row, so a missing manifest returns null here.
        if (cmd.ExecuteScalar() is not string json || json.Length == 0) return null;
        // Any deserialization error is swallowed and yields null, the same result as a missing
        // manifest.
        try
        {
            var m = JsonSerializer.Deserialize<FileManifest>(json);
            // The deserialized dictionary uses the default case-sensitive comparer. Copying it
            // with OrdinalIgnoreCase lets paths that differ only in case match; if two stored keys
            // differ only in case, the copy throws and the catch returns null.
            if (m is not null)
                m.Files = new Dictionary<string, FileStamp>(m.Files, StringComparer.OrdinalIgnoreCase);
            return m;
        }
        catch { return null; }
    }

    public void Save(long jobId, string kind, FileManifest manifest)
    {
        var json = JsonSerializer.Serialize(manifest);
        using var conn = Database.OpenConnection();
        using var cmd = conn.CreateCommand();
        // The upsert keeps one row per (BackupJobId, Kind) and refreshes UpdatedAt with the
        // current UTC time on every save.
        cmd.CommandText = @"INSERT INTO JobManifests (BackupJobId,Kind,Json,UpdatedAt) VALUES ($id,$k,$j,$u)
                            ON CONFLICT(BackupJobId,Kind) DO UPDATE SET Json=excluded.Json, UpdatedAt=excluded.UpdatedAt";
        cmd.Parameters.AddWithValue("$id", jobId);
        cmd.Parameters.AddWithValue("$k", kind);
        cmd.Parameters.AddWithValue("$j", json);
        cmd.Parameters.AddWithValue("$u", Database.DtToDb(DateTime.UtcNow));
        cmd.ExecuteNonQuery();
    }
}
