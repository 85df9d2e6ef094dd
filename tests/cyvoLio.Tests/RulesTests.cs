/*
 * Pure rule checks with no database: glob exclusion matching, schedule due-time calculation,
 * update-manifest evaluation and file-logger level filtering. Each uses small fixed inputs so that
 * boundaries, such as one minute either side of a slot, are checked directly.
 */
using cyvoLio.Core.Backup;
using cyvoLio.Core.Models;
using cyvoLio.Core.Scheduling;
using cyvoLio.Core.Update;
using cyvoLio.Service;
using Microsoft.Extensions.Logging;

namespace cyvoLio.Tests;

public class RulesTests
{
    [Fact]
    public void Glob_StarStaysInOneFolder_DoubleStarCrosses_QuestionMarkIsOneChar()
    {
        // Wraps one glob in a matcher and asks about a path relative to the source.
        static bool Excluded(string glob, string path) =>
            new ExclusionMatcher([new Exclusion { Pattern = glob, MatchType = ExclusionMatchType.Glob }]).IsFileExcluded(path);

        Assert.True(Excluded("Logs/*.log", "Logs/a.log"));
        Assert.False(Excluded("Logs/*.log", "Logs/old/a.log"));
        Assert.True(Excluded("Logs/**", "Logs/old/a.log"));
        Assert.True(Excluded("**/*.tmp", "a.tmp"));
        Assert.True(Excluded("**/*.tmp", "x/y/a.TMP"));
        Assert.False(Excluded("**/cache.db", "mycache.db"));
        Assert.True(Excluded("v?.txt", "v1.txt"));
        Assert.False(Excluded("v?.txt", "v12.txt"));
        // A question mark stands for one character but never a separator.
        Assert.False(Excluded("a?b", "a/b"));
    }

    private static bool Due(ScheduleType type, string? last, string now, Action<BackupJob>? set = null)
    {
        // Every job here has its slot at 02:00 and was created before any instant tested.
        var job = new BackupJob { ScheduleType = type, TimeOfDay = new(2, 0), CreatedAt = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc) };
        set?.Invoke(job);
        return ScheduleCalculator.IsDue(job, last is null ? null : DateTime.Parse(last), DateTime.Parse(now));
    }

    [Fact]
    public void IsDue_FollowsEachScheduleType()
    {
        // A manual job is never due for the scheduler.
        Assert.False(Due(ScheduleType.Manual, null, "2026-03-11 10:00"));

        // An interval job with no previous run is due at once; a last run 59 minutes before isn't
        // due yet, one 60 minutes before is.
        Assert.True(Due(ScheduleType.Interval, null, "2026-03-11 10:00"));
        Assert.False(Due(ScheduleType.Interval, "2026-03-11 09:01", "2026-03-11 10:00"));
        Assert.True(Due(ScheduleType.Interval, "2026-03-11 09:00", "2026-03-11 10:00"));

        // A last run at 01:59 came before that day's 02:00 slot, so the job is due; one at 02:00
        // already covered it; never run means due.
        Assert.True(Due(ScheduleType.Daily, "2026-03-11 01:59", "2026-03-11 10:00"));
        Assert.False(Due(ScheduleType.Daily, "2026-03-11 02:00", "2026-03-11 10:00"));
        Assert.True(Due(ScheduleType.Daily, null, "2026-03-11 10:00"));

        // Monday and Friday; the 11th is a Wednesday, so the last slot is Monday the 9th.
        Action<BackupJob> monFri = j => j.DaysOfWeek = DaysOfWeekMask.Monday | DaysOfWeekMask.Friday;
        Assert.True(Due(ScheduleType.Weekly, "2026-03-08 12:00", "2026-03-11 10:00", monFri));
        Assert.False(Due(ScheduleType.Weekly, "2026-03-09 03:00", "2026-03-11 10:00", monFri));
        // No day selected means a weekly job is never due, even with no previous run.
        Assert.False(Due(ScheduleType.Weekly, null, "2026-03-11 10:00", j => j.DaysOfWeek = DaysOfWeekMask.None));

        // Day 31 is clamped to February 28th.
        Action<BackupJob> day31 = j => j.DayOfMonth = 31;
        // With the slot clamped to 02:00 on the month's last day, 03:00 is past it and due, 01:00
        // isn't yet.
        Assert.True(Due(ScheduleType.Monthly, "2026-02-01 12:00", "2026-02-28 03:00", day31));
        Assert.False(Due(ScheduleType.Monthly, "2026-02-01 12:00", "2026-02-28 01:00", day31));
    }

    [Fact]
    public void UpdateChecker_Evaluate_NewerSameAndMissingVersion()
    {
        var newer = UpdateChecker.Evaluate("""{"version":"1.3.0","url":"https://example.test/dl","notes":"n"}""", new Version(1, 2, 9, 4));
        var same = UpdateChecker.Evaluate("""{"version":"1.2.9"}""", new Version(1, 2, 9, 4));
        // A manifest without version yields no update and an error message.
        var missing = UpdateChecker.Evaluate("""{"url":"x"}""", new Version(1, 2, 9));

        Assert.Equal((true, "1.2.9", "1.3.0", "https://example.test/dl", (string?)null), (newer.UpdateAvailable, newer.CurrentVersion, newer.LatestVersion, newer.DownloadUrl, newer.Error));
        Assert.False(same.UpdateAvailable);
        Assert.Null(same.Error);
        Assert.False(missing.UpdateAvailable);
        Assert.Equal("Champ « version » absent du manifeste.", missing.Error);
    }

    [Fact]
    public void FileLogger_WritesInformation_NotDebug()
    {
        // The logs folder inside the temp folder doesn't exist yet, so the provider is expected to
        // create it when writing.
        var path = Path.Combine(Directory.CreateTempSubdirectory("cyvolio-log-").FullName, "logs", "service.log");
        var log = new FileLoggerProvider(path).CreateLogger("x");

        log.LogInformation("visible {N}", 1);
        log.LogDebug("caché");
        log.LogError("erreur");

        var lines = File.ReadAllLines(path);
        // Debug is below the level written, so only the information and error lines appear.
        Assert.Equal(2, lines.Length);
        Assert.EndsWith("[Information] visible 1", lines[0]);
        Assert.EndsWith("[Error] erreur", lines[1]);
        // Deletes the temp folder two levels above the log file, since this class has no TestEnv
        // cleanup.
        Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(path))!, true);
    }
}
