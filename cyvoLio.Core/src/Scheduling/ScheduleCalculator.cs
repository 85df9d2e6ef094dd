using cyvoLio.Core.Models;

namespace cyvoLio.Core.Scheduling;

/// <summary>
/// Calculates whether a job is due / when its next run falls, in local time.
/// A backup slot counts as missed when the service was off at that moment:
/// the job is then due right away (at the next check), and for an interval job
/// <see cref="NextRun"/> reports the current moment rather than the past.
/// </summary>
public static class ScheduleCalculator
{
    /// True when the job should run now. <paramref name="lastRunLocal"/> is the time of the last run
    /// (<c>null</c> = never run).
    public static bool IsDue(BackupJob job, DateTime? lastRunLocal, DateTime nowLocal)
    {
        switch (job.ScheduleType)
        {
            case ScheduleType.Manual:
                return false;

            case ScheduleType.Interval:
                if (lastRunLocal is null)
                    return true;
                return (nowLocal - lastRunLocal.Value).TotalMinutes
                       >= Math.Max(1, job.IntervalMinutes);

            default:
                var slot = MostRecentSlot(job, nowLocal);
                if (slot is null) return false;
                // Has the last run been prior to this planned slot? (Never run → the job's creation time counts.)
                var baseline = lastRunLocal ?? job.CreatedAtLocal;
                return baseline < slot.Value;
        }
    }

    /// Next planned run (for display). <c>null</c> for a manual job.
    /// For an overdue interval job, returns the current moment → it would start right away.
    public static DateTime? NextRun(BackupJob job, DateTime? lastRunLocal, DateTime nowLocal)
    {
        switch (job.ScheduleType)
        {
            case ScheduleType.Manual:
                return null;

            case ScheduleType.Interval:
                // Never run → due now, as IsDue says.
                var due = lastRunLocal?.AddMinutes(Math.Max(1, job.IntervalMinutes)) ?? nowLocal;
                return due < nowLocal ? nowLocal : due;

            default:
                return NextSlot(job, nowLocal);
        }
    }

    /// <summary>
    /// Most recent scheduled time at or before <paramref name="now"/>, or <c>null</c>.
    /// </summary>
    private static DateTime? MostRecentSlot(BackupJob job, DateTime now)
    {
        var tod = job.TimeOfDay.ToTimeSpan();
        switch (job.ScheduleType)
        {
            case ScheduleType.Daily:
                {
                    // Today at HH:mm if already passed, otherwise yesterday's.
                    var today = now.Date + tod;
                    return today <= now ? today : today.AddDays(-1);
                }
            case ScheduleType.Weekly:
                // Walk back up to 7 days and find the first day selected by the mask.
                for (var back = 0; back <= 7; back++)
                {
                    var day = now.Date.AddDays(-back);
                    if (!IsDaySelected(job.DaysOfWeek, day.DayOfWeek)) continue;
                    var candidate = day + tod;
                    if (candidate <= now) return candidate;
                }
                return null; // mask = none selected (treated like never)

            case ScheduleType.Monthly:
                {
                    // Day of month clamped to the month's length (e.g. 31 → 30/February).
                    var here = BuildMonthly(now.Year, now.Month, job.DayOfMonth, tod);
                    if (here <= now) return here;
                    var prev = now.AddMonths(-1);
                    return BuildMonthly(prev.Year, prev.Month, job.DayOfMonth, tod);
                }
            default:
                return null;
        }
    }

    /// <summary>
    /// Next scheduled time strictly after <paramref name="now"/>, or <c>null</c>.
    /// </summary>
    private static DateTime? NextSlot(BackupJob job, DateTime now)
    {
        var tod = job.TimeOfDay.ToTimeSpan();
        switch (job.ScheduleType)
        {
            case ScheduleType.Daily:
                {
                    var today = now.Date + tod;
                    return today > now ? today : today.AddDays(1);
                }
            case ScheduleType.Weekly:
                for (var fwd = 0; fwd <= 7; fwd++)
                {
                    var day = now.Date.AddDays(fwd);
                    if (!IsDaySelected(job.DaysOfWeek, day.DayOfWeek)) continue;
                    var candidate = day + tod;
                    if (candidate > now) return candidate;
                }
                return null;

            case ScheduleType.Monthly:
                {
                    var here = BuildMonthly(now.Year, now.Month, job.DayOfMonth, tod);
                    if (here > now) return here;
                    var next = now.AddMonths(1);
                    return BuildMonthly(next.Year, next.Month, job.DayOfMonth, tod);
                }
            default:
                return null;
        }
    }

    /// <summary>
    /// Day <paramref name="dayOfMonth"/> of the month clamped to its length (31 → 30/February),
    /// at <paramref name="tod"/> time of day.
    /// </summary>
    private static DateTime BuildMonthly(int year, int month, int dayOfMonth, TimeSpan tod)
    {
        int lastDay = DateTime.DaysInMonth(year, month);
        int day = Math.Clamp(dayOfMonth, 1, lastDay);
        return new DateTime(year, month, day) + tod;
    }

    /// <summary>
    /// True when <paramref name="dow"/> is checked in <paramref name="mask"/>.
    /// </summary>
    private static bool IsDaySelected(DaysOfWeekMask mask, DayOfWeek dow)
    {
        var bit = dow switch
        {
            DayOfWeek.Sunday => DaysOfWeekMask.Sunday,
            DayOfWeek.Monday => DaysOfWeekMask.Monday,
            DayOfWeek.Tuesday => DaysOfWeekMask.Tuesday,
            DayOfWeek.Wednesday => DaysOfWeekMask.Wednesday,
            DayOfWeek.Thursday => DaysOfWeekMask.Thursday,
            DayOfWeek.Friday => DaysOfWeekMask.Friday,
            DayOfWeek.Saturday => DaysOfWeekMask.Saturday,
            _ => DaysOfWeekMask.None,
        };
        return (mask & bit) != 0;
    }
}
