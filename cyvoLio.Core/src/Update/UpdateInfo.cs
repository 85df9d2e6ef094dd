namespace cyvoLio.Core.Update;

/// Result of a check against a (self-hosted) update manifest.
public sealed class UpdateInfo
{
    /// <summary>
    /// False both when up to date and when the check failed; read Error to tell them apart.
    /// </summary>
    public bool UpdateAvailable { get; init; }
    public string CurrentVersion { get; init; } = "";
    public string? LatestVersion { get; init; }
    public string? DownloadUrl { get; init; }
    public string? Notes { get; init; }
    public string? Error { get; init; }
}
