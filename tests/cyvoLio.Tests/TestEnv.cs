using cyvoLio.Core;
using cyvoLio.Core.Data;
using cyvoLio.Core.Models;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Data.Sqlite;

// CYVOLIO_DATA_DIR is process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace cyvoLio.Tests;

/// <summary>Each test gets its own data folder (and database) and a scratch folder.</summary>
public abstract class TestEnv : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("cyvolio-").FullName;
    protected readonly BackupJobRepository Jobs = new();
    protected readonly BackupRunRepository Runs = new();

    protected TestEnv()
    {
        Environment.SetEnvironmentVariable(AppPaths.DataDirEnvVar, Path.Combine(Root, "data"));
        Database.EnsureCreated();
    }

    public virtual void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable(AppPaths.DataDirEnvVar, null);
        Directory.Delete(Root, true);
    }

    protected string Dest => Path.Combine(Root, "dest");

    /// <summary>Creates Root/src holding each relative file, with its own path as content.</summary>
    protected string Source(params string[] files)
    {
        var src = Path.Combine(Root, "src");
        foreach (var f in files) Write(Path.Combine(src, f), f);
        return src;
    }

    protected static void Write(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    /// <summary>A full, manual job from Root/src to Root/dest, stored as the app stores it.</summary>
    protected BackupJob AddJob(Action<BackupJob>? set = null)
    {
        var job = new BackupJob { Name = "src", SourcePath = Path.Combine(Root, "src"), DestinationPath = Dest, ScheduleType = ScheduleType.Manual };
        set?.Invoke(job);
        Jobs.Insert(job);
        return job;
    }

    /// <summary>The job's last run once it is over, or null when none ended in time.</summary>
    protected async Task<BackupRun?> WaitForRun(long jobId, TimeSpan timeout)
    {
        for (var end = DateTime.UtcNow + timeout; DateTime.UtcNow < end; await Task.Delay(50))
            if (Runs.GetLastRun(jobId) is { Status: not BackupStatus.Running } run) return run;
        return null;
    }

    protected static List<string> Entries(string zip)
    {
        using var z = new ZipFile(zip);
        return z.Cast<ZipEntry>().Select(e => e.Name).ToList();
    }

    protected static string Read(string zip, string entry, string? password = null)
    {
        using var z = new ZipFile(zip) { Password = password };
        using var s = new StreamReader(z.GetInputStream(z.GetEntry(entry)));
        return s.ReadToEnd();
    }
}
