using System.Diagnostics;
using System.ServiceProcess;

namespace cyvoLio.Core.Service;

/// <summary>
/// Installs / removes / queries the Windows service <c>CyvoLioService</c>.
/// All major operations happen through this class; the GUI never calls <c>sc.exe</c>
/// directly.
/// </summary>
public static class ServiceControl
{
    public const string ServiceName = "CyvoLioService";
    public const string DisplayName = "Syvetor Save — Sauvegarde automatique";
    public const string Description = "Exécute les sauvegardes planifiées de Syvetor Save.";
    public const string ServiceExeName = "cyvoLio.Service.exe";

    /// <summary>
    /// <c>True</c> when the service exists on the machine (whatever its state).
    /// </summary>
    public static bool IsInstalled() => QueryStatus().HasValue;

    /// <summary>
    /// Current service state, or <c>null</c> when it isn't installed.
    /// </summary>
    public static ServiceControllerStatus? QueryStatus()
    {
        try
        {
            using var controller = new ServiceController(ServiceName);
            return controller.Status;
        }
        catch
        {
            return null; // the service isn't installed (or is inaccessible)
        }
    }

    /// <summary>
    /// Readable French label from a state (or "Not installed").
    /// </summary>
    public static string StatusText()
    {
        var status = QueryStatus();
        if (status is null) return "Non installé";
        return status switch
        {
            ServiceControllerStatus.Running => "En cours d'exécution",
            ServiceControllerStatus.Stopped => "Arrêté",
            ServiceControllerStatus.StartPending => "Démarrage…",
            ServiceControllerStatus.StopPending => "Arrêt…",
            ServiceControllerStatus.Paused => "En pause",
            _ => status.Value.ToString(),
        };
    }

    /// <summary>
    /// Location of <c>cyvoLio.Service.exe</c>: first alongside this assembly,
    /// otherwise the newest one found in a sibling project's build output (dev scenario:
    /// the GUI lives under src\cyvoLio.Ui\bin\, the service under
    /// src\cyvoLio.Service\bin\).
    /// </summary>
    public static string? GetServiceExePath()
    {
        var baseDir = AppContext.BaseDirectory;
        var candidate = Path.Combine(baseDir, ServiceExeName);
        if (File.Exists(candidate))
            return candidate;

        var dir = new DirectoryInfo(baseDir);
        for (int i = 0; i < 7 && dir is not null; i++, dir = dir.Parent)
        {
            var root = Path.Combine(dir.FullName, "cyvoLio.Service", "bin");
            if (!Directory.Exists(root)) continue;
            var found = Directory.GetFiles(root, ServiceExeName, SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
            if (found is not null)
                return found;
        }
        return null;
    }

    /// <summary>
    /// Installs the Windows service (auto-start). Requires elevation.
    /// Also grants the local <c>Users</c> group modify access on the data folder (<c>%ProgramData%\cyvoLio</c>)
    /// so the running GUI can write the settings/database.
    /// </summary>
    /// <returns><c>(ok, message)</c>.</returns>
    public static (bool ok, string message) Install()
    {
        var exePath = GetServiceExePath();
        if (exePath is null)
            return (false, $"Exécutable du service introuvable ({ServiceExeName}). Compilez d'abord le projet cyvoLio.Service.");

        AppPaths.EnsureDirectories();
        GrantUsersAccess(AppPaths.DataDirectory);

        // Quoted, so that a path with spaces names this executable only.
        var create = RunSc("create", ServiceName, "binPath=", $"\"{exePath}\"", "start=", "auto", "DisplayName=", DisplayName);
        if (!create.ok)
            return (false, $"Échec de la création du service :\n{create.output}");

        RunSc("description", ServiceName, Description);

        var start = Start();
        return (true, $"Service installé." + (start.ok ? " Démarré." : $" Démarrage manuel requis : {start.message}"));
    }

    /// <summary>
    /// Stops (if running) and removes the Windows service. Requires elevation.
    /// </summary>
    public static (bool ok, string message) Uninstall()
    {
        Stop(); // no-op when already stopped / not installed

        var delete = RunSc("delete", ServiceName);
        if (!delete.ok)
            return (false, $"Échec de la désinstallation :\n{delete.output}");

        return (true, "Service désinstallé.");
    }

    /// <summary>
    /// Starts the service (waits up to 20 s for the <c>Running</c> state).
    /// </summary>
    public static (bool ok, string message) Start()
    {
        try
        {
            using var controller = new ServiceController(ServiceName);
            if (controller.Status is ServiceControllerStatus.Running or ServiceControllerStatus.StartPending)
                return (true, "Déjà démarré.");

            controller.Start();
            controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
            return (true, "Service démarré.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Stops the service (waits up to 20 s for the <c>Stopped</c> state).
    /// </summary>
    public static (bool ok, string message) Stop()
    {
        try
        {
            using var controller = new ServiceController(ServiceName);
            if (controller.Status is ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending)
                return (true, "Déjà arrêté.");

            controller.Stop();
            controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
            return (true, "Service arrêté.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// Runs <c>sc.exe</c>; returns (success, combined stdout+stderr).
    private static (bool ok, string output) RunSc(params string[] args) => RunProcess("sc.exe", args);

    /// Best-effort: recursively grants modify access to the local Users group through its SID
    /// S-1-5-32-545 (independent of the Windows language). Failure is ignored.
    private static void GrantUsersAccess(string dir)
    {
        try
        {
            RunProcess("icacls.exe", [dir, "/grant", "*S-1-5-32-545:(OI)(CI)M", "/T", "/C", "/Q"]);
        }
        catch { /* best-effort */ }
    }

    private static (bool ok, string output) RunProcess(string exe, string[] args)
    {
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var stdout = p.StandardOutput.ReadToEnd();
        var stderr = p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode == 0, (stdout + stderr).Trim());
    }
}
