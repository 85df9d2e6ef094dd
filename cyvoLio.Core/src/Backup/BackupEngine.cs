/*
 * Scans the source folder into a list of files and a map of size and write-time stamps, then picks
 * the files to store: all of them for a full run, or only those whose stamp differs from a saved
 * manifest for a differential or incremental run. The chosen files are streamed into a temporary
 * zip, which is renamed only once it is complete. The run then saves the manifests and applies
 * retention. The local Walk function and the later steps share the same warnings list, skipped
 * counter and stamp map, and each of these feeds the returned result.
 */
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using cyvoLio.Core.Data;
using cyvoLio.Core.Models;
using cyvoLio.Core.Security;

namespace cyvoLio.Core.Backup;

/// <summary>
/// Moteur de sauvegarde : dossier source → un .zip dans le dossier de destination.
/// Ne touche jamais aux fichiers source (lecture seule). En backup différentiel/incrémental,
/// ne stocke que ce qui a changé par rapport au manifeste de référence.
/// </summary>
public sealed class BackupEngine
{
    /// <summary>
    /// One array of this size is allocated per run and reused to copy every file into the archive.
    /// </summary>
    private const int BufferSize = 81920;

    /// <summary>
    /// Throws on a missing source, a missing destination, a password that cannot be read,
    /// cancellation or any failure while writing the zip. A non-full run that finds nothing to
    /// store returns NoChanges without creating a file.
    /// </summary>
    public BackupResult Run(BackupJob job, IProgress<BackupProgress>? progress = null, CancellationToken ct = default)
    {
        // Trailing separators are removed so that DirectoryInfo.Name gives the last folder, as in
        // "D:\Docs\" becoming "D:\Docs" with the name "Docs".
        string source = (job.SourcePath ?? "").TrimEnd('\\', '/');
        if (string.IsNullOrWhiteSpace(source) || !Directory.Exists(source))
            throw new DirectoryNotFoundException($"Dossier source introuvable : « {job.SourcePath} ».");
        if (string.IsNullOrWhiteSpace(job.DestinationPath))
            throw new ArgumentException("Dossier de destination non défini.");

        Directory.CreateDirectory(job.DestinationPath);

        // If the name is blank, "racine" is used. The sanitized name is the archive's file-name
        // prefix, the top folder inside the zip, and the prefix that retention searches for.
        string folderName = new DirectoryInfo(source).Name;
        if (string.IsNullOrWhiteSpace(folderName)) folderName = "racine";
        string safeFolder = Sanitize(folderName);

        // Scan du dossier source.
        var matcher = new ExclusionMatcher(job.Exclusions);
        var warnings = new List<string>();
        int skipped = 0;
        // Keys are relative paths compared without regard to case. After failed opens are removed,
        // this map is saved as the new manifest.
        var current = new Dictionary<string, FileStamp>(StringComparer.OrdinalIgnoreCase);
        var allFiles = new List<(string Abs, string Rel)>();
        var allDirs = new List<string>();

        // Walks depth first, handling all subfolders before the files of the current folder. A
        // folder that cannot be listed counts once as skipped and is left out along with its
        // contents.
        void Walk(string dir)
        {
            string[] subs;
            try { subs = Directory.GetDirectories(dir); }
            catch (Exception ex) { warnings.Add($"Dossier ignoré « {dir} » : {ex.Message}"); skipped++; return; }
            foreach (var sub in subs)
            {
                ct.ThrowIfCancellationRequested();
                string rel = Path.GetRelativePath(source, sub);
                // An excluded folder is neither recorded nor descended into, so nothing below it
                // is scanned.
                if (matcher.IsDirectoryExcluded(rel)) continue;
                try
                {
                    // Reparse points such as junctions and links are recorded as a warning and not
                    // followed.
                    if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) != 0) { warnings.Add($"Lien/jonction ignoré : {rel}"); continue; }
                }
                catch { /* attributs illisibles : dossier parcouru quand même */ }
                // Only folders that pass the checks above are kept here. They become empty
                // directory entries in full archives.
                allDirs.Add(rel);
                Walk(sub);
            }

