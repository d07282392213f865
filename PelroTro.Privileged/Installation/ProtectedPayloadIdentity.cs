using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace PelroTro.Privileged.Installation;

/// <summary>
/// Content identity of a privileged-service payload folder: lowercase hex SHA-256 over every file's
/// relative path, size and SHA-256, in ordinal path order. Payload folders are named by this id and the
/// publisher records it as <c>privilegedPayloadId</c> in the release inventory.
/// </summary>
public static class ProtectedPayloadIdentity
{
    private static readonly byte[] Domain = "PelroTro.PrivilegedPayload.v1\0"u8.ToArray();

    public static bool IsPayloadId(string value) =>
        value is { Length: 64 } && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>The folder itself and every directory and file below it; throws on any reparse point.</summary>
    public static IEnumerable<string> EnumerateEntries(string directory)
    {
        var root = new DirectoryInfo(Path.GetFullPath(directory));
        RejectReparse(root);
        if (!root.Exists) throw new DirectoryNotFoundException("Privileged payload folder is missing: " + root.FullName);
        var entries = new List<string> { root.FullName };
        foreach (var entry in root.EnumerateFileSystemInfos("*", new EnumerationOptions
                 {
                     RecurseSubdirectories = true, AttributesToSkip = 0, IgnoreInaccessible = false,
                     MatchType = MatchType.Win32, ReturnSpecialDirectories = false
                 }))
        {
            RejectReparse(entry);
            entries.Add(entry.FullName);
        }
        return entries;
    }

    /// <summary>Every file of the payload, full paths in ordinal relative-path order.</summary>
    public static string[] EnumerateFiles(string directory)
    {
        string root = Path.GetFullPath(directory);
        return EnumerateEntries(root).Where(File.Exists)
            .OrderBy(path => Normalize(root, path), StringComparer.Ordinal).ToArray();
    }

    public static string Compute(string directory)
    {
        string root = Path.GetFullPath(directory);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(Domain);
        Span<byte> size = stackalloc byte[8];
        foreach (string file in EnumerateFiles(root))
        {
            hash.AppendData(Encoding.UTF8.GetBytes(Normalize(root, file) + "\0"));
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            BinaryPrimitives.WriteInt64LittleEndian(size, stream.Length);
            hash.AppendData(size);
            hash.AppendData(SHA256.HashData(stream));
        }
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>Throws unless the folder's content has exactly the identity <paramref name="expectedId"/>.</summary>
    public static void Require(string directory, string expectedId)
    {
        if (!IsPayloadId(expectedId)) throw new UnauthorizedAccessException("Invalid privileged payload identity.");
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Compute(directory)), Encoding.ASCII.GetBytes(expectedId)))
            throw new UnauthorizedAccessException("Privileged payload content does not match its identity.");
    }

    private static string Normalize(string root, string path) => Path.GetRelativePath(root, path).Replace('\\', '/');

    private static void RejectReparse(FileSystemInfo entry)
    {
        if (entry.Exists && (entry.Attributes.HasFlag(FileAttributes.ReparsePoint) || entry.LinkTarget is not null))
            throw new UnauthorizedAccessException("Privileged payload contains a reparse point: " + entry.FullName);
    }
}
