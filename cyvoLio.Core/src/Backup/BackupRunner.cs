/*
 * Runs one backup job as a logged run. A run record is created before the engine starts and
 * completed afterwards, whether the run succeeded, failed or was cancelled. Engine exceptions and
 * cancellation set the Failed status and replace the message. After an archive is written, Google
 * Drive and Nextcloud uploads may follow, one after the other. Their failures mark the run Failed
 * but keep the local archive and add to the warnings text.
 */
using System.Diagnostics;
using System.Linq;
using cyvoLio.Core.Data;
using cyvoLio.Core.GoogleDrive;
using cyvoLio.Core.Models;
using cyvoLio.Core.Nextcloud;

namespace cyvoLio.Core.Backup;

/// <summary>Exécute un job de sauvegarde de bout en bout : moteur + journalisation + upload cloud.</summary>
public sealed class BackupRunner
{
    private readonly BackupRunRepository _runs;
    private readonly BackupEngine _engine;

    /// <summary>
    /// Dependencies can be passed in. If they are not, default instances are created.
    /// </summary>
    public BackupRunner(BackupRunRepository? runs = null, BackupEngine? engine = null)
    {
        _runs = runs ?? new BackupRunRepository();
        _engine = engine ?? new BackupEngine();
    }

    public BackupRun Run(BackupJob job, string triggeredBy, IProgress<BackupProgress>? progress = null, CancellationToken ct = default)
    {
        // The run is recorded before any work starts, so it exists even if the engine throws.
        long runId = _runs.StartRun(job.Id, triggeredBy);
        var run = new BackupRun
        {
            Id = runId,
            BackupJobId = job.Id,
            StartedAt = DateTime.UtcNow,
            Status = BackupStatus.Running,
            TriggeredBy = triggeredBy,
            JobName = job.Name
        };
        var sw = Stopwatch.StartNew();

        try
        {
            BackupResult result = _engine.Run(job, progress, ct);
            sw.Stop();

            run.Status = BackupStatus.Success;
            run.FinishedAt = DateTime.UtcNow;
            run.DurationMs = sw.ElapsedMilliseconds;
            run.ZipPath = result.ZipPath;
            run.SizeBytes = result.SizeBytes;
            run.FileCount = result.FileCount;

            // A run with no changes stays Success. ErrorMessage holds this note because no archive
            // exists to upload.
            if (result.NoChanges)
            {
                run.ErrorMessage = "Aucun changement — aucune archive créée.";
            }
            else
            {
                // Avertissements non bloquants (fichiers ignorés, rétention…).
                run.ErrorMessage = BuildWarnings(result);

                // Upload cloud (optionnel) — un échec ici n'annule pas la sauvegarde locale.
                if (job.UploadToGoogleDrive)
                {
                    try
                    {
                        // The upload is waited on synchronously. A cancellation here is caught
                        // below as an upload failure, not as "Annulé.".
                        GoogleDriveBackup.UploadAsync(result.ZipPath!, job.GoogleDriveFolderName, ct).GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        run.Status = BackupStatus.Failed;
                        run.ErrorMessage = Combine(run.ErrorMessage, $"Téléversement Google Drive échoué : {ex.Message}");
                    }
                }

                // This upload is attempted even if the Google Drive upload failed, and both
                // messages are joined.
                if (job.UploadToNextcloud)
                {
                    try
                    {
                        NextcloudBackup.UploadAsync(result.ZipPath!, job.NextcloudFolderPath, ct).GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        run.Status = BackupStatus.Failed;
                        run.ErrorMessage = Combine(run.ErrorMessage, $"Téléversement Nextcloud échoué : {ex.Message}");
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            sw.Stop();
            Fail(run, sw, "Annulé.");
        }
        catch (Exception ex)
        {
            sw.Stop();
            Fail(run, sw, ex.Message);
        }

        // This is reached on success, failure and cancellation alike.
        _runs.CompleteRun(run);
        return run;
    }

    private static void Fail(BackupRun run, Stopwatch sw, string message)
    {
        // This replaces ErrorMessage, so any earlier warnings are discarded.
        run.Status = BackupStatus.Failed;
        run.FinishedAt = DateTime.UtcNow;
        run.DurationMs = sw.ElapsedMilliseconds;
        run.ErrorMessage = message;
    }

    private static string? BuildWarnings(BackupResult result)
    {
        // At most 15 warnings are kept. For example, 2 skipped items and warnings a and b give "2
        // élément(s) ignoré(s). a | b". Trim removes the trailing space when there are no
        // warnings.
        if (result.SkippedCount == 0 && result.Warnings.Count == 0) return null;
        return ((result.SkippedCount > 0 ? $"{result.SkippedCount} élément(s) ignoré(s). " : "")
               + string.Join(" | ", result.Warnings.Take(15))).Trim();
    }

    /// <summary>
    /// The text is joined with " | ", and an empty first part is dropped.
    /// </summary>
    private static string Combine(string? a, string b) => string.IsNullOrEmpty(a) ? b : a + " | " + b;
}
