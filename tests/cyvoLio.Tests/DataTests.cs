/*
 * Checks the SQLite-backed stores and settings helpers against a fresh per-test database: job
 * round trips and cascading deletes, upgrade of an older table layout, Google Drive client
 * configuration and token state, and registration. Most assertions read values back through a new
 * repository or static helper, so they test what was stored rather than objects held in memory.
 */
using cyvoLio.Core;
using cyvoLio.Core.Backup;
using cyvoLio.Core.Data;
using cyvoLio.Core.GoogleDrive;
using cyvoLio.Core.Identity;
using cyvoLio.Core.Models;
using cyvoLio.Core.Security;
using Google.Apis.Auth.OAuth2.Responses;
using Microsoft.Data.Sqlite;

namespace cyvoLio.Tests;

public class DataTests : TestEnv
{
    [Fact]
    public void JobRepository_RoundTrips_UpdateReplacesExclusions_DeleteRemovesRunsAndManifests()
    {
        var job = AddJob(j =>
        {
            j.ScheduleType = ScheduleType.Weekly;
            j.DaysOfWeek = DaysOfWeekMask.Monday | DaysOfWeekMask.Friday;
            j.TimeOfDay = new(21, 30);
            j.BackupMode = BackupMode.Differential;
            j.RetentionKeepLast = 3;
            // The padded glob and the second exclusion's unset match type set up the read-back
            // check: the stored pattern comes back trimmed and the default match type reads as
            // FolderName.
            j.Exclusions = [new() { Pattern = " *.tmp ", MatchType = ExclusionMatchType.Glob }, new() { Pattern = "bin" }];
        });

        var read = Jobs.GetById(job.Id)!;
        // ForceFullEveryDays was never set, so it must read back as null.
        Assert.Equal((ScheduleType.Weekly, DaysOfWeekMask.Monday | DaysOfWeekMask.Friday, new TimeOnly(21, 30), BackupMode.Differential, (int?)3, (int?)null),
            (read.ScheduleType, read.DaysOfWeek, read.TimeOfDay, read.BackupMode, read.RetentionKeepLast, read.ForceFullEveryDays));
        Assert.Equal(["*.tmp [Glob]", "bin [FolderName]"], read.Exclusions.Select(e => $"{e.Pattern} [{e.MatchType}]"));

        // Update replaces the whole exclusion list instead of appending to it.
        read.Exclusions = [new() { Pattern = "obj", MatchType = ExclusionMatchType.RelativePath }];
        Jobs.Update(read);
        Assert.Equal("obj [RelativePath]", Assert.Single(Jobs.GetAll()).Exclusions.Select(e => $"{e.Pattern} [{e.MatchType}]").Single());

        // A run and a manifest are created so the delete can be seen removing them along with the
        // job.
        Runs.StartRun(job.Id, "Manual");
        new ManifestRepository().Save(job.Id, ManifestRepository.KindLast, new FileManifest());
        Jobs.Delete(job.Id);
        Assert.Empty(Jobs.GetAll());
        Assert.Empty(Runs.GetRecent());
        Assert.Null(new ManifestRepository().Get(job.Id, ManifestRepository.KindLast));
    }

