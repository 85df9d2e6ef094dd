/*
 * Tests the editor and main view models without a window, by doing what the window code does after
 * each dialog: build a job from JobEditorViewModel, store it through MainViewModel's repository
 * and reload the list. Checks cover the editor's validation and exclusion helpers, password
 * handling for new and existing jobs, cloud status text, manual runs in history and the poll
 * interval the scheduler worker reads.
 */
using cyvoLio.Core.Data;
using cyvoLio.Core.GoogleDrive;
using cyvoLio.Core.Models;
using cyvoLio.Core.Nextcloud;
using cyvoLio.Service;
using cyvoLio.ViewModels;
using Microsoft.Extensions.Logging.Abstractions;

namespace cyvoLio.Tests;

public class ViewModelTests : TestEnv
{
    private readonly MainViewModel _main = new();

    /// <summary>What AddJob_Click and EditSelected do once the editor returns OK.</summary>
    private BackupJob Edit(BackupJob? existing, string password, Action<JobEditorViewModel> fill)
    {
        var editor = new JobEditorViewModel(existing);
        fill(editor);
        // Validate must pass before BuildJob, and both receive the same password box value.
        Assert.True(editor.Validate(password, out var error), error);
        var job = editor.BuildJob(password);
        // An existing job is updated, a new one inserted, then LoadJobs refreshes _main.Jobs.
        if (existing is null) _main.JobsRepo.Insert(job); else _main.JobsRepo.Update(job);
        _main.LoadJobs();
        return job;
    }

    [Fact]
    public void NewJob_FromTheEditor_IsListedWithItsNameAndExclusions()
    {
        var src = Source("a.txt", "cache/b.txt");
        _main.LoadAll();
        // With nothing saved, the poll interval reads as 30 seconds.
        Assert.Equal(30, _main.PollSeconds);

        Edit(null, "", e =>
        {
            e.SourcePath = src;
            e.DestinationPath = Dest;
            Assert.Null(e.TryAddExclusionFromFolder(Path.Combine(src, "cache")));
            // A blank pattern is ignored; the following *.tmp is added and the box cleared.
            e.NewPattern = "   ";
            e.AddExclusion();
            e.NewPattern = "*.tmp";
            e.NewMatchType = ExclusionMatchType.Glob;
            e.AddExclusion();
        });

        var job = Assert.Single(_main.Jobs);
        Assert.Equal(("src", src, false), (job.Name, job.SourcePath, job.UsePassword));
        // Display joins the pattern, two spaces and the match type's label; the cache folder
        // became a relative-path exclusion.
        Assert.Equal(["cache  [Chemin relatif]", "*.tmp  [Motif (glob)]"], job.Exclusions.Select(x => x.Display));
    }

    [Fact]
    public void Editor_RefusesWhatItCannotSave()
    {
        var src = Source("a.txt", "sub/b.txt");
        var editor = new JobEditorViewModel(null);

        Assert.False(editor.Validate("", out var error));
        Assert.Equal("Choisissez le dossier source.", error);
        // An exclusion picked as a folder needs a source first, since its path is made relative to
        // the source.
        Assert.Equal("Choisissez d'abord le dossier source.", editor.TryAddExclusionFromFolder(src));
        editor.SourcePath = Path.Combine(Root, "nowhere");
        Assert.False(editor.Validate("", out error));
        Assert.StartsWith("Le dossier source « ", error);
        editor.SourcePath = src;
        Assert.False(editor.Validate("", out error));
        Assert.Equal("Choisissez le dossier de destination.", error);

        // Root lies above the source and src is the source itself, so both are refused; sub is
        // accepted once, and the second try is refused as a duplicate, leaving one exclusion.
        Assert.NotNull(editor.TryAddExclusionFromFolder(Root));
        Assert.NotNull(editor.TryAddExclusionFromFolder(src));
        Assert.Null(editor.TryAddExclusionFromFolder(Path.Combine(src, "sub")));
        Assert.Equal("« sub » est déjà exclu.", editor.TryAddExclusionFromFolder(Path.Combine(src, "sub")));
        Assert.Single(editor.Exclusions);
    }

