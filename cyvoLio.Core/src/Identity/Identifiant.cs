using System.Net.Http.Headers;
using System.Text.Json;
using Google.Apis.Auth.OAuth2;
using cyvoLio.Core.Data;
using cyvoLio.Core.Security;

namespace cyvoLio.Core.Identity;

/// <summary>
/// Identifiant unique de l'utilisateur = son adresse e-mail Google.
/// La version du consentement acceptée est enregistrée ici.
/// </summary>
public static class Registration
{
    /// <summary>
    /// Raising this value makes IsRegistered false for every existing user until they sign in and
    /// Save again.
    /// </summary>
    public const string CurrentConsentVersion = "1";

    private const string KeyEmail = "RegEmail";
    private const string KeyName = "RegName";
    private const string KeyConsent = "RegConsentVersion";
    private const string KeyConsentDate = "RegConsentDate";
    private const string KeyInstallId = "InstallId";
    /// <summary>
    /// Every member reads and writes the settings store directly; nothing is cached, so values
    /// reflect the store at each call.
    /// </summary>
    private static readonly SettingsRepository Settings = new();

    /// <summary>Compte connecté + consentement à jour ⇒ pas de ré-identification nécessaire.</summary>
    public static bool IsRegistered()
    {
        // Both an e-mail and a consent recorded at the current version are required; an older
        // consent counts as not registered.
        return !string.IsNullOrEmpty(Settings.Get(KeyEmail)) && Settings.Get(KeyConsent) == CurrentConsentVersion;
    }

    public static string? Email => Settings.Get(KeyEmail);
    public static string? Name => Settings.Get(KeyName);

    /// <summary>Identifiant d'installation stable pour ce poste.</summary>
    public static string InstallId()
    {
        var v = Settings.Get(KeyInstallId);
        if (string.IsNullOrEmpty(v))
        {
            v = Guid.NewGuid().ToString("N");
            Settings.Set(KeyInstallId, v);
        }
        return v;
    }

    /// <summary>
    /// A null name is stored as an empty string; the consent date is written in round-trip ISO 8601
    /// UTC.
    /// </summary>
    public static void Save(string email, string? name)
    {
        Settings.Set(KeyEmail, email);
        Settings.Set(KeyName, name ?? "");
        Settings.Set(KeyConsent, CurrentConsentVersion);
        Settings.Set(KeyConsentDate, DateTime.UtcNow.ToString("o"));
    }

    /// <summary>Retrait du consentement (déconnexion).</summary>
    public static void Clear()
    {
        Settings.Delete(KeyEmail);
        Settings.Delete(KeyName);
        Settings.Delete(KeyConsent);
        Settings.Delete(KeyConsentDate);
    }
}

/// <summary>Connexion par le compte Google (OAuth2 avec l'ID client et le secret client fournis).</summary>
public static class SignInService
{
    private static readonly string[] Scopes = { "openid", "email", "profile" };

    /// <summary>Ouvre le navigateur pour la connexion Google et renvoie (email, nom). Lève une exception en cas d'annulation/échec.</summary>
    public static async Task<(string email, string name)> SignInWithGoogleAsync(string clientId, string clientSecret, CancellationToken ct = default)
    {
        // The broker uses a fixed user key and a store that keeps nothing, so every call asks for
        // interactive consent again.
        var secrets = new ClientSecrets { ClientId = clientId, ClientSecret = clientSecret };

        var cred = await GoogleWebAuthorizationBroker.AuthorizeAsync(
            secrets,
            Scopes,
            "signin",   // utilisateur fixe : on récupère l'email de l'utilisateur réel, pas d'un user interne
            ct,
            new Google.Apis.Util.Store.NullDataStore(), // pas de stockage : on ne garde pas le jeton
            null);

        // L'access token permet d'appeler l'endpoint « userinfo » d'OpenID Connect pour récupérer l'email (signin).
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", cred.Token.AccessToken);
        var json = await http.GetStringAsync("https://www.googleapis.com/oauth2/v3/userinfo", ct);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A missing name becomes an empty string, while a missing e-mail stays null and is
        // rejected below.
        string? email = root.TryGetProperty("email", out var e) ? e.GetString() : null;
        string? name = root.TryGetProperty("name", out var n) ? n.GetString() : "";
        // email_verified is accepted as a JSON true or as the string "true" in any case; any other
        // form counts as unverified.
        var verified = root.TryGetProperty("email_verified", out var v)
            && (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.String && string.Equals(v.GetString(), "true", StringComparison.OrdinalIgnoreCase)));

        if (string.IsNullOrEmpty(email)) throw new Exception("Google n'a pas renvoyé d'adresse e-mail.");
        if (!verified) throw new Exception("L'adresse e-mail Google n'est pas vérifiée.");
        return (email!, name ?? "");
    }
}
