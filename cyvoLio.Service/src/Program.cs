/*
 * Prepares the app directories and database, then either runs one synchronous backup pass and
 * returns its exit code when the first argument is --run-once, or hosts the backup scheduler as a
 * Windows service that logs to a file.
 */
using cyvoLio.Core;
using cyvoLio.Core.Data;
using cyvoLio.Core.Service;
using cyvoLio.Service;
using Microsoft.Extensions.Hosting.WindowsServices;

AppPaths.EnsureDirectories();
Database.EnsureCreated();

// Mode interactif : --run-once [id] — sauvegarde immédiate puis fin (sans boucle de planification)
if (args.Length >= 1 && args[0].Equals("--run-once", StringComparison.OrdinalIgnoreCase))
{
    // A missing or non-numeric id gives null, so every enabled job that is due gets considered.
    long? only = args.Length >= 2 && long.TryParse(args[1], out var id) ? id : null;
    return RunOnce.Execute(only);
}

var builder = Host.CreateApplicationBuilder(args);

builder.Services.AddWindowsService(options =>
{
    options.ServiceName = ServiceControl.ServiceName;
});

builder.Logging.AddProvider(new FileLoggerProvider(Path.Combine(AppPaths.LogsDirectory, "service.log")));

builder.Services.AddHostedService<BackupSchedulerWorker>();

var host = builder.Build();
host.Run();
return 0;
