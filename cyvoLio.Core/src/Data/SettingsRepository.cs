/*
 * Reads and writes key/value settings in the Settings table, opening a fresh connection for each
 * call. Every value is stored as text: integers are written and parsed with the invariant culture,
 * and the encrypted default ZIP password is kept as Base64 text under its own key, with a missing
 * row meaning no password is set.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace cyvoLio.Core.Data;

public class SettingsRepository
{
    public const string KeyServicePollSeconds = "ServicePollSeconds";
    public const string KeyDefaultZipPassword = "DefaultZipPasswordEnc";

    public string? Get(string key)
    {
        using var conn = Database.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Value FROM Settings WHERE Key=$k";
        cmd.Parameters.AddWithValue("$k", key);
        // Returns null both for a missing key and for a row whose Value is NULL.
        return cmd.ExecuteScalar() as string;
    }

    public void Set(string key, string? value)
    {
        using var conn = Database.OpenConnection();
        using var cmd = conn.CreateCommand();
        // Upsert on the primary key, so setting an existing key overwrites its value.
        cmd.CommandText = @"INSERT INTO Settings (Key,Value) VALUES ($k,$v)
                            ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value";
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$v", value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns fallback when the key is missing, NULL or not a plain integer; for example, "1,000"
    /// fails because NumberStyles.Integer allows no thousands separator.
    /// </summary>
    public int GetInt(string key, int fallback) =>
        int.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    public void SetInt(string key, int value) =>
        Set(key, value.ToString(CultureInfo.InvariantCulture));

    public void Delete(string key)
    {
        using var conn = Database.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM Settings WHERE Key=$k";
        cmd.Parameters.AddWithValue("$k", key);
        cmd.ExecuteNonQuery();
    }

    /// Contraseña por defecto (cifrada con DPAPI y guardada en Base64).
    public string? GetEncryptedDefaultPassword() => Get(KeyDefaultZipPassword);

    /// <summary>
    /// A null or empty value deletes the row instead of storing empty text, which makes
    /// HasDefaultPassword return false.
    /// </summary>
    public void SetEncryptedDefaultPassword(string? encryptedBase64)
    {
        if (string.IsNullOrEmpty(encryptedBase64))
        {
            Delete(KeyDefaultZipPassword);
            return;
        }

        Set(KeyDefaultZipPassword, encryptedBase64);
    }

    /// <summary>
    /// True only when a non-empty value is stored; the stored value is not decrypted or checked
    /// here.
    /// </summary>
    public bool HasDefaultPassword() => !string.IsNullOrEmpty(Get(KeyDefaultZipPassword));
}
