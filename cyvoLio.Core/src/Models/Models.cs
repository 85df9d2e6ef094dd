/*
 * Defines the backup job, run and exclusion records and their enums. Read-only text properties
 * turn stored values into French labels for display. BackupJob holds scheduling, encryption,
 * retention and cloud-upload settings. BackupRun records one execution of a job, with size, count,
 * duration and finish time nullable until set. Exclusion rows belong to a job through BackupJobId.
 */
namespace cyvoLio.Core.Models;

public enum ScheduleType { Manual, Interval, Daily, Weekly, Monthly }
public enum BackupStatus { Running, Success, Failed }
public enum BackupMode { Full, Incremental, Differential }
/// <summary>
/// Bit flags combined with |; All is the seven day bits together (1+2+4+8+16+32+64 = 127).
/// </summary>
public enum DaysOfWeekMask
{
    None = 0,
    Monday = 1, Tuesday = 2, Wednesday = 4, Thursday = 8,
    Friday = 16, Saturday = 32, Sunday = 64,
    All = 127
}

public class BackupJob
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string SourcePath { get; set; } = "";
    public string DestinationPath { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public bool UsePassword { get; set; }
    public string? EncryptedPassword { get; set; }          // secret propre à cette tâche (chiffré DPAPI)
    public bool UseDefaultPassword { get; set; }             // sinon : secret universel (Réglages)
    /// <summary>
    /// PasswordText shows AES-256 for Aes256 and ZipCrypto for any other value.
    /// </summary>
    public EncryptionMethod EncryptionMethod { get; set; } = EncryptionMethod.Aes256;
    public BackupMode BackupMode { get; set; } = BackupMode.Full;
    public int? ForceFullEveryDays { get; set; }
    public int? RetentionKeepLast { get; set; }
    public int? RetentionMaxDays { get; set; }
    public int CompressionLevel { get; set; } = 6;           // 0..9
    public ScheduleType ScheduleType { get; set; } = ScheduleType.Daily;
    public int IntervalMinutes { get; set; } = 60;           // Interval
    public TimeOnly TimeOfDay { get; set; } = new(2, 0);     // Daily / Weekly / Monthly
    public DaysOfWeekMask DaysOfWeek { get; set; } = DaysOfWeekMask.All; // Weekly
    public int DayOfMonth { get; set; } = 1;                 // Monthly (1..31)
    public bool UploadToGoogleDrive { get; set; }
    public string? GoogleDriveFolderName { get; set; }
    public bool UploadToNextcloud { get; set; }
    public string? NextcloudFolderPath { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public List<Exclusion> Exclusions { get; set; } = new();
    /// <summary>
    /// ToLocalTime treats a DateTime of Unspecified kind as UTC, so read-back values still shift to
    /// local time.
    /// </summary>
    public DateTime CreatedAtLocal => CreatedAt.ToLocalTime();

    /// <summary>
    /// Only the exact All and None masks get fixed text; any other mask lists its set days in
    /// DayLabels order, e.g. Monday|Wednesday|Friday (21) gives "Lun, Mer, Ven".
    /// </summary>
    public string DaysText => DaysOfWeek switch
    {
        DaysOfWeekMask.All => "Tous les jours",
        DaysOfWeekMask.None => "(aucun jour)",
        _ => string.Join(", ", DayLabels.Where(d => DaysOfWeek.HasFlag(d.Flag)).Select(d => d.Label))
    };

    /// <summary>
    /// The order of this array sets the order of days in DaysText.
    /// </summary>
    private static readonly (DaysOfWeekMask Flag, string Label)[] DayLabels =
    {
        (DaysOfWeekMask.Monday, "Lun"), (DaysOfWeekMask.Tuesday, "Mar"), (DaysOfWeekMask.Wednesday, "Mer"),
        (DaysOfWeekMask.Thursday, "Jeu"), (DaysOfWeekMask.Friday, "Ven"), (DaysOfWeekMask.Saturday, "Sam"),
        (DaysOfWeekMask.Sunday, "Dim")
    };

    public string ModeText => BackupMode switch
    {
        BackupMode.Full => "Complète",
        BackupMode.Incremental => "Incrémentale",
        BackupMode.Differential => "Différentielle",
        _ => BackupMode.ToString()
    };

    /// <summary>
    /// Each arm reads only the fields its schedule type uses, e.g. Monthly with DayOfMonth 15 at
    /// 02:00 gives "Le 15 du mois à 02:00".
    /// </summary>
    public string ScheduleDescription => ScheduleType switch
    {
        ScheduleType.Manual => "Manuel",
        ScheduleType.Interval => $"Toutes les {IntervalMinutes} min",
        ScheduleType.Daily => $"Chaque jour à {TimeOfDay:HH:mm}",
        ScheduleType.Weekly => $"{DaysText} à {TimeOfDay:HH:mm}",
        ScheduleType.Monthly => $"Le {DayOfMonth} du mois à {TimeOfDay:HH:mm}",
        _ => ""
    };

    /// <summary>
    /// E.g. UsePassword true, Aes256 and UseDefaultPassword true gives "AES-256 (défaut)"; with
    /// UsePassword false, method and default flag are ignored.
    /// </summary>
    public string PasswordText =>
        !UsePassword ? "Non" :
        (EncryptionMethod == EncryptionMethod.Aes256 ? "AES-256" : "ZipCrypto") + (UseDefaultPassword ? " (défaut)" : "");

    public string CloudText
    {
        get
        {
            var parts = new List<string>();
            if (UploadToGoogleDrive) parts.Add("Drive");
            if (UploadToNextcloud) parts.Add("Nextcloud");
            // Both uploads give "Drive + Nextcloud"; neither gives a dash.
            return parts.Count == 0 ? "—" : string.Join(" + ", parts);
        }
    }
}

public class BackupRun
{
    public long Id { get; set; }
    public long BackupJobId { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public BackupStatus Status { get; set; }
    public string? ZipPath { get; set; }
    public long? SizeBytes { get; set; }
    public int? FileCount { get; set; }
    public long? DurationMs { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>"Manual" (Lancer maintenant) ou "Service" (planification).</summary>
    public string TriggeredBy { get; set; } = "Manual";
    public string? JobName { get; set; }

    public DateTime StartedAtLocal => StartedAt.ToLocalTime();
    /// <summary>
    /// The default arm covers numeric values outside the enum.
    /// </summary>
    public string StatusText => Status switch
    {
        BackupStatus.Success => "Réussi",
        BackupStatus.Failed => "Échec",
        BackupStatus.Running => "En cours",
        _ => Status.ToString()
    };
    public string SizeText => SizeBytes is null ? "" : FormatBytes(SizeBytes.Value);
    /// <summary>
    /// 1500 ms gives 1.5 s, written with the current culture's decimal separator; below 1000 the
    /// exact millisecond count is shown.
    /// </summary>
    public string DurationText => DurationMs is null ? "" :
        DurationMs.Value >= 1000 ? $"{DurationMs.Value / 1000.0:0.0} s" : $"{DurationMs.Value} ms";
    public string FileCountText => FileCount is null ? "" : FileCount.Value.ToString();
    /// <summary>
    /// Any value other than "Service" is shown as manual.
    /// </summary>
    public string TriggeredByText => TriggeredBy == "Service" ? "Service" : "Manuel";

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or the last unit is reached, e.g. 1536
    /// gives 1.5 Ko. Values under 1024, negative ones included, are printed as exact integers. Very
    /// large values stay in To.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        string[] u = { "o", "Ko", "Mo", "Go", "To" };
        double v = bytes; int i = 0;
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        return i == 0 ? $"{bytes} {u[i]}" : $"{v:0.0} {u[i]}";
    }
}

public enum ExclusionMatchType { FolderName, RelativePath, Glob }

public class Exclusion
{
    public long Id { get; set; }
    public long BackupJobId { get; set; }
    public string Pattern { get; set; } = "";
    public ExclusionMatchType MatchType { get; set; }

    public string MatchTypeText => MatchType switch
    {
        ExclusionMatchType.FolderName => "Nom de dossier",
        ExclusionMatchType.RelativePath => "Chemin relatif",
        ExclusionMatchType.Glob => "Motif (glob)",
        _ => MatchType.ToString()
    };
    public string Display => $"{Pattern}  [{MatchTypeText}]";
}
