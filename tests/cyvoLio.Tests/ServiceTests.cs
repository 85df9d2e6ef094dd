/*
 * Exercises the service's two entry points against the test database: RunOnce.Execute for a single
 * pass, and BackupSchedulerWorker as a hosted loop. Both are checked through the runs they record,
 * each marked as triggered by Service.
 */
using cyvoLio.Core.Models;
using cyvoLio.Service;
using Microsoft.Extensions.Logging.Abstractions;

namespace cyvoLio.Tests;

public class ServiceTests : TestEnv
{
    [Fact]
    public void RunOnce_ById_UnknownId_AndDueJobsOnly()
    {
        // Console output is captured so the printed messages can be asserted; it stays redirected
        // for the rest of the test.
        var output = new StringWriter();
        Console.SetOut(output);
        // With no job stored, a pass with no ID finds nothing to run and still returns 0.
        Assert.Equal(0, RunOnce.Execute(null));
        Assert.Contains("Aucune tâche à exécuter.", output.ToString());

        Source("a.txt");
        var manual = AddJob();
        var due = AddJob(j => { j.Name = "due"; j.ScheduleType = ScheduleType.Interval; });
        // Run by ID, this disabled job still runs and fails on its missing source, returning 1.
        var broken = AddJob(j => { j.SourcePath = Path.Combine(Root, "nowhere"); j.Enabled = false; });

        Assert.Equal(0, RunOnce.Execute(manual.Id));
        Assert.Contains("OK : ", output.ToString());
        // An unknown ID returns 2 and records no run.
        Assert.Equal(2, RunOnce.Execute(9999));
        Assert.Equal(1, RunOnce.Execute(broken.Id));
        Assert.Equal(0, RunOnce.Execute(null));

        var runs = Runs.GetRecent();
        // History is newest first: the final pass ran only the interval job, since the manual ones
        // aren't due.
        Assert.Equal([due.Id, broken.Id, manual.Id], runs.Select(r => r.BackupJobId));
        Assert.All(runs, r => Assert.Equal("Service", r.TriggeredBy));
    }

    [Fact]
    public async Task Worker_RunsADueJob_AsService()
    {
        Source("a.txt");
        var job = AddJob(j => j.ScheduleType = ScheduleType.Interval);
        var worker = new BackupSchedulerWorker(NullLogger<BackupSchedulerWorker>.Instance);

        await worker.StartAsync(CancellationToken.None);
        // Waits up to ten seconds for the run to finish before stopping the worker.
        var run = await WaitForRun(job.Id, TimeSpan.FromSeconds(10));
        await worker.StopAsync(CancellationToken.None);

        Assert.Equal((BackupStatus.Success, "Service"), (run!.Status, run.TriggeredBy));
        Assert.True(File.Exists(run.ZipPath));
    }
}
