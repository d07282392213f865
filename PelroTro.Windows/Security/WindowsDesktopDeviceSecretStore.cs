/*
 * Produces a 32-byte random secret for each device id and returns it as 64 lowercase hex
 * characters. The secret is stored DPAPI-encrypted for the current user in a file named after the
 * SHA-256 hash of the device id. GetSecret creates the file on first use, while ReadExistingSecret
 * only reads it and returns null when it does not exist. A named mutex local to the Windows
 * session serialises readers and creators of the same device id, so two processes do not both
 * generate a secret.
 */
using System.Security.Cryptography;
using System.Text;

namespace PelroTro.Windows.Security;

public sealed class WindowsDesktopDeviceSecretStore
{
    private readonly string _directory;
    private readonly string _deviceId;

    public WindowsDesktopDeviceSecretStore(string directory, string deviceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        _directory = Path.GetFullPath(directory);
        _deviceId = deviceId;
    }

    /// <summary>
    /// The null-forgiving operator holds because, with create set, the method either returns a
    /// value or throws.
    /// </summary>
    public string GetSecret() => ReadOrCreateSecret(create: true)!;

    public string? ReadExistingSecret() => ReadOrCreateSecret(create: false);

    private string? ReadOrCreateSecret(bool create)
    {
        var deviceHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_deviceId)));
        var path = Path.Combine(_directory, deviceHash + ".bin");
        // The mutex name carries the same hash as the file, so only callers for the same device id
        // wait on each other.
        using var mutex = new Mutex(false, @"Local\PelroTro.DesktopDeviceKey." + deviceHash);
        var owned = false;
        try
        {
            try { owned = mutex.WaitOne(TimeSpan.FromSeconds(5)); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned)
            {
                throw new IOException("Ключ регистрации приложения занят. Повторите попытку позже.");
            }
            var entropy = SHA256.HashData(Encoding.UTF8.GetBytes("PelroTro.DesktopDevice.v1|" + _deviceId));
            if (File.Exists(path))
            {
                using var fileInput = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                // Files that are empty or larger than 64 KiB are rejected before any read.
                if (fileInput.Length is < 1 or > 64 * 1024)
                {
                    throw new CryptographicException("Некорректный размер защищённого ключа приложения.");
                }
                var protectedSecret = new byte[(int)fileInput.Length];
                fileInput.ReadExactly(protectedSecret);
                byte[]? decrypted = null;
                try
                {
                    decrypted = ProtectedData.Unprotect(protectedSecret, entropy, DataProtectionScope.CurrentUser);
                    // A successful decrypt of anything other than 32 bytes is reported as an error
                    // and does not lead to a new secret.
                    if (decrypted.Length != 32)
                    {
                        throw new CryptographicException("Некорректный ключ регистрации приложения.");
                    }
                    return Convert.ToHexString(decrypted).ToLowerInvariant();
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(protectedSecret);
                    if (decrypted != null)
                    {
                        CryptographicOperations.ZeroMemory(decrypted);
                    }
                }
            }
            if (!create)
            {
                return null;
            }

            Directory.CreateDirectory(_directory);
            var secret = RandomNumberGenerator.GetBytes(32);
            byte[]? encrypted = null;
            var tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                encrypted = ProtectedData.Protect(secret, entropy, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(tempPath, encrypted);
                // No overwrite: if a file has appeared at the path in the meantime, Move throws
                // and the finally below deletes the temporary copy.
                File.Move(tempPath, path, overwrite: false);
                return Convert.ToHexString(secret).ToLowerInvariant();
            }
            finally
            {
                CryptographicOperations.ZeroMemory(secret);
                if (encrypted != null)
                {
                    CryptographicOperations.ZeroMemory(encrypted);
                }
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }
        finally
        {
            if (owned)
            {
                mutex.ReleaseMutex();
            }
        }
    }
}
