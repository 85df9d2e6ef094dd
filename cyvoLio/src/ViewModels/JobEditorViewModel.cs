using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using cyvoLio.Core.Data;
using cyvoLio.Core.Models;
using cyvoLio.Core.Security;

namespace cyvoLio.ViewModels;

/// <summary>
/// State behind the job editor. Holds no WPF type. An existing job keeps every field that the
/// editor doesn't show.
/// </summary>
public sealed class JobEditorViewModel : INotifyPropertyChanged
{
    private readonly BackupJob? _existing;
    private string _sourcePath;
    private string _destinationPath;
    private string _newPattern = "";
    private ExclusionMatchType _newMatchType = ExclusionMatchType.Glob;

    public event PropertyChangedEventHandler? PropertyChanged;

    public JobEditorViewModel(BackupJob? existing)
    {
        _existing = existing;
        _sourcePath = existing?.SourcePath ?? "";
        _destinationPath = existing?.DestinationPath ?? "";
        // Copies, so that a cancelled edit leaves the job's own list as it was.
        Exclusions = new(existing?.Exclusions.Select(e => new Exclusion { Pattern = e.Pattern, MatchType = e.MatchType }) ?? []);
    }

    public string SourcePath { get => _sourcePath; set => Set(ref _sourcePath, value); }
    public string DestinationPath { get => _destinationPath; set => Set(ref _destinationPath, value); }
    public ObservableCollection<Exclusion> Exclusions { get; }

    /// <summary>The pattern typed beside "Ajouter", and its match type.</summary>
    public string NewPattern { get => _newPattern; set => Set(ref _newPattern, value); }
    public ExclusionMatchType NewMatchType { get => _newMatchType; set => Set(ref _newMatchType, value); }

    /// <summary>One item per match type, shown through its MatchTypeText.</summary>
    public List<Exclusion> MatchTypes { get; } =
        Enum.GetValues<ExclusionMatchType>().Select(t => new Exclusion { MatchType = t }).ToList();

    /// <summary>Returns null once the folder is excluded, else why it wasn't.</summary>
    public string? TryAddExclusionFromFolder(string folder)
    {
        if (string.IsNullOrWhiteSpace(SourcePath)) return "Choisissez d'abord le dossier source.";
        string rel = Path.GetRelativePath(SourcePath, folder);
        if (rel == "." || rel.StartsWith("..") || Path.IsPathRooted(rel))
            return "Le dossier à exclure doit se trouver dans le dossier source.";
        rel = rel.Replace('\\', '/');
        if (Exclusions.Any(e => e.MatchType == ExclusionMatchType.RelativePath && string.Equals(e.Pattern, rel, StringComparison.OrdinalIgnoreCase)))
            return $"« {rel} » est déjà exclu.";
        Exclusions.Add(new Exclusion { Pattern = rel, MatchType = ExclusionMatchType.RelativePath });
        return null;
    }

    public void AddExclusion()
    {
        if (string.IsNullOrWhiteSpace(NewPattern)) return;
        Exclusions.Add(new Exclusion { Pattern = NewPattern.Trim(), MatchType = NewMatchType });
        NewPattern = "";
    }

    public bool Validate(string password, out string? error)
    {
        error = string.IsNullOrWhiteSpace(SourcePath) ? "Choisissez le dossier source."
            : !Directory.Exists(SourcePath) ? $"Le dossier source « {SourcePath} » est introuvable."
            : string.IsNullOrWhiteSpace(DestinationPath) ? "Choisissez le dossier de destination."
            : null;
        return error is null;
    }

    /// <summary>
    /// A typed password becomes the job's own. An empty box keeps an existing job's password
    /// settings, and gives a new job the default password when one is set.
    /// </summary>
    public BackupJob BuildJob(string password)
    {
        var job = _existing ?? new BackupJob { Name = new DirectoryInfo(SourcePath.Trim().TrimEnd('\\', '/')).Name };
        job.SourcePath = SourcePath.Trim();
        job.DestinationPath = DestinationPath.Trim();
        job.Exclusions = Exclusions.ToList();
        if (!string.IsNullOrEmpty(password))
        {
            job.UsePassword = true;
            job.UseDefaultPassword = false;
            job.EncryptedPassword = PasswordProtector.Encrypt(password);
        }
        else if (_existing is null && new SettingsRepository().HasDefaultPassword())
        {
            job.UsePassword = true;
            job.UseDefaultPassword = true;
        }
        return job;
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
