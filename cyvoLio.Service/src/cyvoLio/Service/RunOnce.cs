/*
 * Runs backups synchronously from the console and maps the outcome to an exit code. With an id,
 * that single job runs whatever its schedule. Without one, each enabled job runs only if
 * ScheduleCalculator says it is due, the same test the service loop applies.
 */
using cyvoLio.Core.Backup;
using cyvoLio.Core.Data;
using cyvoLio.Core.Models;
using cyvoLio.Core.Scheduling;

namespace cyvoLio.Service;

/// <summary>Sauvegarde immédiate (mode --run-once), synchrone.</summary>
public static class RunOnce
{
    /// <returns>Code de sortie : 0 = succès, 1 = échec d'une sauvegarde, 2 = tâche introuvable.</returns>
    public static int Execute(long? jobId)
    {
        var repo = new BackupJobRepository();
        var runs = new BackupRunRepository();
        var runner = new BackupRunner();

        List<BackupJob> jobs;
        if (jobId.HasValue)
        {
            var one = repo.GetById(jobId.Value);
            if (one == null)
            {
                Console.Error.WriteLine($"Tâche #{jobId} introuvable.");
                return 2;
            }
            jobs = new List<BackupJob> { one };
        }
        else
        {
            jobs = repo.GetEnabled();
        }

        var errors = 0;
        var now = DateTime.Now;
        foreach (var j in jobs)
        {
            if (!jobId.HasValue)
            {
                var last = runs.GetLastRun(j.Id);
                if (!ScheduleCalculator.IsDue(j, last?.StartedAt.ToLocalTime(), now))
                    continue;
            }

            Console.WriteLine($"→ Sauvegarde « {j.Name} »…");
            // Tagged "Service", the same tag the scheduler's runs use.
            var run = runner.Run(j, "Service");
            if (run.Status == BackupStatus.Success)
                Console.WriteLine($"  OK : {run.ZipPath} ({run.SizeText}, {run.FileCount} fichiers, {run.DurationText})");
            else
            {
                Console.Error.WriteLine($"  ÉCHEC : {run.ErrorMessage}");
                errors++;
            }
        }

        // Counts the fetched jobs, not the runs, so when enabled jobs exist but none is due,
        // nothing is printed.
        if (jobs.Count == 0)
            Console.WriteLine("Aucune tâche à exécuter.");

        // A single failed run gives 1 even if others succeeded; skipped jobs don't count as
        // failures.
        return errors > 0 ? 1 : 0;
    }
}