    [Fact]
    public void Passwords_TypedIsTheJobsOwn_EmptyKeepsIt_NewJobTakesTheDefault()
    {
        var src = Source("a.txt");
        var own = Edit(null, "s3cret", e => { e.SourcePath = src; e.DestinationPath = Dest; });
        // Runs the engine directly on the stored job to show the typed password encrypts the
        // archive.
        var zip = new Core.Backup.BackupEngine().Run(_main.JobsRepo.GetById(own.Id)!).ZipPath;
        Assert.Equal("a.txt", Read(zip, "src/a.txt", "s3cret"));

        // Editing with an empty password box keeps the job's own encrypted password unchanged.
        var kept = Edit(_main.JobsRepo.GetById(own.Id), "", e => e.DestinationPath = Path.Combine(Root, "other"));
        Assert.Equal((true, false, own.EncryptedPassword), (kept.UsePassword, kept.UseDefaultPassword, kept.EncryptedPassword));

        _main.SaveDefaultPassword("défaut");
        // A new MainViewModel reads the default password back from settings, not from the instance
        // that saved it.
        Assert.Equal("défaut", new MainViewModel().GetDefaultPasswordPlain());
        var byDefault = Edit(null, "", e => { e.SourcePath = src; e.DestinationPath = Dest; });
        Assert.Equal((true, true), (byDefault.UsePassword, byDefault.UseDefaultPassword));
        // Saving an empty default password removes it.
        _main.SaveDefaultPassword("");
        Assert.False(new SettingsRepository().HasDefaultPassword());
    }

    [Fact]
    public void CloudStatus_FollowsTheStoredConfiguration()
    {
        _main.RefreshCloudStatus();
        // Before any configuration both services report as unconfigured; after saving, Drive is
        // configured but not connected, and Nextcloud names the user and the URL without its
        // trailing slash.
        Assert.Equal(("Non configuré (ID client et secret requis).", "Non configuré."), (_main.GoogleDriveStatus, _main.NextcloudStatus));

        GoogleDriveBackup.SaveClientConfig("id", "secret");
        NextcloudBackup.SaveConfig("http://127.0.0.1:8080/", "alice", "pw", false);
        _main.RefreshCloudStatus();
        Assert.Equal(("Non connecté.", "Configuré : alice sur http://127.0.0.1:8080"), (_main.GoogleDriveStatus, _main.NextcloudStatus));
    }

    [Fact]
    public async Task RunJobAsync_RecordsAManualRun_InHistory()
    {
        Source("a.txt");
        var job = AddJob();

        await _main.RunJobAsync(job);

        // History already holds the manual run once RunJobAsync completes.
        var run = Assert.Single(_main.History);
        Assert.Equal((BackupStatus.Success, "Manual", "src"), (run.Status, run.TriggeredBy, run.JobName));
    }

    [Fact]
    public async Task SavePollSeconds_IsWhatTheWorkerWaits()
    {
        _main.PollSeconds = 5;
        _main.SavePollSeconds();
        Source("a.txt");
        var worker = new BackupSchedulerWorker(NullLogger<BackupSchedulerWorker>.Instance);

        await worker.StartAsync(CancellationToken.None);
        await Task.Delay(500);
        // Due only after the first poll: the second one comes 5 s later (30 s with no setting).
        var job = AddJob(j => j.ScheduleType = ScheduleType.Interval);
        // Ten seconds leaves room for the 5 s poll but not the 30 s one, so success shows the
        // saved setting was used.
        var run = await WaitForRun(job.Id, TimeSpan.FromSeconds(10));
        await worker.StopAsync(CancellationToken.None);

        Assert.Equal(BackupStatus.Success, run?.Status);
    }
}
