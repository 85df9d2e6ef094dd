namespace cyvoLio.Core.Backup;

/// Progreso expuesto a la UI durante el ZIP + cifrado.
public sealed class BackupProgress
{
    /// <summary>
    /// Running totals for the run so far, not per-file values.
    /// </summary>
    public int FilesProcessed { get; init; }
    public long BytesProcessed { get; init; }
    public string CurrentFile { get; init; } = "";
}
