/*
 * Persists one cloud engineer session per server origin as a DPAPI-encrypted JSON file for the
 * current Windows user. The constructor derives both the entropy and the file name from the
 * origin, so Load, Save and Clear always act on that single file.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelroTro.Transport.Cloud;

namespace PelroTro.Windows.Security;

/// <summary>
/// DPAPI-хранилище инженерской сессии облачной учётной записи.
/// </summary>
public sealed class WindowsEngineerAccountTokenStore : IEngineerAccountTokenStore
{
    private readonly string _path;
    private readonly byte[] _entropy;

    public WindowsEngineerAccountTokenStore(Uri origin)
    {
        var normalizedOrigin = origin.GetLeftPart(UriPartial.Authority).ToLowerInvariant();
        _entropy = SHA256.HashData(Encoding.UTF8.GetBytes(
            "PelroTro.Engineer.CloudAccount.v1:" + normalizedOrigin));
        // The file name is the hex form of the entropy itself, 64 characters long.
        _path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelroTro",
            "engineer-account",
            Convert.ToHexString(_entropy) + ".bin");
    }

    public EngineerAccountSession? Load()
    {
        byte[]? plain = null;
        try
        {
            // Files over 16 KiB are ignored without being read.
            if (!File.Exists(_path) || new FileInfo(_path).Length > 16 * 1024)
            {
                return null;
            }
            var protectedBytes = File.ReadAllBytes(_path);
            plain = ProtectedData.Unprotect(
                protectedBytes, _entropy, DataProtectionScope.CurrentUser);
            var session = JsonSerializer.Deserialize<EngineerAccountSession>(plain);
            // A session is returned only when its access token is exactly 64 hex digits; anything
            // else, including any exception in this block, yields null.
            return session?.AccessToken.Length == 64 &&
                session.AccessToken.All(Uri.IsHexDigit)
                ? session
                : null;
        }
        catch
        {
            return null;
        }
        finally
        {
            if (plain is not null)
            {
                CryptographicOperations.ZeroMemory(plain);
            }
        }
    }

    public void Save(EngineerAccountSession session)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var plain = JsonSerializer.SerializeToUtf8Bytes(session);
        try
        {
            var protectedBytes = ProtectedData.Protect(
                plain, _entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_path + ".tmp", protectedBytes);
            // The encrypted bytes go to a side file first and are then moved over the old file.
            File.Move(_path + ".tmp", _path, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    public void Clear()
    {
        if (File.Exists(_path))
        {
            File.Delete(_path);
        }
    }
}
