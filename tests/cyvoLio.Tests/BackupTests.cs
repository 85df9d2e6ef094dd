/*
 * Drives BackupRunner end to end on real folders built by TestEnv, then opens the resulting zips
 * with SharpZipLib to check entry names, compression and encryption, and reads run and manifest
 * records back through the repositories. Each test builds its source tree, stores a job the way
 * the app does, runs it one or more times, and checks the returned run, the files left in the
 * destination and the recorded history. Later runs in a test depend on earlier ones, since
 * incremental, differential and retention behaviour all compare against what previous runs left
 * behind.
 */
using cyvoLio.Core.Backup;
using cyvoLio.Core.Data;
using cyvoLio.Core.Models;
using cyvoLio.Core.Security;
using ICSharpCode.SharpZipLib.Zip;

namespace cyvoLio.Tests;

public class BackupTests : TestEnv
{
    private readonly BackupRunner _runner = new();

    [Fact]
    public void FullBackup_HoldsFoldersAndFiles_LeavesOutEachExclusionKind_AtItsLevel()
    {
        // Six files spread over nested folders, so that each exclusion kind below has something to
        // remove at a different depth: node_modules by folder name, Projets/Temp by relative path,
        // and logs/deep/c.tmp by glob.
        Source("a.txt", "sub/b.txt", "node_modules/x.js", "Projets/Temp/t.txt", "Projets/keep.txt", "logs/deep/c.tmp");
        // 20000 identical characters compress very well, so the size check further down can tell
        // whether level 0 really stored this file uncompressed.
        Write(Path.Combine(Root, "src", "big.txt"), new string('x', 20000));
        var job = AddJob(j =>
        {
            j.CompressionLevel = 0;
            j.Exclusions =
            [
                new() { Pattern = "node_modules", MatchType = ExclusionMatchType.FolderName },
                new() { Pattern = "Projets/Temp", MatchType = ExclusionMatchType.RelativePath },
                new() { Pattern = "**/*.tmp", MatchType = ExclusionMatchType.Glob },
            ];
        });

        // The job is read back from the repository rather than passed as built, so the run sees
        // the exclusions as they were stored.
        var run = _runner.Run(Jobs.GetById(job.Id)!, "Manual");

        Assert.Equal(BackupStatus.Success, run.Status);
        // The file name is the job name, a timestamp down to the second and the mode suffix, here
        // _complete for a full backup.
        Assert.Matches(@"src_\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d_complete\.zip$", run.ZipPath);
        // Directory entries are expected too, including logs/ and logs/deep/ whose only file was
        // excluded, while node_modules/ and Projets/Temp/ are absent altogether. The ordinal sort
        // followed by a stable OrderBy puts directories (ending in '/') before files, each group
        // in ordinal order, so the list compares as one fixed sequence.
        Assert.Equal(
            ["src/", "src/Projets/", "src/logs/", "src/logs/deep/", "src/sub/",
             "src/Projets/keep.txt", "src/a.txt", "src/big.txt", "src/sub/b.txt"],
            Entries(run.ZipPath!).Order(StringComparer.Ordinal).OrderBy(e => !e.EndsWith('/')));
        // With CompressionLevel 0 the stored size can't fall below the 20000 characters written.
        using (var z = new ZipFile(run.ZipPath))
            Assert.True(z.GetEntry("src/big.txt").CompressedSize >= 20000);
        // Exactly one history row; FileCount 4 counts only the files kept (a.txt, big.txt,
        // sub/b.txt, Projets/keep.txt), not the directories.
        var recorded = Assert.Single(Runs.GetRecent());
        Assert.Equal((BackupStatus.Success, "Manual", "src", 4), (recorded.Status, recorded.TriggeredBy, recorded.JobName, recorded.FileCount));
    }

