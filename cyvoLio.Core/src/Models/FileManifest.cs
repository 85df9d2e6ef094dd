using System.Text.Json.Serialization;

namespace cyvoLio.Core.Models;

/// <summary>Signature d'un fichier dans le manifeste : taille + date de modification.</summary>
public sealed class FileStamp
{
    /// <summary>
    /// Size and modification time together decide whether a file changed since the previous
    /// manifest.
    /// </summary>
    public long Size { get; set; }
    public long Mtime { get; set; }
}

/// <summary>
/// Manifeste d'une sauvegarde = instantané du dossier source au moment du backup.
/// Sert aux sauvegardes incrémentales/différentielles (comparaison).
/// </summary>
public sealed class FileManifest
{
    /// <summary>
    /// The comparer is lost if a deserializer replaces the dictionary instead of filling it, which
    /// would make lookups case-sensitive.
    /// </summary>
    public DateTime CreatedUtc { get; set; }
    /// <summary>Clé = chemin relatif de l'entrée du fichier (séparateur '/'), insensible à la casse.</summary>
    public Dictionary<string, FileStamp> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
