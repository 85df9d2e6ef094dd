namespace cyvoLio.Core.Models;

public enum BackupMode
{
    Full,
    Incremental,
    Differential
}

public enum EncryptionMethod
{
    /// <summary>
    /// Aes256 is the first value (0), but a new job defaults to ZipCrypto.
    /// </summary>
    Aes256,
    ZipCrypto
}

public sealed class BackupJob
{
    public long Id { get; set; }
    public string Name { get; set; } = "";

    /// <summary>Dossier à sauvegarder (local, ou chemin UNC/réseau).</summary>
    public string SourcePath { get; set; } = "";

    /// <summary>Dossier de destination du .zip. Local ou UNC.</summary>
    public string? DestinationPath { get; set; }

    /// <summary>Complet / Incrémental / Différentiel.</summary>
    public BackupMode BackupMode { get; set; } = BackupMode.Full;

    /// <summary>Règles d'exclusion appliquées au dossier source.</summary>
    public List<Exclusion> Exclusions { get; set; } = new();

    /// <summary>Chiffrer l'archive .zip avec un mot de passe.</summary>
    public bool UsePassword { get; set; }
    /// <summary>Mot de passe de chiffrement du .zip, chiffré via DPAPI Windows. Inutilisé si <see cref="UseDefaultPassword"/> est vrai.</summary>
    public string? EncryptedPassword { get; set; }

    /// <summary>Utiliser le mot de passe de chiffrement par défaut global (Réglages) plutôt que <see cref="EncryptedPassword"/> propre à ce job.</summary>
    public bool UseDefaultPassword { get; set; }

    /// <summary>Méthode de chiffrement du .zip lorsque <see cref="UsePassword"/> est actif.</summary>
    public EncryptionMethod EncryptionMethod { get; set; } = EncryptionMethod.ZipCrypto;

    /// <summary>Téléverser le .zip vers Google Drive à chaque sauvegarde.</summary>
    public bool UploadToGoogleDrive { get; set; }

    /// <summary>Optionnel : dossier cible sur Google Drive.</summary>
    public string? GoogleDriveFolderName { get; set; }

    /// <summary>Téléverser le .zip vers Nextcloud à chaque sauvegarde.</summary>
    public bool UploadToNextcloud { get; set; }

    /// <summary>
    /// Not read by the backup engine or the runner.
    /// </summary>
    public NextcloudLinkType NextcloudLinkType { get; set; } = NextcloudLinkType.None;

    /// <summary>Dossier distant Nextcloud où le .zip est téléversé.</summary>
    public string? NextcloudFolderPath { get; set; }

    /// <summary>Compression .zip : 0 (store / aucune) à 9 (max).</summary>
    public int CompressionLevel { get; set; } = 6;

    /// <summary>
    /// Exécution automatique.
    /// Daily = heure quotidienne (<see cref="DailyTimesCsv"/>) ;
    /// Weekly = jours cochés (<see cref="DaysOfWeek"/>) à l'heure de <see cref="DailyTimesCsv"/> ;
    /// Monthly = jours du mois (<see cref="DaysOfMonthCsv"/>) à l'heure de <see cref="DailyTimesCsv"/> ;
    /// Interval = toutes les N heures (<see cref="IntervalHours"/>) ;
    /// Manual = uniquement en lancement manuel.
    /// </summary>
    public ScheduleType Schedule { get; set; } = ScheduleType.Manual;

    /// <summary>
    /// Defaults to 24 hours, which is used when Schedule is Interval.
    /// </summary>
    public int? IntervalHours { get; set; } = 24;

    /// <summary>Heures d'exécution quotidiennes au format « HH:mm », séparées par des virgules (ex. « 08:00,12:30,18:00 »). Utilisé par Daily, et comme référence d'heure pour Weekly et Monthly.</summary>
    public string DailyTimesCsv { get; set; } = "";

    /// <summary>Jours de la semaine où s'exécute une sauvegarde prévue Weekly, à l'heure de <see cref="DailyTimesCsv"/>.</summary>
    public DaysOfWeekMask DaysOfWeek { get; set; } = DaysOfWeekMask.None;

    /// <summary>Jours du mois où s'exécute une sauvegarde prévue Monthly, CSV d'entiers 1–31 (ex. « 1,15 »), à l'heure de <see cref="DailyTimesCsv"/>.</summary>
    public string DaysOfMonthCsv { get; set; } = "";

    public bool RunOnStartup { get; set; }

    /// <summary>
    /// Forcer un backup complet si le dernier backup complet a N jours ou plus. Vide = désactivé.
    /// </summary>
    public int? ForceFullEveryDays { get; set; }

    /// <summary>Purger les chaînes d'archives du job plus vieilles que N jours. Vide = pas de purge par âge.</summary>
    public int? RetentionMaxDays { get; set; }

    /// <summary>Conserver au maximum les N chaînes d'archives les plus récentes du job (un complet et ses incrémentaux/différentiels). Vide = pas de purge par compte.</summary>
    public int? RetentionKeepLast { get; set; }

    public bool Enabled { get; set; } = true;
}

public enum ScheduleType
{
    Manual,
    Interval,
    Daily,
    Weekly,
    Monthly
}

[Flags]
public enum DaysOfWeekMask
{
    None = 0,
    Sunday = 1,
    Monday = 2,
    Tuesday = 4,
    Wednesday = 8,
    Thursday = 16,
    Friday = 32,
    Saturday = 64,
    /// <summary>
    /// All = 127, all seven bits set.
    /// </summary>
    All = Sunday + Monday + Tuesday + Wednesday + Thursday + Friday + Saturday
}

public sealed class Exclusion
{
    public long Id { get; set; }
    public long BackupJobId { get; set; }
    public ExclusionMatchType MatchType { get; set; } = ExclusionMatchType.FolderName;
    public string Pattern { get; set; } = "";
    public string? Note { get; set; }
}

public enum ExclusionMatchType
{
    /// <summary>Nom de dossier quelque part dans l'arborescence (ex. node_modules, .git).</summary>
    FolderName,

    /// <summary>Chemin relatif complet depuis la racine sauvegardée (ex. Projets/Temp).</summary>
    RelativePath,

    /// <summary>Motif glob sur le chemin relatif (ex. **/*.tmp, Logs/**).</summary>
    Glob
}