    [Fact]
    public void Incremental_StoresOnlyChangesSinceLastRun_AndNoZipWithoutChange()
    {
        var src = Source("a.txt", "b.txt");
        // An incremental job's first run has nothing to compare with, so it produces a full
        // archive.
        var job = AddJob(j => j.BackupMode = BackupMode.Incremental);

        var first = _runner.Run(job, "Manual");
        Assert.EndsWith("_complete.zip", first.ZipPath);
        // Each run after a change is expected to hold only the file changed since the run just
        // before it, not since the full.
        Write(Path.Combine(src, "a.txt"), "changed");
        var second = _runner.Run(job, "Manual");
        Write(Path.Combine(src, "b.txt"), "changed too");
        var third = _runner.Run(job, "Manual");
        // The count taken before the fourth run shows that a run with no change adds no file to
        // the destination, while still reporting success.
        var files = Directory.GetFiles(Dest).Length;
        var fourth = _runner.Run(job, "Manual");
        Assert.Equal(files, Directory.GetFiles(Dest).Length);
        // A changed file that can't be opened is skipped, and still taken by the next run.
        Write(Path.Combine(src, "a.txt"), "locked");
        // FileShare.None keeps the changed a.txt from being opened during that run, which is
        // expected to name it in its error message.
        using (new FileStream(Path.Combine(src, "a.txt"), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Contains("Fichier ignoré « a.txt »", _runner.Run(job, "Manual").ErrorMessage);
        // The sixth run picks a.txt up again, which shows the skipped file wasn't recorded as
        // backed up.
        var sixth = _runner.Run(job, "Manual");

        Assert.EndsWith("_incr.zip", second.ZipPath);
        Assert.Equal(["src/a.txt"], Entries(second.ZipPath!));
        Assert.Equal(["src/b.txt"], Entries(third.ZipPath!));
        Assert.Equal(BackupStatus.Success, fourth.Status);
        Assert.StartsWith("Aucun changement", fourth.ErrorMessage);
        Assert.Equal(["src/a.txt"], Entries(sixth.ZipPath!));
    }

    [Fact]
    public void Differential_ComparesWithLastFull()
    {
        var src = Source("a.txt", "b.txt", "c.txt");
        var job = AddJob(j => j.BackupMode = BackupMode.Differential);

        // This first run is the full that every later differential compares with.
        _runner.Run(job, "Manual");
        Write(Path.Combine(src, "a.txt"), "changed");
        var first = _runner.Run(job, "Manual");
        Write(Path.Combine(src, "b.txt"), "changed too");
        var second = _runner.Run(job, "Manual");

        Assert.EndsWith("_diff.zip", first.ZipPath);
        Assert.Equal(["src/a.txt"], Entries(first.ZipPath!));
        // b.txt joins a.txt rather than replacing it, because the comparison stays with the full
        // rather than the previous differential; Order() is applied since entry order isn't what
        // is checked.
        Assert.Equal(["src/a.txt", "src/b.txt"], Entries(second.ZipPath!).Order());
    }

    [Fact]
    public void ForceFullEveryDays_TurnsAnIncrementalFull_OnceTheFullIsOldEnough()
    {
        var src = Source("a.txt");
        var job = AddJob(j => { j.BackupMode = BackupMode.Incremental; j.ForceFullEveryDays = 3; });
        _runner.Run(job, "Manual");
        var manifests = new ManifestRepository();
        var full = manifests.Get(job.Id, ManifestRepository.KindFull)!;
        // The full manifest's CreatedUtc is rewound directly in the store to age the full without
        // waiting: two days is under the three-day limit, so the next run stays incremental.
        full.CreatedUtc = DateTime.UtcNow.AddDays(-2);
        manifests.Save(job.Id, ManifestRepository.KindFull, full);
        Write(Path.Combine(src, "a.txt"), "changed");

        Assert.EndsWith("_incr.zip", _runner.Run(job, "Manual").ZipPath);

        // Same second as the first full: UniquePath adds "_1" after the suffix.
        full.CreatedUtc = DateTime.UtcNow.AddDays(-3);
        // Three days reaches the limit, so this run becomes a full again.
        manifests.Save(job.Id, ManifestRepository.KindFull, full);
        Write(Path.Combine(src, "a.txt"), "changed again");
        Assert.Contains("_complete", _runner.Run(job, "Manual").ZipPath);
    }

    [Fact]
    public void Retention_KeepsTheNewestChains_AndDropsChainsOlderThanMaxDays()
    {
        Source("a.txt");
        // Two archives named as an older chain and backdated ten days by their write time, past
        // the five-day limit.
        var old = new[] { "src_2020-01-01_00-00-00_complete.zip", "src_2020-01-02_00-00-00_incr.zip" }
            .Select(n => Path.Combine(Dest, n)).ToList();
        foreach (var f in old) { Write(f, ""); File.SetLastWriteTimeUtc(f, DateTime.UtcNow.AddDays(-10)); }
        var job = AddJob(j => j.RetentionMaxDays = 5);

        var aged = _runner.Run(job, "Manual");
        // Only the new archive remains, so the old full and its incremental were removed together.
        Assert.Equal(aged.ZipPath, Assert.Single(Directory.GetFiles(Dest)));

        // Switching to keep-last 2 with no age limit: after two more runs only those two archives
        // remain and the first run's archive is gone.
        job.RetentionMaxDays = null;
        job.RetentionKeepLast = 2;
        var second = _runner.Run(job, "Manual");
        var third = _runner.Run(job, "Manual");
        Assert.Equal(new[] { second.ZipPath, third.ZipPath }.Order(), Directory.GetFiles(Dest).Order());
    }

    [Fact]
    public void Password_Aes256WithOwnPassword_ZipCryptoWithDefaultOne()
    {
        Source("a.txt");
        // One job carries its own encrypted password with AES-256; the default password is set
        // before the second job, which relies on it with ZipCrypto.
        var own = AddJob(j => { j.UsePassword = true; j.EncryptionMethod = EncryptionMethod.Aes256; j.EncryptedPassword = PasswordProtector.Encrypt("s3cret"); });
        new SettingsRepository().SetEncryptedDefaultPassword(PasswordProtector.Encrypt("défaut"));
        var byDefault = AddJob(j => { j.UsePassword = true; j.UseDefaultPassword = true; j.EncryptionMethod = EncryptionMethod.ZipCrypto; });

        var aes = _runner.Run(Jobs.GetById(own.Id)!, "Manual").ZipPath!;
        var zipCrypto = _runner.Run(Jobs.GetById(byDefault.Id)!, "Manual").ZipPath!;

        Assert.Equal("a.txt", Read(aes, "src/a.txt", "s3cret"));
        // A wrong password and no password must both fail to read the AES entry.
        Assert.ThrowsAny<Exception>(() => Read(aes, "src/a.txt", "wrong"));
        Assert.ThrowsAny<Exception>(() => Read(aes, "src/a.txt"));
        Assert.Equal("a.txt", Read(zipCrypto, "src/a.txt", "défaut"));
        using var a = new ZipFile(aes);
        using var z = new ZipFile(zipCrypto);
        // AESKeySize tells the two methods apart: 256 for AES, 0 for ZipCrypto, although both
        // entries are encrypted.
        Assert.Equal((true, 256), (a.GetEntry("src/a.txt").IsCrypted, a.GetEntry("src/a.txt").AESKeySize));
        Assert.Equal((true, 0), (z.GetEntry("src/a.txt").IsCrypted, z.GetEntry("src/a.txt").AESKeySize));
    }

    [Fact]
    public void Failures_MissingDefaultPassword_MissingSource_AreRecordedFailed()
    {
        Source("a.txt");
        // No default password exists in this test's fresh data folder, so a job asking for it has
        // nothing to use.
        var noDefault = AddJob(j => { j.UsePassword = true; j.UseDefaultPassword = true; });
        var missing = AddJob(j => j.SourcePath = Path.Combine(Root, "nowhere"));

        var first = _runner.Run(noDefault, "Manual");
        var second = _runner.Run(missing, "Manual");

        Assert.Equal(BackupStatus.Failed, first.Status);
        Assert.StartsWith("Aucun mot de passe par défaut n'est défini", first.ErrorMessage);
        Assert.Equal(BackupStatus.Failed, second.Status);
        Assert.StartsWith("Dossier source introuvable", second.ErrorMessage);
        // Neither failure may leave an archive; the destination folder may not even exist.
        Assert.False(Directory.Exists(Dest) && Directory.GetFiles(Dest).Length > 0);
        // Both attempts are still recorded in history, each as Failed.
        Assert.All(Runs.GetRecent(), r => Assert.Equal(BackupStatus.Failed, r.Status));
    }
}
