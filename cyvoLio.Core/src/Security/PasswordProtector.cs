using System.Security.Cryptography;
using System.Text;

namespace cyvoLio.Core.Security;

public static class PasswordProtector
{
    /// Static entropy: DPAPI restricts unwrapping to this machine AND to this entropy.
    /// (There is no extra secret here; real strength comes from DPAPI.)
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("cyvoLio::zip-password::v1");

    /// Protects a plain password → Base64 text for storing in the settings.
    public static string Encrypt(string plain)
    {
        ArgumentNullException.ThrowIfNull(plain);
        // LocalMachine scope lets any account on this machine unprotect the value, but it cannot
        // be opened on another machine.
        var protectedBytes = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.LocalMachine);
        return Convert.ToBase64String(protectedBytes);
    }

    /// Unprotects the Base64 text back to the plain password. Throws if the
    /// protection doesn't match this machine/entropy.
    public static string Decrypt(string protectedBase64)
    {
        var bytes = ProtectedData.Unprotect(
            Convert.FromBase64String(protectedBase64), Entropy, DataProtectionScope.LocalMachine);
        return Encoding.UTF8.GetString(bytes);
    }

    /// Safe variant: returns false if the value is empty or protection fails.
    public static bool TryDecrypt(string? protectedBase64, out string plain)
    {
        // plain is empty on every false return, so callers never get a partial value.
        plain = "";
        // Null or empty means nothing was stored.
        if (string.IsNullOrEmpty(protectedBase64))
            return false;
        // The catch also covers malformed Base64, not only DPAPI failures.
        try
        {
            plain = Decrypt(protectedBase64);
            return true;
        }
        catch
        {
            return false; // other machine/user/corrupt → we can't unprotect
        }
    }
}
