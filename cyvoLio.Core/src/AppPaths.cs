/*
 * Resolves where the app keeps its data: a non-blank environment variable wins, otherwise a
 * cyvoLio folder under the machine-wide application data folder. The database file and logs folder
 * are recomputed from it on every access, and EnsureDirectories creates both folders.
 */
namespace cyvoLio.Core;

public static class AppPaths
{
    public const string AppFolderName = "cyvoLio";
    public const string DataDirEnvVar = "CYVOLIO_DATA_DIR";

    /// Data directory. Overridable through an environment variable so a machine can rehome it.
    public static string DataDirectory
    {
        get
        {
            var env = Environment.GetEnvironmentVariable(DataDirEnvVar);
            // A variable holding only whitespace is ignored, so it falls back to the default
            // folder.
            if (!string.IsNullOrWhiteSpace(env))
                return env;
            var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(common, AppFolderName);
        }
    }

    public static string DatabasePath => Path.Combine(DataDirectory, "cyvoLio.db");
    public static string LogsDirectory => Path.Combine(DataDirectory, "logs");

    public static void EnsureDirectories()
    {
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(LogsDirectory);
    }
}
