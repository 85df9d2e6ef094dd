using System.Net.Http;
using System.Text.Json;

namespace cyvoLio.Core.Update;

/// <summary>
/// Self-hosted update check: GETs a JSON manifest and compares its version with the running build.
/// The manifest is a JSON object with "version", and optionally "url"/"notes".
/// </summary>
public static class UpdateChecker
{
    /// <summary>
    /// Never throws: network errors, timeouts and cancellation all return an UpdateInfo with Error
    /// set.
    /// </summary>
    public static async Task<UpdateInfo> CheckAsync(string manifestUrl, Version current, CancellationToken ct = default)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("CyvoLio-Updater");
            var json = await http.GetStringAsync(manifestUrl, ct);
            return Evaluate(json, current);
        }
        catch (Exception ex)
        {
            return new UpdateInfo { CurrentVersion = Normalize(current).ToString(), Error = ex.Message };
        }
    }

    public static UpdateInfo Evaluate(string json, Version current)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A "version" that is not a JSON string throws here and comes back through the catch
            // as Error.
            var latest = root.TryGetProperty("version", out var v) ? v.GetString() : null;
            if (string.IsNullOrWhiteSpace(latest))
                return new UpdateInfo { CurrentVersion = Normalize(current).ToString(), Error = "Champ « version » absent du manifeste." };

            var latestVersion = Normalize(latest);
            // A two-part current Version reports Build as -1; it is clamped to 0, so 1.2 compares
            // equal to a manifest "1.2.0".
            var currentVersion = Normalize(current);

            // LatestVersion keeps the manifest text as written; CurrentVersion is the normalised
            // three-part form.
            return new UpdateInfo
            {
                UpdateAvailable = latestVersion > currentVersion,
                CurrentVersion = currentVersion.ToString(),
                LatestVersion = latest,
                DownloadUrl = root.TryGetProperty("url", out var u) ? u.GetString() : null,
                Notes = root.TryGetProperty("notes", out var n) ? n.GetString() : null,
            };
        }
        catch (Exception ex)
        {
            return new UpdateInfo { CurrentVersion = Normalize(current).ToString(), Error = ex.Message };
        }
    }

    /// Normalises any .NET version to Major.Minor.Build (3 parts, e.g. "0.1.0"),
    /// so it compares with the manifest's versions.
    private static Version Normalize(Version v) =>
        new(v.Major, Math.Max(0, v.Minor), Math.Max(0, v.Build));

    /// Parses "Major.Minor.Build" (or a .NET version string) tolerantly.
    private static Version Normalize(string s)
    {
        var parts = s.Trim().Split('.');
        // Missing or non-numeric parts become 0, e.g. "2.0-beta" parses as 2.0.0.
        int Get(int i) => parts.Length > i && int.TryParse(parts[i], out var n) ? n : 0;
        return new Version(Get(0), Get(1), Get(2));
    }
}