    [Fact]
    public void EnsureCreated_MigratesAnOldBackupJobsTable()
    {
        // Points the data folder at a new location so the old-layout table can be created before
        // the app's own schema exists there.
        Environment.SetEnvironmentVariable(AppPaths.DataDirEnvVar, Path.Combine(Root, "old"));
        AppPaths.EnsureDirectories();
        using (var conn = Database.OpenConnection())
        using (var cmd = conn.CreateCommand())
        {
            // The old table has no columns for backup mode, default password or cloud upload, and
            // holds one row.
            cmd.CommandText = @"
CREATE TABLE BackupJobs (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL, SourcePath TEXT NOT NULL,
 DestinationPath TEXT NOT NULL, Enabled INTEGER NOT NULL DEFAULT 1, UsePassword INTEGER NOT NULL DEFAULT 0,
 EncryptedPassword TEXT NULL, EncryptionMethod TEXT NOT NULL DEFAULT 'Aes256', CompressionLevel INTEGER NOT NULL DEFAULT 6,
 ScheduleType TEXT NOT NULL DEFAULT 'Daily', IntervalMinutes INTEGER NOT NULL DEFAULT 60, TimeOfDay TEXT NOT NULL DEFAULT '02:00',
 DaysOfWeek INTEGER NOT NULL DEFAULT 127, DayOfMonth INTEGER NOT NULL DEFAULT 1, RetentionKeepLast INTEGER NULL,
 RetentionMaxDays INTEGER NULL, CreatedAt TEXT NOT NULL, UpdatedAt TEXT NOT NULL);
INSERT INTO BackupJobs (Name,SourcePath,DestinationPath,CreatedAt,UpdatedAt) VALUES ('ancien','/a','/b','2025-01-01T00:00:00.0000000Z','2025-01-01T00:00:00.0000000Z');";
            cmd.ExecuteNonQuery();
        }

        // Upgrading the existing table must keep the row and give the new columns their defaults:
        // Full mode, no default password, no Nextcloud upload.
        Database.EnsureCreated();

        var job = Assert.Single(Jobs.GetAll());
        Assert.Equal(("ancien", BackupMode.Full, false, false), (job.Name, job.BackupMode, job.UseDefaultPassword, job.UploadToNextcloud));
        // Writing the Nextcloud columns on the upgraded row and reading them back shows they exist
        // and round-trip.
        job.UploadToNextcloud = true;
        job.NextcloudFolderPath = "Sauvegardes";
        Jobs.Update(job);
        Assert.Equal("Sauvegardes", Jobs.GetById(job.Id)!.NextcloudFolderPath);
    }

    [Fact]
    public async Task GoogleDrive_ClientConfig_Connection_AndUploadWithoutConnection()
    {
        GoogleDriveBackup.SaveClientConfig("id", "secret");
        // The second save trims the client ID, while its empty secret leaves the earlier one,
        // which is stored encrypted in settings.
        GoogleDriveBackup.SaveClientConfig(" id2 ", "");
        Assert.Equal("id2", GoogleDriveBackup.GetClientId());
        Assert.True(PasswordProtector.TryDecrypt(new SettingsRepository().Get(GoogleDriveBackup.KeyClientSecret), out var secret));
        Assert.Equal("secret", secret);

        Assert.False(GoogleDriveBackup.IsConnected());
        // Storing a token through SqliteDataStore is enough for IsConnected to report true, and
        // Disconnect clears it again.
        await new SqliteDataStore().StoreAsync("user", new TokenResponse { AccessToken = "a", RefreshToken = "r" });
        Assert.True(GoogleDriveBackup.IsConnected());
        GoogleDriveBackup.Disconnect();
        Assert.False(GoogleDriveBackup.IsConnected());

        Source("a.txt");
        // Asking for a Drive upload while disconnected fails the run, yet the zip written before
        // the upload stays on disk.
        var run = new BackupRunner().Run(AddJob(j => j.UploadToGoogleDrive = true), "Manual");
        Assert.Equal(BackupStatus.Failed, run.Status);
        Assert.Contains("Google Drive n'est pas connecté", run.ErrorMessage);
        Assert.True(File.Exists(run.ZipPath));
    }

    [Fact]
    public void Registration_SaveThenClear()
    {
        Assert.False(Registration.IsRegistered());
        // A null name is read back as an empty string.
        Registration.Save("marie@example.test", null);
        Assert.True(Registration.IsRegistered());
        Assert.Equal(("marie@example.test", ""), (Registration.Email, Registration.Name));
        Registration.Clear();
        Assert.False(Registration.IsRegistered());
    }
}
