using System.Net.Http;
using System.Text;
using System.Text.Json;
using cyvoLio.Core.Identity;

namespace cyvoLio.Core.Telemetry;

/// <summary>
/// Fire-and-forget telemetry pings to a register endpoint. Every call is OPTIONAL and silent:
/// failures never disturb the app.
/// </summary>
public static class TelemetryClient
{
    public static async Task SendAsync(string? url, string eventType, string? email,
        string? name, string version, string? apiKey = null, CancellationToken ct = default)
    {
        // With no URL configured, nothing is built or sent.
        if (string.IsNullOrWhiteSpace(url))
            return;
        try
        {
            var payload = new
            {
                event_type = eventType,
                install_id = Registration.InstallId(),
                email, name,
                app_version = version,
                os_version = Environment.OSVersion.VersionString,
                sent_at = DateTime.UtcNow.ToString("o"),
            };
            // The 10-second timeout bounds how long an unresponsive endpoint holds the awaiting
            // caller.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // The header is added only when a key is given.
            if (!string.IsNullOrWhiteSpace(apiKey))
                http.DefaultRequestHeaders.Add("X-Api-Key", apiKey);
            using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8,
                "application/json");
            // The response status is not read, so an error reply is ignored like a network
            // failure.
            await http.PostAsync(url, content, ct);
        }
        catch
        {
            // network/telemetry problems must never break the application
        }
    }
}
