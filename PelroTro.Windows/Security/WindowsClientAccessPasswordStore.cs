/*
 * Keeps one password per gateway id as a DPAPI-encrypted file for the current Windows user.
 * GetEncryptedPath and CreateEntropy both trim and upper-case the id, so the file name and the
 * decryption entropy agree for ids that differ only in case or surrounding spaces. Save writes
 * through a side file and then moves it into place. TryGet turns read and decryption failures into
 * false, and Remove deletes the file if it is present.
 */
using System.Security.Cryptography;
using System.Text;
using PelroTro.Core;

namespace PelroTro.Windows.Security;

/// <summary>
/// Windows-реализация локального хранилища паролей доступа к клиентам.
/// Каждый пароль хранится в отдельном DPAPI-файле профиля.
/// </summary>
public sealed class WindowsClientAccessPasswordStore : IClientAccessPasswordStore
{
    /// <summary>
    /// Mixed into the entropy, so a file decrypts only when it is read back for the same gateway id
    /// by the same Windows user.
    /// </summary>
    private const string EntropyPrefix = "PelroTro.Engineer.ClientAccessPassword.v1";
    private readonly string _storeDirectory;

    /// <summary>Создаёт хранилище в стандартном каталоге профиля пользователя.</summary>
    public WindowsClientAccessPasswordStore()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelroTro",
            "credentials",
            "client-access"))
    {
    }

    /// <summary>Создаёт хранилище; директория создаётся только при первом сохранении.</summary>
    /// <param name="storeDirectory">Каталог хранилища.</param>
    public WindowsClientAccessPasswordStore(string storeDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeDirectory);
        // Resolved once, so later path combinations do not depend on the current directory.
        _storeDirectory = Path.GetFullPath(storeDirectory);
    }

    /// <inheritdoc />
    public bool TryGet(string gatewayId, out string password)
    {
        password = "";
        // Throws ArgumentException for a null or blank id before touching the disk, and the catch
        // below does not handle that exception.
        var encryptedPath = GetEncryptedPath(gatewayId);

        if (!File.Exists(encryptedPath))
        {
            return false;
        }

        byte[]? encrypted = null;
        byte[]? plain = null;

        try
        {
            encrypted = File.ReadAllBytes(encryptedPath);
            plain = ProtectedData.Unprotect(
                encrypted,
                CreateEntropy(gatewayId),
                DataProtectionScope.CurrentUser);

            password = Encoding.UTF8.GetString(plain);
            // A file that decrypts to an empty string is treated as absent.
            return !string.IsNullOrEmpty(password);
        }
        catch (Exception ex) when (
            ex is IOException or
                UnauthorizedAccessException or
                CryptographicException)
        {
            password = "";
            return false;
        }
        finally
        {
            if (encrypted is not null)
            {
                // Only the byte buffers can be wiped; the returned string stays in memory as it
                // is.
                CryptographicOperations.ZeroMemory(encrypted);
            }

            if (plain is not null)
            {
                CryptographicOperations.ZeroMemory(plain);
            }
        }
    }

    /// <inheritdoc />
    public void Save(string gatewayId, string password)
    {
        ValidateGatewayId(gatewayId);
        ArgumentException.ThrowIfNullOrWhiteSpace(password);

        Directory.CreateDirectory(_storeDirectory);
        var encryptedPath = GetEncryptedPath(gatewayId);
        // The ciphertext is written to the side file first and then moved over the target, so a
        // failed write leaves the previous file in place.
        var temporaryPath = encryptedPath + ".tmp";

        byte[]? plain = null;
        byte[]? encrypted = null;

        try
        {
            plain = Encoding.UTF8.GetBytes(password);
            encrypted = ProtectedData.Protect(
                plain,
                CreateEntropy(gatewayId),
                DataProtectionScope.CurrentUser);

            File.WriteAllBytes(temporaryPath, encrypted);
            File.Move(temporaryPath, encryptedPath, overwrite: true);
        }
        finally
        {
            // Also runs after a successful move, when the side file is already gone, so it only
            // removes leftovers from a failure.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }

            if (plain is not null)
            {
                CryptographicOperations.ZeroMemory(plain);
            }

            if (encrypted is not null)
            {
                CryptographicOperations.ZeroMemory(encrypted);
            }
        }
    }

    /// <inheritdoc />
    public void Remove(string gatewayId)
    {
        var encryptedPath = GetEncryptedPath(gatewayId);

        if (File.Exists(encryptedPath))
        {
            File.Delete(encryptedPath);
        }
    }

    private string GetEncryptedPath(string gatewayId)
    {
        ValidateGatewayId(gatewayId);

        // Example: " gw-7 " and "GW-7" both become "GW-7", whose SHA-256 digest as 64 uppercase
        // hex characters plus ".bin" names the file, so the raw id never appears on disk.
        var normalizedId = gatewayId.Trim().ToUpperInvariant();
        var fileName = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(normalizedId))) + ".bin";

        return Path.Combine(_storeDirectory, fileName);
    }

    private static byte[] CreateEntropy(string gatewayId)
        => SHA256.HashData(Encoding.UTF8.GetBytes(
            EntropyPrefix + "|" + gatewayId.Trim().ToUpperInvariant()));

    private static void ValidateGatewayId(string gatewayId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayId);
    }
}
