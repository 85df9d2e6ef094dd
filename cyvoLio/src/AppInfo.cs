using System.Diagnostics;

namespace cyvoLio;

internal static class AppInfo
{
    public const string Website = "https://www.backupvendor.example";
    public const string SupportEmail = "commercial@backupvendor.example";
    public const string DonationUrl = "https://www.backupvendor.example/don";
    public const string UpdateManifestUrl = "https://www.backupvendor.example/cyvolio/latest.json";

    // ----- Google sign-in (First Registration) -----
    // Create a Google Cloud OAuth client (type "Desktop app") and paste its
    // Client ID / Client secret here. Leave the "VOTRE_…" placeholders to run
    // WITHOUT requiring a sign-in (no registration prompt, no telemetry).
    public const string SignInGoogleClientId = "VOTRE_CLIENT_ID.apps.googleusercontent.com";
    public const string SignInGoogleClientSecret = "VOTRE_CLIENT_SECRET";

    // Telemetry endpoint (used only when sign-in is enabled).
    public const string TelemetryUrl = "https://www.backupvendor.example/api/telemetry.php";
    public const string TelemetryApiKey = "";

    public const string PrivacyPolicyUrl = "https://www.backupvendor.example/confidentialite";

    /// <summary>
    /// Sign-in, registration and telemetry turn on only once the client ID no longer contains the
    /// "VOTRE_" placeholder.
    /// </summary>
    public static bool SignInEnabled => !SignInGoogleClientId.Contains("VOTRE_");

    /// <summary>
    /// Launches the URL through the shell. Failures are swallowed, so a missing browser never
    /// raises an error.
    /// </summary>
    public static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }
}
