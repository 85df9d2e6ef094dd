/*
 * Uploads backup zip archives to Google Drive under the drive.file scope. The OAuth client ID and
 * the PasswordProtector-encrypted client secret are kept in the local settings table.
 * AuthorizeAsync runs the browser consent flow once and persists the token through
 * SqliteDataStore. Later calls rebuild a UserCredential from that stored token in
 * GetCredentialAsync without prompting again. UploadAsync needs both the client configuration and
 * a stored refresh token, optionally resolves a named folder, then streams the file into Drive.
 * SqliteDataStore turns each token into JSON, encrypts it and writes it under a prefixed settings
 * key.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using cyvoLio.Core.Data;
using cyvoLio.Core.Security;
using DriveFile = Google.Apis.Drive.v3.Data.File;

namespace cyvoLio.Core.GoogleDrive;

/// <summary>
/// Returned by UploadAsync: FileId is the Drive id of the created file and Link its webViewLink,
/// which stays null if Drive returns none.
/// </summary>
public sealed class GoogleUploadResult
{
    public string FileId { get; init; } = "";
    public string? Link { get; init; }
}

/// <summary>
/// Envoi des sauvegardes vers Google Drive (drive.file : n'accède qu'aux fichiers créés par l'app).
/// OAuth de bureau auto-hébergé ; jeton stocké (chiffré DPAPI) dans la base locale.
/// </summary>
public static class GoogleDriveBackup
{
    /// <summary>
    /// The same scope array goes to the authorization broker and to the flow rebuilt in
    /// GetCredentialAsync.
    /// </summary>
    private static readonly string[] Scopes = { DriveService.Scope.DriveFile };
    /// <summary>
    /// SqliteDataStore prefixes this key, so the token lives in the settings entry
    /// GoogleToken:user, the one ClearAsync deletes.
    /// </summary>
    private const string UserKey = "user";
    private const string AppName = "Syvetor Save";

    public const string KeyClientId = "GoogleClientId";
    /// <summary>
    /// The value under this key is the encrypted secret; GetSecrets decrypts it on each use.
    /// </summary>
    public const string KeyClientSecret = "GoogleClientSecretEnc";

    private static readonly SettingsRepository Settings = new();

    /// <summary>
    /// Checks presence only, not that decryption succeeds, so this can be true while GetSecrets
    /// returns null.
    /// </summary>
    public static bool HasClientConfig() =>
        !string.IsNullOrWhiteSpace(Settings.Get(KeyClientId)) &&
        !string.IsNullOrWhiteSpace(Settings.Get(KeyClientSecret));

    public static string GetClientId() => Settings.Get(KeyClientId) ?? "";

    public static void SaveClientConfig(string clientId, string clientSecret)
    {
        Settings.Set(KeyClientId, clientId.Trim());
        // An empty secret keeps the stored one, so the client ID can be changed alone; a
        // whitespace-only secret is still encrypted and saved.
        if (!string.IsNullOrEmpty(clientSecret)) Settings.Set(KeyClientSecret, PasswordProtector.Encrypt(clientSecret));
    }

    // ---------- Connexion OAuth ----------

    /// <summary>Lance la connexion dans le navigateur (port local). Retourne l'e-mail du compte connecté.</summary>
    public static async Task<string> AuthorizeAsync(CancellationToken ct = default)
    {
        var secrets = GetSecrets() ??
            throw new InvalidOperationException("Renseignez d'abord l'ID client et le secret client Google (onglet Réglages).");
        // The broker opens the browser, waits for consent on a local port and writes the resulting
        // token through SqliteDataStore under UserKey.
        var cred = await GoogleWebAuthorizationBroker.AuthorizeAsync(
            secrets, Scopes, UserKey, ct, new SqliteDataStore(), null);
        // The fallback text is returned when the About response has neither an e-mail nor a
        // display name.
        return await GetEmailAsync(cred) ?? "Compte Google connecté";
    }

    public static async Task<bool> IsConnectedAsync()
    {
        // Connected means a stored token that has a refresh token; nothing is refreshed or checked
        // against Google here.
        var tok = await new SqliteDataStore().GetAsync<TokenResponse>(UserKey);
        return tok != null && !string.IsNullOrEmpty(tok.RefreshToken);
    }

    public static bool IsConnected()
    {
        // Blocking twin of IsConnectedAsync; SqliteDataStore.GetAsync returns an already completed
        // task, so GetResult does not wait.
        var tok = new SqliteDataStore().GetAsync<TokenResponse>(UserKey).GetAwaiter().GetResult();
        return tok != null && !string.IsNullOrEmpty(tok.RefreshToken);
    }

    /// <summary>Adresse du compte Google connecté (via Drive About), ou null si non connecté / inaccessible.</summary>
    public static async Task<string?> GetConnectedEmailAsync()
    {
        var cred = await GetCredentialAsync();
        if (cred == null) return null;
        // Any failure of the About call yields null instead of an exception.
        try { return await GetEmailAsync(cred); }
        catch { return null; }
    }

    /// <summary>
    /// Deletes only the stored token; the client ID and secret stay in settings, so a new
    /// AuthorizeAsync can follow at once.
    /// </summary>
    public static void Disconnect() => new SqliteDataStore().ClearAsync().GetAwaiter().GetResult();

    // ---------- Upload ----------

    public static async Task<GoogleUploadResult> UploadAsync(string zipPath, string? folderName, CancellationToken ct = default)
    {
        var cred = await GetCredentialAsync() ??
            throw new InvalidOperationException("Google Drive n'est pas connecté (onglet Réglages).");
        using var svc = new DriveService(new BaseClientService.Initializer
        {
            HttpClientInitializer = cred,
            ApplicationName = AppName
        });

        // folderId stays null for a null or whitespace name, and the file is then created without
        // a parent folder.
        string? folderId = null;
        if (!string.IsNullOrWhiteSpace(folderName))
            folderId = await FindOrCreateFolderAsync(svc, folderName.Trim(), ct);

        var meta = new DriveFile { Name = Path.GetFileName(zipPath) };
        if (folderId != null) meta.Parents = new List<string> { folderId };

        await using var stream = new FileStream(zipPath, FileMode.Open, FileAccess.Read);
        var request = svc.Files.Create(meta, stream, "application/zip");
        // Limits the response to the two fields copied into GoogleUploadResult.
        request.Fields = "id, webViewLink";
        var progress = await request.UploadAsync(ct);
        // UploadAsync reports failure through the returned progress instead of throwing, so the
        // status is checked here and its exception rethrown, or a generic one when none is
        // attached.
        if (progress.Status != Google.Apis.Upload.UploadStatus.Completed)
            throw progress.Exception ?? new Exception("Téléversement Google Drive incomplet.");

        var file = request.ResponseBody;
        return new GoogleUploadResult { FileId = file.Id, Link = file.WebViewLink };
    }

    // ---------- Internes ----------

    private static async Task<UserCredential?> GetCredentialAsync()
    {
        // Returns null instead of throwing when the client settings are missing or cannot be
        // decrypted, or when no refresh token is stored; each caller turns null into its own
        // message or result.
        var secrets = GetSecrets();
        if (secrets == null) return null;
        var store = new SqliteDataStore();
        var tok = await store.GetAsync<TokenResponse>(UserKey);
        if (tok == null || string.IsNullOrEmpty(tok.RefreshToken)) return null;
        // The flow gets the same store, so a token refreshed by the credential is written back
        // encrypted.
        var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
        {
            ClientSecrets = secrets,
            Scopes = Scopes,
            DataStore = store
        });
        return new UserCredential(flow, UserKey, tok);
    }

    private static async Task<string> FindOrCreateFolderAsync(DriveService svc, string name, CancellationToken ct)
    {
        var search = svc.Files.List();
        // The name sits inside a quoted Drive query, so backslashes are doubled first and quotes
        // escaped after; a'b becomes name='a\'b'.
        search.Q = "mimeType='application/vnd.google-apps.folder' and trashed=false and name='" + name.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
        search.Fields = "files(id,name)";
        // Only the first match is used; with several same-named folders, whichever Drive lists
        // first receives the upload.
        search.PageSize = 1;
        var res = await search.ExecuteAsync(ct);
        if (res.Files != null && res.Files.Count > 0) return res.Files[0].Id;

        // A new folder is created with no parent, next to the other top-level items.
        var folder = new DriveFile { Name = name, MimeType = "application/vnd.google-apps.folder" };
        var create = svc.Files.Create(folder);
        create.Fields = "id";
        var created = await create.ExecuteAsync(ct);
        return created.Id;
    }

    private static async Task<string?> GetEmailAsync(UserCredential cred)
    {
        using var svc = new DriveService(new BaseClientService.Initializer
        {
            HttpClientInitializer = cred,
            ApplicationName = AppName
        });
        var about = svc.About.Get();
        about.Fields = "user";
        var a = await about.ExecuteAsync();
        // Prefers the e-mail, falls back to the display name, and gives null when the user block
        // is absent.
        return a.User?.EmailAddress ?? a.User?.DisplayName;
    }

    private static ClientSecrets? GetSecrets()
    {
        var id = Settings.Get(KeyClientId);
        var enc = Settings.Get(KeyClientSecret);
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(enc)) return null;
        // A secret that no longer decrypts is treated like a missing one.
        if (!PasswordProtector.TryDecrypt(enc, out var secret)) return null;
        return new ClientSecrets { ClientId = id, ClientSecret = secret };
    }
}

/// <summary>Store de jetons Google Drive chiffré (DPAPI) dans la table settings de la base locale.</summary>
public sealed class SqliteDataStore : IDataStore
{
    /// <summary>
    /// Keeps token entries apart from other settings keys in the same table.
    /// </summary>
    private const string Prefix = "GoogleToken:";
    private readonly SettingsRepository _settings = new();

    public Task StoreAsync<T>(string key, T value)
    {
        // Google's own serializer is used both ways, so the JSON property names of TokenResponse
        // match on write and read.
        var json = Google.Apis.Json.NewtonsoftJsonSerializer.Instance.Serialize(value);
        _settings.Set(Prefix + key, PasswordProtector.Encrypt(json));
        return Task.CompletedTask;
    }

    public Task DeleteAsync<T>(string key)
    {
        _settings.Delete(Prefix + key);
        return Task.CompletedTask;
    }

    public Task<T?> GetAsync<T>(string key)
    {
        var enc = _settings.Get(Prefix + key);
        // A missing or undecryptable entry yields default, which callers read as not connected.
        if (string.IsNullOrEmpty(enc) || !PasswordProtector.TryDecrypt(enc, out var json))
            return Task.FromResult<T?>(default);
        return Task.FromResult<T?>(Google.Apis.Json.NewtonsoftJsonSerializer.Instance.Deserialize<T>(json));
    }

    public Task ClearAsync()
    {
        // Removes only the fixed key user rather than every prefixed entry; that is the one key
        // GoogleDriveBackup writes.
        _settings.Delete(Prefix + "user");
        return Task.CompletedTask;
    }
}