            string[] files;
            try { files = Directory.GetFiles(dir); }
            catch (Exception ex) { warnings.Add($"Lecture impossible « {dir} » : {ex.Message}"); skipped++; return; }
            foreach (var file in files)
            {
                ct.ThrowIfCancellationRequested();
                string rel = Path.GetRelativePath(source, file);
                if (matcher.IsFileExcluded(rel)) continue;
                try
                {
                    var fi = new FileInfo(file);
                    // Size and UTC write ticks form the stamp, and a later comparison must match
                    // both exactly.
                    current[rel] = new FileStamp { Size = fi.Length, Mtime = fi.LastWriteTimeUtc.Ticks };
                    allFiles.Add((file, rel));
                }
                catch (Exception ex) { warnings.Add($"Fichier ignoré « {rel} » : {ex.Message}"); skipped++; }
            }
        }
        Walk(source);

        // Sélection des fichiers à sauvegarder selon le mode.
        var manifestRepo = new ManifestRepository();
        FileManifest? full = manifestRepo.Get(job.Id, ManifestRepository.KindFull);
        FileManifest? last = manifestRepo.Get(job.Id, ManifestRepository.KindLast);

        BackupMode effective;
        if (job.BackupMode == BackupMode.Full)
        {
            effective = BackupMode.Full;
        }
        else
        {
            // The baseline is the last manifest for an incremental run and the full manifest for a
            // differential run. A full run is forced when either needed manifest is missing or the
            // last full run is old enough. For example, ForceFullEveryDays = 7 with a full run
            // made 10 days ago gives 10 >= 7, so the mode becomes Full. A missing full manifest
            // makes the age double.MaxValue.
            FileManifest? baseline = job.BackupMode == BackupMode.Incremental ? last : full;
            double fullAgeDays = full is not null ? (DateTime.UtcNow - full.CreatedUtc).TotalDays : double.MaxValue;
            bool forceFull = baseline is null || full is null
                || (job.ForceFullEveryDays is int days && days > 0 && fullAgeDays >= days);
            effective = forceFull ? BackupMode.Full : job.BackupMode;
        }

        List<(string Abs, string Rel)> toBackup;
        if (effective == BackupMode.Full)
        {
            toBackup = allFiles;
        }
        else
        {
            // The reference cannot be null here, because a missing manifest would already have
            // forced Full. A file is stored if it is absent from the reference or if its size or
            // time differs.
            var reference = effective == BackupMode.Incremental ? last : full;
            toBackup = allFiles.Where(f =>
                !reference!.Files.TryGetValue(f.Rel, out var old) || old.Size != current[f.Rel].Size || old.Mtime != current[f.Rel].Mtime).ToList();
        }

        // A full run always writes an archive, even when it holds no files.
        if (effective != BackupMode.Full && toBackup.Count == 0)
        {
            return new BackupResult
            {
                NoChanges = true,
                EffectiveMode = effective,
                SkippedCount = skipped,
                Warnings = warnings
            };
        }

        // Écriture de l'archive .zip.
        string suffix = effective switch { BackupMode.Incremental => "incr", BackupMode.Differential => "diff", _ => "complete" };
        string now = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        // Names carry the local time to the second. A collision gets a numbered suffix from
        // UniquePath.
        string zipPath = UniquePath(Path.Combine(job.DestinationPath!, $"{safeFolder}_{now}_{suffix}.zip"));
        // The archive is written under a temporary name, so a partial file never has the final
        // .zip name.
        string tempPath = zipPath + ".tmp";

        string? password = null;
        // The password is decrypted before any file is created. A failure here therefore leaves
        // nothing to clean up.
        if (job.UsePassword)
        {
            string? enc = job.UseDefaultPassword
                ? new SettingsRepository().GetEncryptedDefaultPassword()
                : job.EncryptedPassword;
            if (string.IsNullOrEmpty(enc) || !PasswordProtector.TryDecrypt(enc, out password))
                throw new InvalidOperationException(job.UseDefaultPassword
                    ? "Aucun mot de passe par défaut n'est défini (onglet Réglages), ou il est illisible (DPAPI)."
                    : "Le mot de passe du ZIP est introuvable ou illisible (DPAPI).");
        }

        bool useAes = job.UsePassword && job.EncryptionMethod == EncryptionMethod.Aes256;
        int filesDone = 0;
        long bytesDone = 0;

        try
        {
            using var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None);
            using (var zip = new ZipOutputStream(fs))
            {
                // Out-of-range levels are clamped, so 12 becomes 9 and -1 becomes 0.
                zip.SetLevel(Math.Clamp(job.CompressionLevel, 0, 9));
                zip.UseZip64 = UseZip64.Dynamic; // gérer les fichiers > 4 Go
                if (password is not null)
                    zip.Password = password; // ZipCrypto (par défaut) ou AES-256

                var buffer = new byte[BufferSize];

                // Entrées de dossiers (backup complet uniquement).
                if (effective == BackupMode.Full)
                {
                    // Only full archives hold directory entries, so empty folders are kept only
                    // there.
                    AddDirectoryEntry(zip, safeFolder + "/");
                    foreach (var dir in allDirs)
                        AddDirectoryEntry(zip, safeFolder + "/" + dir.Replace('\\', '/') + "/");
                }

                // Entrées de fichiers.
                foreach (var (abs, rel) in toBackup)
                {
                    ct.ThrowIfCancellationRequested();
                    FileStream input;
                    try
                    {
                        // Sharing read-write and delete lets the engine read files that other
                        // processes hold open.
                        input = new FileStream(abs, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    }
                    catch (Exception ex)
                    {
                        warnings.Add($"Fichier ignoré « {rel} » : {ex.Message}");
                        skipped++;
                        // Left out of the manifests, so the next run takes it again.
                        current.Remove(rel);
                        continue;
                    }
                    using (input)
                    {
                        var entry = new ZipEntry(ZipEntry.CleanName(safeFolder + "/" + rel.Replace('\\', '/')))
                        {
                            // The entry gets the file's local write time, or the current time if
                            // that cannot be read.
                            DateTime = SafeLastWrite(abs),
                            Size = input.Length,
                            IsUnicodeText = true
                        };
                        // The AES key size is set on each entry. Without it, a password-protected
                        // entry uses the library's default ZipCrypto.
                        if (useAes) entry.AESKeySize = 256;
                        zip.PutNextEntry(entry);
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            ct.ThrowIfCancellationRequested();
                            zip.Write(buffer, 0, read);
                            bytesDone += read;
                        }
                        zip.CloseEntry();
                    }
                    filesDone++;
                    // Progress is reported every 25 files, so 60 files give reports at 25 and 50,
                    // with a last report made after the archive is done.
                    if (progress is not null && filesDone % 25 == 0)
                        progress.Report(new BackupProgress { FilesProcessed = filesDone, BytesProcessed = bytesDone, CurrentFile = rel });
                }

                // Finish writes the zip's central directory, without which the archive cannot be
                // read.
                zip.Finish();
            }

            // Disposing the ZipOutputStream has closed the FileStream it wraps, so the finished
            // file can be renamed to its final name.
            File.Move(tempPath, zipPath);
        }
        catch
        {
            // On any failure, cancellation included, the temporary file is removed and the
            // exception is passed on before any manifest is saved.
            TryDelete(tempPath);
            throw;
        }

        long sizeBytes = new FileInfo(zipPath).Length;

        if (progress is not null)
            progress.Report(new BackupProgress { FilesProcessed = filesDone, BytesProcessed = bytesDone, CurrentFile = "" });

        // Manifeste « dernier état » (et « complet » après un backup complet).
        if (job.BackupMode != BackupMode.Full)
        {
            var newManifest = new FileManifest { CreatedUtc = DateTime.UtcNow, Files = current };
            manifestRepo.Save(job.Id, ManifestRepository.KindLast, newManifest);
            if (effective == BackupMode.Full)
                manifestRepo.Save(job.Id, ManifestRepository.KindFull, newManifest);
        }

        try
        {
            // Retention problems do not fail a backup whose archive already exists; they only add
            // a warning.
            ApplyRetention(job, safeFolder, warnings);
        }
        catch (Exception ex)
        {
            warnings.Add($"Rétention : {ex.Message}");
        }

        return new BackupResult
        {
            ZipPath = zipPath,
            SizeBytes = sizeBytes,
            FileCount = filesDone,
            SkippedCount = skipped,
            EffectiveMode = effective,
            Warnings = warnings
        };
    }

    // ———————————————————————————————— helpers ————————————————————————————————

    private static void AddDirectoryEntry(ZipOutputStream zip, string name)
    {
        // CleanName normalizes the entry name, and the trailing "/" is then ensured because it is
        // what marks a directory entry.
        string clean = ZipEntry.CleanName(name);
        if (!clean.EndsWith('/')) clean += "/";
        zip.PutNextEntry(new ZipEntry(clean) { IsUnicodeText = true });
        zip.CloseEntry();
    }

    private static DateTime SafeLastWrite(string file)
    {
        try { return File.GetLastWriteTime(file); }
        catch { return DateTime.Now; }
    }

    private static string Sanitize(string name)
    {
        // Each character that is invalid in a file name is replaced by '_'.
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name;
    }

    private static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        string dir = Path.GetDirectoryName(path)!;
        string baseName = Path.GetFileNameWithoutExtension(path);
        string ext = Path.GetExtension(path);
        // Suffixes _1 to _999 are tried in turn, so "Docs_x_complete.zip" becomes
        // "Docs_x_complete_1.zip". After that, a GUID is used.
        for (int i = 1; i < 1000; i++)
        {
            string candidate = Path.Combine(dir, $"{baseName}_{i}{ext}");
            if (!File.Exists(candidate)) return candidate;
        }
        return Path.Combine(dir, $"{baseName}_{Guid.NewGuid():N}{ext}");
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { /* best effort */ }
    }

    /// <summary>
    /// Rétention : la chaîne de sauvegardes la plus récente est toujours conservée ; les chaînes plus anciennes
    /// sont supprimées si leur rang ou leur ancienneté dépasse le seuil.
    /// </summary>
    private static void ApplyRetention(BackupJob job, string safeFolder, List<string> warnings)
    {
        // Retention does nothing unless at least one of the two limits is set.
        if (job.RetentionKeepLast is null && job.RetentionMaxDays is null) return;
        if (!Directory.Exists(job.DestinationPath)) return;

        // Every zip in the destination that starts with the folder prefix is taken, ordered oldest
        // first by write time.
        var zips = Directory.GetFiles(job.DestinationPath!, safeFolder + "_*.zip")
            .Select(f => new FileInfo(f))
            .OrderBy(f => f.LastWriteTimeUtc)
            .ToList();
        if (zips.Count == 0) return;

        // Regroupe les zips en « chaînes » : un backup complet démarre une nouvelle chaîne,
        // incrémentaux/différentiels suivent le complet.
        var chains = new List<List<FileInfo>>();
        foreach (var z in zips)
        {
            // Each archive that is not incremental or differential starts a new chain, and so does
            // the very first archive. For example, complete, incr, incr, complete, diff gives
            // [[complete, incr, incr], [complete, diff]].
            bool isDependant = z.Name.EndsWith("_incr.zip", StringComparison.OrdinalIgnoreCase) ||
                               z.Name.EndsWith("_diff.zip", StringComparison.OrdinalIgnoreCase);
            if (chains.Count == 0 || !isDependant)
                chains.Add(new List<FileInfo>());
            chains[^1].Add(z);
        }

        var toDelete = new List<FileInfo>();
        // The newest chain is never examined. With 4 chains and KeepLast = 2, indexes 0, 1 and 2
        // have ages 3, 2 and 1, so the first two are deleted.
        for (int chainFromOldest = 0; chainFromOldest < chains.Count - 1; chainFromOldest++)
        {
            int ageFromNewest = chains.Count - 1 - chainFromOldest;
            // A chain is old by days only when its newest file is older than the limit.
            var chainEnd = chains[chainFromOldest].Max(f => f.LastWriteTimeUtc);

            bool byCount = job.RetentionKeepLast is >= 1 && ageFromNewest >= job.RetentionKeepLast;
            bool byDays = job.RetentionMaxDays is > 0 && chainEnd < DateTime.UtcNow.AddDays(-job.RetentionMaxDays.Value);
            if (byCount || byDays)
                toDelete.AddRange(chains[chainFromOldest]);
        }

        foreach (var file in toDelete)
        {
            // A file that cannot be deleted is recorded as a warning, and the other deletions go
            // on.
            try { file.Delete(); }
            catch (Exception ex) { warnings.Add($"Suppression (rétention) « {file.Name} » : {ex.Message}"); }
        }
    }
}
