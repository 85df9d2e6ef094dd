/*
 * Starts a local WebDAV server process for each test, points the Nextcloud settings at it, and
 * checks connection testing, upload of a backup zip into a nested folder, and failure when no
 * Nextcloud settings exist. The server stores what it receives under Root/served, so uploads are
 * checked by comparing bytes on disk. The constructor waits for the port to answer before a test
 * runs, and Dispose kills the process before TestEnv deletes the folders.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using cyvoLio.Core.Backup;
using cyvoLio.Core.Models;
using cyvoLio.Core.Nextcloud;

namespace cyvoLio.Tests;

/// <summary>Runs against stubs/nextcloud/start.sh (rclone's WebDAV server) on a free local port.</summary>
public class NextcloudTests : TestEnv
{
    private readonly int _port;
    private readonly int _serverId;

    public NextcloudTests()
    {
        // Binding to port 0 lets the OS pick a free port, which is released right away so the
        // server can take it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Walks up from the test binaries to the folder holding the solution file, where the
        // server script lives.
        var repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "cyvoLio.sln"))) repo = Path.GetDirectoryName(repo)!;
        var start = new ProcessStartInfo("bash") { ArgumentList = { Path.Combine(repo, "stubs", "nextcloud", "start.sh"), $"{_port}", "alice", "pw", Served } };
        // Only the process ID is kept; the Process object is disposed at once and looked up again
        // in Dispose.
        using (var server = Process.Start(start)!) _serverId = server.Id;
        // Retries every 100 ms; once i reaches 100 the filter no longer matches and the
        // SocketException escapes, so about ten seconds is the limit.
        for (var i = 0; ; i++)
        {
            try { using var probe = new TcpClient("127.0.0.1", _port); break; }
            catch (SocketException) when (i < 100) { Thread.Sleep(100); }
        }
    }

    public override void Dispose()
    {
        // The server is killed and awaited before base.Dispose deletes Root, which holds the
        // served folder.
        using (var server = Process.GetProcessById(_serverId)) { server.Kill(); server.WaitForExit(); }
        base.Dispose();
    }

    private string Served => Path.Combine(Root, "served");

    [Fact]
    public async Task TestConnection_PassesWithThePassword_ThrowsTheStatusWithoutIt()
    {
        NextcloudBackup.SaveConfig($"http://127.0.0.1:{_port}/", "alice", "pw", false);
        await NextcloudBackup.TestConnectionAsync();

        // This URL lacks the trailing slash of the first, and the wrong password must surface as
        // the server's 401 status.
        NextcloudBackup.SaveConfig($"http://127.0.0.1:{_port}", "alice", "faux", false);
        var ex = await Assert.ThrowsAsync<Exception>(() => NextcloudBackup.TestConnectionAsync());
        Assert.StartsWith("Réponse du serveur : 401", ex.Message);
    }

    [Fact]
    public void Backup_UploadsTheZip_IntoItsFolder()
    {
        Source("a.txt");
        NextcloudBackup.SaveConfig($"http://127.0.0.1:{_port}", "alice", "pw", false);
        var job = AddJob(j => { j.UploadToNextcloud = true; j.NextcloudFolderPath = "Sauvegardes/Compta"; });

        var run = new BackupRunner().Run(job, "Manual");

        Assert.Equal(BackupStatus.Success, run.Status);
        // The nested folder path maps to nested directories in the served folder.
        var uploaded = Path.Combine(Served, "Sauvegardes", "Compta", Path.GetFileName(run.ZipPath!));
        Assert.Equal(File.ReadAllBytes(run.ZipPath!), File.ReadAllBytes(uploaded));
    }

    [Fact]
    public void Backup_WithoutNextcloudConfigured_FailsAndKeepsTheZip()
    {
        Source("a.txt");
        var run = new BackupRunner().Run(AddJob(j => j.UploadToNextcloud = true), "Manual");

        Assert.Equal(BackupStatus.Failed, run.Status);
        Assert.Contains("Nextcloud n'est pas configuré", run.ErrorMessage);
        Assert.True(File.Exists(run.ZipPath));
    }
}
