/*
 * Stores RDP user names and passwords for each pair of server origin and gateway id, one
 * DPAPI-encrypted file per pair under the local application data folder. ScopeKey turns the pair
 * into a hex hash that serves both as the file name and, as UTF-8 bytes, as the DPAPI entropy.
 * Save packs a versioned binary record, and TryGet reads it back with strict length and format
 * checks. File access within one instance is serialised by _gate. RdpSecretEncoding copies a
 * SecureString out as UTF-16 bytes so it can be packed.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using PelroTro.Transport.Rdp;

namespace PelroTro.Windows.Security;

public sealed class WindowsRdpCredentialStore : IRdpCredentialStore
{
    private readonly string _directory;
    private const int MaxStoredBytes = 16 * 1024;
    /// <summary>
    /// Guards only the file operations of this instance; encryption and parsing run outside the
    /// lock.
    /// </summary>
    private readonly object _gate = new();

    public WindowsRdpCredentialStore(string? directory = null)
    {
        _directory = Path.GetFullPath(directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelroTro",
            "rdp-credentials"));
    }

    public static string ScopeKey(string serverOrigin, string gatewayId)
    {
        // Only absolute http or https addresses without user info are accepted.
        if (!Uri.TryCreate(serverOrigin, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https") ||
            !string.IsNullOrEmpty(uri.UserInfo))
        {
            throw new ArgumentException("Некорректный адрес сервера PelroTro.", nameof(serverOrigin));
        }
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayId);
        if (gatewayId.Length > 512 ||
            gatewayId.Any(char.IsControl))
        {
            throw new ArgumentException("Некорректный ID клиента.", nameof(gatewayId));
        }
        var origin = uri.GetComponents(
            UriComponents.SchemeAndServer,
            UriFormat.UriEscaped).ToLowerInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            "PelroTro.RDP.v1\n" + origin + "\n" + gatewayId.Trim().ToUpperInvariant())));
    }

    public void Save(
        string serverOrigin,
        string gatewayId,
        RdpCredentials credentials)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        var key = ScopeKey(serverOrigin, gatewayId);
        var passwordBytes = RdpSecretEncoding.Export(credentials.Password);
        byte[]? plain = null;
        try
        {
            using var input = new MemoryStream();
            try
            {
                // Record layout: int32 version 1, the user name as a length-prefixed UTF-8 string,
                // an int32 byte count, then the UTF-16 password bytes.
                using (var writer = new BinaryWriter(input, Encoding.UTF8, leaveOpen: true))
                {
                    writer.Write(1);
                    writer.Write(credentials.UserName);
                    writer.Write(passwordBytes.Length);
                    writer.Write(passwordBytes);
                }
                plain = input.ToArray();
                var protectedBytes = ProtectedData.Protect(
                    plain,
                    Encoding.UTF8.GetBytes(key),
                    DataProtectionScope.CurrentUser);
                lock (_gate)
                {
                    Directory.CreateDirectory(_directory);
                    // A random GUID in the dot-prefixed name keeps concurrent writers from sharing
                    // a temporary file, and CreateNew fails rather than reuse an existing one.
                    var temporary = Path.Combine(_directory, $".{key}.{Guid.NewGuid():N}.tmp");
                    try
                    {
                        using (var output = new FileStream(
                            temporary,
                            FileMode.CreateNew,
                            FileAccess.Write,
                            FileShare.None))
                        {
                            output.Write(protectedBytes);
                            // Forces the bytes to disk before the move replaces the old record.
                            output.Flush(flushToDisk: true);
                        }
                        File.Move(temporary, FilePath(key), overwrite: true);
                    }
                    finally
                    {
                        if (File.Exists(temporary)) File.Delete(temporary);
                    }
                }
            }
            finally
            {
                // Wipes the whole internal buffer, which can be longer than the array that ToArray
                // returned.
                CryptographicOperations.ZeroMemory(input.GetBuffer());
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passwordBytes);
            if (plain != null)
            {
                CryptographicOperations.ZeroMemory(plain);
            }
        }
    }

    public bool TryGet(
        string serverOrigin,
        string gatewayId,
        out RdpCredentials credentials)
    {
        credentials = null!;
        var key = ScopeKey(serverOrigin, gatewayId);
        byte[]? protectedBytes = null;
        byte[]? plain = null;
        byte[]? passwordBytes = null;
        try
        {
            lock (_gate)
            {
                var path = FilePath(key);
                if (!File.Exists(path))
                {
                    return false;
                }

                using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                // Empty files and files over 16 KiB are treated as missing.
                if (input.Length is 0 or > MaxStoredBytes)
                {
                    return false;
                }

                protectedBytes = new byte[input.Length];
                input.ReadExactly(protectedBytes);
            }

            plain = ProtectedData.Unprotect(
                protectedBytes,
                Encoding.UTF8.GetBytes(key),
                DataProtectionScope.CurrentUser);
            using var reader = new BinaryReader(new MemoryStream(plain, writable: false), Encoding.UTF8);
            if (reader.ReadInt32() != 1)
            {
                return false;
            }

            var userName = reader.ReadString();
            var length = reader.ReadInt32();
            // Accepts even byte counts from 2 to 2560, which is 1 to 1280 UTF-16 characters.
            if (length is < 2 or > 2 * 1_280 || length % 2 != 0)
            {
                return false;
            }

            passwordBytes = reader.ReadBytes(length);
            // Rejects short reads and any bytes left over after the password.
            if (passwordBytes.Length != length || reader.BaseStream.Position != plain.Length)
            {
                return false;
            }

            using var password = new SecureString();
            for (var index = 0; index < passwordBytes.Length; index += 2)
            {
                // Rebuilds each character little-endian: the bytes 0x41, 0x00 give 'A'.
                password.AppendChar((char)(passwordBytes[index] | passwordBytes[index + 1] << 8));
            }

            credentials = new RdpCredentials(userName, password);
            return true;
        }
        catch (Exception ex) when (
            ex is IOException or
                UnauthorizedAccessException or
                CryptographicException or
                ArgumentException)
        {
            // A truncated record raises EndOfStreamException, which is an IOException, so it also
            // ends here as false.
            credentials = null!;
            return false;
        }
        finally
        {
            if (protectedBytes != null) CryptographicOperations.ZeroMemory(protectedBytes);
            if (plain != null) CryptographicOperations.ZeroMemory(plain);
            if (passwordBytes != null) CryptographicOperations.ZeroMemory(passwordBytes);
        }
    }

    public void Remove(string serverOrigin, string gatewayId)
    {
        var key = ScopeKey(serverOrigin, gatewayId);
        lock (_gate)
        {
            try
            {
                // File.Delete ignores a missing file, but a missing directory throws, and that
                // exception is ignored here.
                File.Delete(FilePath(key));
            }
            catch (DirectoryNotFoundException)
            {
            }
        }
    }

    private string FilePath(string key) => Path.Combine(_directory, key + ".bin");
}

internal static class RdpSecretEncoding
{
    internal static byte[] Export(SecureString password)
    {
        var unmanaged = Marshal.SecureStringToGlobalAllocUnicode(password);
        try
        {
            // Each UTF-16 character takes two bytes; checked makes an overflowing length throw
            // instead of wrapping.
            var bytes = new byte[checked(password.Length * 2)];
            Marshal.Copy(unmanaged, bytes, 0, bytes.Length);
            return bytes;
        }
        finally
        {
            // Clears the unmanaged copy of the characters before freeing it, on success and on
            // failure.
            Marshal.ZeroFreeGlobalAllocUnicode(unmanaged);
        }
    }
}
