namespace cyvoLio.Core.Models;

public enum EncryptionMethod
{
    /// <summary>
    /// Aes256 is the first value (0) and a new job's default.
    /// </summary>
    Aes256,
    ZipCrypto
}
