/*
 * Backs the main window's tabs with jobs, recent run history, service status, poll interval and
 * cloud connection status, each exposed through a property whose setter raises PropertyChanged.
 * LoadAll fills all of them at once, and the Load and Refresh methods reload single parts later,
 * each by assigning a fresh value rather than editing the old one. Manual runs go through
 * RunJobAsync, which refreshes History afterwards. The default password is kept encrypted in
 * settings and is only decrypted on request.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using cyvoLio.Core.Backup;
using cyvoLio.Core.Data;
using cyvoLio.Core.GoogleDrive;
using cyvoLio.Core.Models;
using cyvoLio.Core.Nextcloud;
using cyvoLio.Core.Security;
using cyvoLio.Core.Service;

namespace cyvoLio.ViewModels;

/// <summary>
/// State behind the main window's tabs. Holds no WPF type: the window's handlers call it and its
/// bindings read it.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged
{
    private readonly SettingsRepository _settings = new();
    private List<BackupJob> _jobs = new();
    private BackupJob? _selectedJob;
    private List<BackupRun> _history = new();
    private string _serviceStatus = "";
    /// <summary>
    /// Stays 30 until LoadAll reads the stored setting.
    /// </summary>
    private int _pollSeconds = 30;
    private string _googleDriveStatus = "";
    private string _nextcloudStatus = "";

    public event PropertyChangedEventHandler? PropertyChanged;

    public BackupJobRepository JobsRepo { get; } = new();

    public List<BackupJob> Jobs { get => _jobs; private set => Set(ref _jobs, value); }
    public BackupJob? SelectedJob { get => _selectedJob; set => Set(ref _selectedJob, value); }
    public List<BackupRun> History { get => _history; private set => Set(ref _history, value); }
    public string ServiceStatus { get => _serviceStatus; private set => Set(ref _serviceStatus, value); }
    public int PollSeconds { get => _pollSeconds; set => Set(ref _pollSeconds, value); }
    public string GoogleDriveStatus { get => _googleDriveStatus; private set => Set(ref _googleDriveStatus, value); }
    public string NextcloudStatus { get => _nextcloudStatus; private set => Set(ref _nextcloudStatus, value); }

    public void LoadAll()
    {
        LoadJobs();
        LoadHistory();
        RefreshServiceStatus();
        RefreshCloudStatus();
        // Same fallback as the service's worker when the setting is missing.
        PollSeconds = _settings.GetInt(SettingsRepository.KeyServicePollSeconds, 30);
    }

    public void LoadJobs() => Jobs = JobsRepo.GetAll();

    public void LoadHistory() => History = new BackupRunRepository().GetRecent();

    /// <summary>
    /// The run blocks (ZIP, then uploads), so it goes to the thread pool; the history reloads on the
    /// caller's thread once it is recorded.
    /// </summary>
    public async Task RunJobAsync(BackupJob job)
    {
        // If Run throws, await rethrows it here, so LoadHistory is skipped.
        await Task.Run(() => new BackupRunner().Run(job, "Manual"));
        LoadHistory();
    }

    public void RefreshServiceStatus() => ServiceStatus = ServiceControl.StatusText();

    public void SavePollSeconds() => _settings.SetInt(SettingsRepository.KeyServicePollSeconds, PollSeconds);

    /// <summary>
    /// Returns "" whenever TryDecrypt reports failure, so the caller can't tell a missing default
    /// from an unreadable one.
    /// </summary>
    public string GetDefaultPasswordPlain() =>
        PasswordProtector.TryDecrypt(_settings.GetEncryptedDefaultPassword(), out var plain) ? plain : "";

    /// <summary>An empty password clears the default one.</summary>
    public void SaveDefaultPassword(string plain) =>
        _settings.SetEncryptedDefaultPassword(string.IsNullOrEmpty(plain) ? null : PasswordProtector.Encrypt(plain));

    public void RefreshCloudStatus()
    {
        // A missing client configuration is checked first. For example, with a client ID and
        // secret but no connection, the status reads "Non connecté.".
        GoogleDriveStatus = !GoogleDriveBackup.HasClientConfig() ? "Non configuré (ID client et secret requis)."
            : GoogleDriveBackup.IsConnected() ? "Connecté." : "Non connecté.";
        NextcloudStatus = NextcloudBackup.IsConfigured()
            ? $"Configuré : {NextcloudBackup.GetUser()} sur {NextcloudBackup.GetUrl()}" : "Non configuré.";
    }

    /// <summary>
    /// Raises PropertyChanged on every assignment, even for an unchanged value. The compiler fills
    /// name with the calling property, for example "PollSeconds".
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
