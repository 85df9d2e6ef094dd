/*
 * Runs a polling loop that checks each enabled backup job against the start time of its last
 * recorded run and starts due jobs on thread-pool tasks. The _running set, guarded by _gate, is
 * shared between the loop and those tasks so that a job still in progress is not started again;
 * each task removes its own id when it finishes. An error in one pass is logged and the loop
 * carries on; cancellation ends it.
 */
using cyvoLio.Core.Backup;
using cyvoLio.Core.Data;
using cyvoLio.Core.Models;
using cyvoLio.Core.Scheduling;
using Microsoft.Extensions.Hosting;

namespace cyvoLio.Service;

public class BackupSchedulerWorker : BackgroundService
{
    private readonly ILogger<BackupSchedulerWorker> _log;
    private readonly BackupJobRepository _jobs = new();
    private readonly BackupRunRepository _runs = new();
    private readonly SettingsRepository _settings = new();
    private readonly BackupRunner _runner = new();
    /// <summary>
    /// Ids of jobs with a backup in flight; read and changed only under _gate.
    /// </summary>
    private readonly HashSet<long> _running = new();
    private readonly object _gate = new();

    public BackupSchedulerWorker(ILogger<BackupSchedulerWorker> logger)
    {
        _log = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _log.LogInformation("Service de sauvegarde Syvetor démarré.");

        while (!stoppingToken.IsCancellationRequested)
        {
            var pollSeconds = 30;
            try
            {
                // Re-read on every pass and floored at 5, so a stored 2 gives a 5-second wait; if
                // reading throws, the wait stays 30.
                pollSeconds = Math.Max(5, _settings.GetInt(SettingsRepository.KeyServicePollSeconds, 30));
                PollOnce(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Erreur dans la boucle de planification.");
            }

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(pollSeconds), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        _log.LogInformation("Service de sauvegarde Syvetor arrêté.");
    }

    private void PollOnce(CancellationToken ct)
    {
        var jobs = _jobs.GetEnabled();
        var now = DateTime.Now;

        foreach (var job in jobs)
        {
            ct.ThrowIfCancellationRequested();
            var last = _runs.GetLastRun(job.Id);
            var lastTime = last?.StartedAt.ToLocalTime();

            if (!ScheduleCalculator.IsDue(job, lastTime, now))
                continue;

            lock (_gate)
            {
                // Add returns false when the id is already present, so a job whose previous run
                // hasn't finished is skipped on this pass.
                if (!_running.Add(job.Id))
                    continue; // déjà en cours
            }

            // Not awaited, so one slow backup does not hold up the checks for other jobs.
            _ = Task.Run(() => RunJobSafe(job), ct);
        }
    }

    private void RunJobSafe(BackupJob job)
    {
        try
        {
            _log.LogInformation("Démarrage de la sauvegarde « {Name} » (#{Id}).", job.Name, job.Id);
            var run = _runner.Run(job, "Service");
            if (run.Status == BackupStatus.Success)
                _log.LogInformation("Sauvegarde « {Name} » réussie : {Zip} ({Size}, {Files} fichiers).",
                    job.Name, run.ZipPath, run.SizeText, run.FileCount);
            else
                _log.LogError("Sauvegarde « {Name} » en échec : {Err}", job.Name, run.ErrorMessage);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Exception lors de la sauvegarde « {Name} ».", job.Name);
        }
        finally
        {
            // In finally so the id is released even when the runner throws, letting the job be
            // picked up again.
            lock (_gate)
                _running.Remove(job.Id);
        }
    }
}
