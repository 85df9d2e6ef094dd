namespace cyvoLio.Core.Models;

public enum BackupStatus
{
    Running,
    Success,
    Failed
}

public sealed class BackupRun
{
    public long Id { get; set; }
    public long BackupJobId { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    /// <summary>
    /// The state at creation. BackupRunner always sets Success or Failed before CompleteRun.
    /// </summary>
    public BackupStatus Status { get; set; } = BackupStatus.Running;
    public long? DurationMs { get; set; }
    public string? ZipPath { get; set; }
    public long? SizeBytes { get; set; }
    public int? FileCount { get; set; }
    public string? ErrorMessage { get; set; }
    public string TriggeredBy { get; set; } = "";

    // Nom du job d'origine, pour l'affichage.
    public string? JobName { get; set; }
}
