/*
 * Runs one service verb inside the elevated process, shows the resulting message with an icon
 * matching success, and returns it as the process exit code.
 */
using System.Windows;
using cyvoLio.Core.Service;

namespace cyvoLio;

/// <summary>Handles --install-service / --uninstall-service / --start-service / --stop-service (run elevated).</summary>
internal static class ServiceCommandHandler
{
    public static int Handle(string verb)
    {
        (bool ok, string msg) = verb switch
        {
            "--install-service" => ServiceControl.Install(),
            "--uninstall-service" => ServiceControl.Uninstall(),
            "--start-service" => ServiceControl.Start(),
            "--stop-service" => ServiceControl.Stop(),
            _ => (false, "Commande inconnue : " + verb),
        };
        MessageBox.Show(msg, "cyvoLio — Service", MessageBoxButton.OK,
            ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        // An unknown verb takes the failure path: warning icon and exit code 1.
        return ok ? 0 : 1;
    }
}
