/*
 * Starts the app in one of two modes. If the first argument begins with "--", it is a service
 * verb: it is handled and the process ends with its exit code. Otherwise the app prepares
 * directories and the database, and may show a first-run registration dialog. When sign-in is
 * enabled it sends a launch beacon, then opens the main window.
 */
using System.Reflection;
using System.Windows;
using cyvoLio.Core;
using cyvoLio.Core.Data;
using cyvoLio.Core.Identity;
using cyvoLio.Core.Service;
using cyvoLio.Views;

namespace cyvoLio;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Handle service management verbs
        if (e.Args.Length > 0 && e.Args[0].StartsWith("--", StringComparison.Ordinal))
        {
            int rc = ServiceCommandHandler.Handle(e.Args[0]);
            // The exit code (0 success, 1 failure) is what the elevated parent waits on. Returning
            // here stops the main window from opening.
            Shutdown(rc);
            return;
        }

        try
        {
            AppPaths.EnsureDirectories();
            Database.EnsureCreated();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Impossible d'initialiser la base de données :\n{ex.Message}",
                "cyvoLio", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        // First run: registration (only when a sign-in client is configured).
        if (AppInfo.SignInEnabled && !Registration.IsRegistered())
        {
            var first = new FirstRunWindow();
            // ShowDialog gives true only on confirmation. A null or false result ends the app.
            if (first.ShowDialog() != true)
            {
                Shutdown();
                return;
            }
        }

        // Telemetry: one launch beacon per run (fire-and-forget).
        if (AppInfo.SignInEnabled)
        {
            string ver = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
            Core.Telemetry.TelemetryClient.SendAsync(AppInfo.TelemetryUrl, "launch",
                Registration.Email ?? "", Registration.Name ?? "", ver, AppInfo.TelemetryApiKey);
        }

        var win = new MainWindow();
        win.Show();
    }
}
