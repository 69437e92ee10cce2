// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into Core only
// when the build is not on Windows. It encrypts with AES-GCM under a per-user key kept in the user's
// own data folder, with the entropy as associated data, and throws CryptographicException when the
// data, the key or the entropy don't match, as DPAPI does.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
        byte[] result = new byte[NonceSize + TagSize + userData.Length];
        using var aes = new AesGcm(UserKey(), TagSize);
        aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
        nonce.CopyTo(result, 0);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("The data is invalid.");
        }
        byte[] plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(UserKey(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    /// <summary>The current user's key, made on first use and readable by that user only.</summary>
    private static byte[] UserKey()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), ".dpapi");
        string path = Path.Combine(dir, "user.key");
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(32));
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        return File.ReadAllBytes(path);
    }
}
