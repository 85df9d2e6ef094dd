using cyvoLio.Core.Models;

namespace cyvoLio.Core.Backup;

/// Resultado del ZIP + cifrado (antes de destino / retención / guardar en BD).
public sealed class BackupResult
{
    public string ZipPath { get; init; } = "";
    public long SizeBytes { get; init; }
    public int FileCount { get; init; }
    /// <summary>
    /// Files left out of the archive; not included in FileCount.
    /// </summary>
    public int SkippedCount { get; init; }
    /// <summary>
    /// Non-fatal issues; the run still produced a result.
    /// </summary>
    public List<string> Warnings { get; init; } = [];
    /// True si se omitió el ZIP por no haber cambios desde la última copia.
    public bool NoChanges { get; init; }
    /// Modo que se aplicó realmente (Full puede ser fallback desde Incremental/Diff).
    public BackupMode EffectiveMode { get; init; } = BackupMode.Full;
}
