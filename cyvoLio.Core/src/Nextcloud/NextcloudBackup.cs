/*
 * Stores one WebDAV account in the settings repository and uses it to test the connection and
 * upload ZIP files. The account is a URL, a user, a machine-protected password and a certificate
 * flag. Each network call first reads the configuration through GetConfigOrThrow, which builds the
 * per-user root URL, then opens a fresh client with Basic authentication from CreateClient.
 * UploadAsync normalizes the folder, creates each level with MKCOL, then PUTs the file under the
 * same escaped path. Failures surface as exceptions carrying the HTTP status code and reason.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using cyvoLio.Core.Data;
using cyvoLio.Core.Security;

namespace cyvoLio.Core.Nextcloud;

/// <summary>
/// Nextcloud / WebDAV target configuration (single account, stored in the settings) and
/// uploader. Uploads use HTTP MKCOL/PUT on <c>{url}/remote.php/dav/files/{user}/</c>.
/// </summary>
public static class NextcloudBackup
{
    public const string KeyUrl = "NextcloudUrl";
    public const string KeyUser = "NextcloudUser";
    public const string KeyPassword = "NextcloudPasswordEnc"; // DPAPI
    public const string KeyAllowInvalidCert = "NextcloudAllowInvalidCert";

    /// <summary>
    /// Each method calls Get again instead of keeping values in fields, so a saved change is seen
    /// by the next call.
    /// </summary>
    private static readonly SettingsRepository Settings = new SettingsRepository();

    /// <summary>
    /// Only checks that the values are stored; a password that cannot be unprotected still passes
    /// here.
    /// </summary>
    public static bool IsConfigured() =>
        !string.IsNullOrWhiteSpace(Settings.Get(KeyUrl))
        && !string.IsNullOrWhiteSpace(Settings.Get(KeyUser))
        && !string.IsNullOrWhiteSpace(Settings.Get(KeyPassword));

    public static string GetUrl() => Settings.Get(KeyUrl) ?? "";
    public static string GetUser() => Settings.Get(KeyUser) ?? "";
    /// <summary>
    /// Any stored value other than "1", including a missing key, means false.
    /// </summary>
    public static bool GetAllowInvalidCert() => Settings.Get(KeyAllowInvalidCert) == "1";

    /// <summary>
    /// Saves the configuration. The password is only (re)written when non-empty.
    /// </summary>
    public static void SaveConfig(string url, string user, string password, bool allowInvalidCert)
    {
        // Trailing slashes are stripped so GetConfigOrThrow can append the DAV path after exactly
        // one '/'; for example a value ending in "cloud//" is stored ending in "cloud".
        Settings.Set(KeyUrl, url.Trim().TrimEnd('/'));
        Settings.Set(KeyUser, user.Trim());
        // An empty password leaves the previously stored protected value in place; only Clear
        // removes it.
        if (!string.IsNullOrEmpty(password))
            Settings.Set(KeyPassword, PasswordProtector.Encrypt(password));
        Settings.Set(KeyAllowInvalidCert, allowInvalidCert ? "1" : "0");
    }

    public static void Clear()
    {
        Settings.Delete(KeyUrl);
        Settings.Delete(KeyUser);
        Settings.Delete(KeyPassword);
        Settings.Delete(KeyAllowInvalidCert);
    }

    /// <summary>
    /// Tests access (PROPFIND on the user folder). Throws with a readable message on failure.
    /// </summary>
    public static async Task TestConnectionAsync(CancellationToken ct = default)
    {
        var (root, user, pwd, allowInvalid) = GetConfigOrThrow();
        using var http = CreateClient(user, pwd, allowInvalid);
        using var req = new HttpRequestMessage(new HttpMethod("PROPFIND"), root);
        // Depth 0 asks about the user folder itself, not its children.
        req.Headers.Add("Depth", "0");
        using var resp = await http.SendAsync(req, ct);
        // A 207 Multi-Status answer counts as success; any other non-2xx status, such as 401 for
        // wrong credentials, is thrown with its code and reason.
        if (!resp.IsSuccessStatusCode && resp.StatusCode != HttpStatusCode.MultiStatus)
            throw new Exception($"Réponse du serveur : {(int)resp.StatusCode} {resp.ReasonPhrase}");
    }

    /// <summary>
    /// Uploads the ZIP into the given Nextcloud folder (path without leading '/', e.g.
    /// "Backup/Comptabilité"; created automatically as needed). Returns the URL of
    /// the created file.
    /// </summary>
    public static async Task<string> UploadAsync(string zipPath, string folderPath, CancellationToken ct = default)
    {
        var (root, user, pwd, allowInvalid) = GetConfigOrThrow();
        using var http = CreateClient(user, pwd, allowInvalid);

        var rel = NormalizeFolder(folderPath);
        // A blank or slash-only folder gives an empty path, so no MKCOL is sent and the file lands
        // directly in the user root.
        if (rel.Length > 0)
            await EnsureFoldersAsync(http, root, rel, ct);

        // Escaped part by part, like the folders created above.
        var relPath = string.Concat(rel.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(p => Uri.EscapeDataString(p) + "/"));
        // Example: folder "Backup\Comptabilité" and file "a b.zip" give
        // "Backup/Comptabilit%C3%A9/a%20b.zip"; the root ends with '/', so new Uri(root, …)
        // appends to it instead of replacing its last segment.
        var target = new Uri(root, relPath + Uri.EscapeDataString(Path.GetFileName(zipPath)));

        using var content = new StreamContent(File.OpenRead(zipPath));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        using var resp = await http.PutAsync(target, content, ct);
        // Any 2xx answer to the PUT is accepted; every other status throws.
        if (!resp.IsSuccessStatusCode)
            throw new Exception($"Téléversement : {(int)resp.StatusCode} {resp.ReasonPhrase}");
        return target.ToString();
    }

    /// <summary>
    /// Creates the folder and its parents (MKCOL tolerant: 201 Created, 405 = already exists).
    /// </summary>
    private static async Task EnsureFoldersAsync(HttpClient http, Uri root, string rel, CancellationToken ct)
    {
        // accum grows one escaped segment at a time, so "A/B" sends MKCOL for "A/" and then
        // "A/B/", each parent before its child.
        var accum = "";
        foreach (var part in rel.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            accum += Uri.EscapeDataString(part) + "/";
            using var req = new HttpRequestMessage(new HttpMethod("MKCOL"), new Uri(root, accum));
            using var resp = await http.SendAsync(req, ct);
            // 201 = created, 405 = already exists, 2xx = fine. Anything else → error.
            if (resp.StatusCode != HttpStatusCode.Created &&
                resp.StatusCode != HttpStatusCode.MethodNotAllowed &&
                !resp.IsSuccessStatusCode)
                throw new Exception($"Création du dossier « {part} » : {(int)resp.StatusCode} {resp.ReasonPhrase}");
        }
    }

    private static (Uri root, string user, string pwd, bool allowInvalid) GetConfigOrThrow()
    {
        var url = Settings.Get(KeyUrl);
        var user = Settings.Get(KeyUser);
        var enc = Settings.Get(KeyPassword);
        // A stored password that TryDecrypt cannot unprotect is reported with the same "not
        // configured" message as a missing setting.
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(user)
            || string.IsNullOrWhiteSpace(enc) || !PasswordProtector.TryDecrypt(enc, out var pwd))
        {
            throw new InvalidOperationException("Nextcloud n'est pas configuré (onglet Réglages).");
        }
        var allowInvalid = Settings.Get(KeyAllowInvalidCert) == "1";
        // The user name is escaped as one path segment, and the trailing '/' makes the root a
        // folder against which the relative upload and MKCOL paths resolve.
        var root = new Uri(url.TrimEnd('/') + "/remote.php/dav/files/" + Uri.EscapeDataString(user) + "/");
        return (root, user, pwd, allowInvalid);
    }

    private static HttpClient CreateClient(string user, string pwd, bool allowInvalidCert)
    {
        var handler = new HttpClientHandler();
        if (allowInvalidCert)
            handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;

        // The two-hour timeout covers the whole PUT of a large archive, far above HttpClient's
        // 100-second default.
        var http = new HttpClient(handler) { Timeout = TimeSpan.FromHours(2) };
        // HTTP Basic credentials: "user:password" encoded as UTF-8, then Base64, and sent on every
        // request of this client.
        var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{pwd}"));
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", basic);
        return http;
    }

    /// <summary>
    /// '\' → '/', no leading/trailing '/'.
    /// </summary>
    private static string NormalizeFolder(string folder) =>
        string.IsNullOrWhiteSpace(folder)
            ? ""
            : folder.Replace('\\', '/').Trim().Trim('/');
}
