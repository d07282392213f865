using System.Collections.Frozen;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace PelroTro.Privileged.Installation;

/// <summary>Immutable publisher inventory authorizing exactly one canonical release shape.</summary>
[SupportedOSPlatform("windows")]
public sealed class ReleaseFileInventory
{
    public const string FileName = ".pelrotro-release-files.json";
    private readonly ReadOnlyDictionary<string, IReadOnlySet<string>> _files;
    private readonly FrozenDictionary<string, FrozenDictionary<string, long>> _sizes;

    internal PrivilegedRole Role { get; }
    internal bool IsProtectedCanonical { get; }
    public string? PrivilegedPayloadId { get; }
    internal IReadOnlyDictionary<string, IReadOnlySet<string>> Files => _files;

    private ReleaseFileInventory(PrivilegedRole role, Dictionary<string, HashSet<string>> files,
        Dictionary<string, Dictionary<string, long>> sizes, bool protectedCanonical,
        string? privilegedPayloadId)
    {
        Role = role;
        IsProtectedCanonical = protectedCanonical;
        PrivilegedPayloadId = privilegedPayloadId;
        // Frozen copies compare ignoring case to follow Windows file name semantics.
        _files = new(files.ToDictionary(item => item.Key, item => (IReadOnlySet<string>)item.Value.ToFrozenSet(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase));
        _sizes = sizes.ToFrozenDictionary(item => item.Key, item => item.Value.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
    }

    public static ReleaseFileInventory LoadCanonical(PrivilegedRole role)
    {
        InstallerMigrationCleanup.RequireCanonicalProcess(role);
        return LoadProtected(role);
    }

    public bool MatchesProgramFile(string relativePath, string sha256)
    {
        // Malformed input yields false, never an exception, for the public caller.
        if (sha256 is null || sha256.Length != 64 || !sha256.All(char.IsAsciiHexDigit)) return false;
        try
        {
            string path = ValidateRelativeProgramPath(relativePath ?? "", Role);
            return _files.TryGetValue(path, out var hashes) && hashes.Contains(sha256);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException) { return false; }
    }

    /// <summary>
    /// Sizes are optional per entry, so a hash listed without sizeBytes never matches this
    /// overload. The first call returns false on any invalid path, so the second, unguarded
    /// validation only runs on paths already accepted.
    /// </summary>
    internal bool MatchesProgramFile(string relativePath, string sha256, long sizeBytes)
        => MatchesProgramFile(relativePath, sha256) && _sizes.TryGetValue(ValidateRelativeProgramPath(relativePath, Role), out var hashes)
           && hashes.TryGetValue(sha256, out var expected) && expected == sizeBytes;

    internal static ReleaseFileInventory LoadProtected(PrivilegedRole role)
    {
        string root = InstallerMigrationCleanup.CanonicalRoleRoot(role), path = Path.Combine(root, FileName);
        // The lock lives until return, spanning the ACL checks and both file opens.
        using var protectedPath = InstallerMigrationCleanup.LockAncestors(path);
        NativeTrustedAcl.Require(path);
        foreach (var ancestor in InstallerMigrationCleanup.AncestorsThrough(root,
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)))
            NativeTrustedAcl.Require(ancestor);
        using var inventoryHandle = InstallerMigrationCleanup.OpenVerified(path, false, false);
        using var stream = new FileStream(inventoryHandle, FileAccess.Read, 65536, false);
        // Empty files and files over 4 MiB (4,194,304 bytes) are refused before parsing.
        if (stream.Length <= 0 || stream.Length > 4 * 1024 * 1024) throw new InvalidDataException("Invalid release inventory size.");
        using var document = JsonDocument.Parse(stream);
        var inventory = Parse(role, document.RootElement, protectedCanonical: true);
        // Verify the live role executable's complete digest under its protected handle.
        string live = Path.Combine(root, InstallerMigrationCleanup.RoleExecutableName(role));
        NativeTrustedAcl.Require(live);
        using var liveHandle = InstallerMigrationCleanup.OpenVerified(live, false, false);
        using var liveStream = new FileStream(liveHandle, FileAccess.Read, 65536, false);
        // Convert.ToHexString yields uppercase digits while stored hashes are lowercase. The set
        // compares ignoring case, so both forms match. The indexer cannot miss here because Parse
        // requires the role executable entry.
        if (!inventory.Files[InstallerMigrationCleanup.RoleExecutableName(role)]
                .Contains(Convert.ToHexString(SHA256.HashData(liveStream))))
            throw new InvalidDataException("The canonical role executable is not in the publisher release inventory.");
        return inventory;
    }

    internal static ReleaseFileInventory Parse(PrivilegedRole role, string json)
    {
        using var document = JsonDocument.Parse(json);
        return Parse(role, document.RootElement, protectedCanonical: false);
    }

    private static ReleaseFileInventory Parse(PrivilegedRole role, JsonElement root, bool protectedCanonical)
    {
        if (role is not (PrivilegedRole.Engineer or PrivilegedRole.Gateway)) throw new InvalidDataException("Unknown migration product.");
        string productRole = role == PrivilegedRole.Engineer ? "engineer" : "gateway";
        if (root.ValueKind != JsonValueKind.Object || root.GetProperty("role").GetString() != productRole) throw new InvalidDataException("Release inventory belongs to a different product.");
        string? payloadId = root.TryGetProperty("privilegedPayloadId", out var payload) ? payload.GetString() : null;
        if (payloadId is not null && !ProtectedPayloadIdentity.IsPayloadId(payloadId)) throw new InvalidDataException("Invalid publisher privileged payload identity.");
        var files = root.GetProperty("files");
        // Between 1 and 20,000 entries are allowed.
        if (files.ValueKind != JsonValueKind.Array || files.GetArrayLength() is <= 0 or > 20_000) throw new InvalidDataException("Invalid release inventory entry count.");
        var result = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        var sizes = new Dictionary<string, Dictionary<string, long>>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files.EnumerateArray())
        {
            string relative = ValidateRelativeProgramPath(file.GetProperty("relativePath").GetString() ?? "", role);
            string sha = file.GetProperty("sha256").GetString() ?? "";
            if (sha.Length != 64 || !sha.All(char.IsAsciiHexDigit)) throw new InvalidDataException("Invalid program file SHA-256.");
            // One path may carry several accepted hashes. Hashes are stored lowercase; lookups
            // ignore case.
            if (!result.TryGetValue(relative, out var hashes)) result.Add(relative, hashes = new(StringComparer.OrdinalIgnoreCase));
            hashes.Add(sha.ToLowerInvariant());
            if (file.TryGetProperty("sizeBytes", out var sizeElement))
            {
                // Sizes range from 0 to 1 GiB (1,073,741,824 bytes).
                if (!sizeElement.TryGetInt64(out long size) || size is < 0 or > 1024L * 1024 * 1024)
                    throw new InvalidDataException("Invalid program file size.");
                if (!sizes.TryGetValue(relative, out var byHash)) sizes.Add(relative, byHash = new(StringComparer.OrdinalIgnoreCase));
                // The same path and hash may repeat, but they must agree on size.
                if (byHash.TryGetValue(sha, out long previous) && previous != size) throw new InvalidDataException("Conflicting publisher file sizes.");
                byHash[sha] = size;
            }
        }
        // LoadProtected indexes this entry directly, so its absence must fail here.
        if (!result.ContainsKey(InstallerMigrationCleanup.RoleExecutableName(role)))
            throw new InvalidDataException("Release inventory lacks its own product executable.");
        return new(role, result, sizes, protectedCanonical, payloadId);
    }

    internal static string ValidateRelativeProgramPath(string relative, PrivilegedRole role)
    {
        // The limit is 240 characters. A colon also excludes drive prefixes and alternate data
        // streams.
        if (relative.Length is <= 0 or > 240 || relative[0] is '/' or '\\' || relative.Contains(':') || relative.Any(character => char.IsControl(character) || "<>\"|?*".Contains(character)))
            throw new InvalidDataException("Invalid relative program path.");
        string[] parts = relative.Replace('\\', '/').Split('/');
        foreach (string part in parts)
        {
            // Windows strips trailing dots and spaces, so such a component would alias another
            // name. Empty parts come from doubled or trailing separators.
            if (part.Length == 0 || part is "." or ".." || part.EndsWith('.') || part.EndsWith(' '))
                throw new InvalidDataException("Invalid relative program component.");
            // Only the text before the first dot is checked, so "nul.dll" and "con.x.dll" are also
            // rejected.
            string fileBase = part.Split('.')[0];
            if (fileBase.Equals("CON", StringComparison.OrdinalIgnoreCase) || fileBase.Equals("PRN", StringComparison.OrdinalIgnoreCase) || fileBase.Equals("AUX", StringComparison.OrdinalIgnoreCase) || fileBase.Equals("NUL", StringComparison.OrdinalIgnoreCase) || fileBase.Equals("CONIN$", StringComparison.OrdinalIgnoreCase) || fileBase.Equals("CONOUT$", StringComparison.OrdinalIgnoreCase)
                || fileBase.Length == 4 && (fileBase.StartsWith("COM", StringComparison.OrdinalIgnoreCase) || fileBase.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) && fileBase[3] is >= '0' and <= '9' or '\u00B2' or '\u00B3' or '\u00B9')
                throw new InvalidDataException("Reserved program filename.");
            // This applies to every component, so a data folder anywhere in the path is refused,
            // not only as the final name.
            if (new[] { "credentials", "data", "logs", "cache", "diagnostics", "diagnostics-queue", "engineer-account", "rdp-credentials", "sftp-layout", "sftp-navigation", "lan-adapter-preferences", ".pelrotro-privileged", "Privileged" }.Contains(part, StringComparer.OrdinalIgnoreCase))
                throw new InvalidDataException("User or shared-service data cannot be a cleanup program entry.");
        }
        // The trailing dot limits the match to the other role's exact base name, with any
        // extension.
        string fileName = parts[^1], otherExe = Path.GetFileNameWithoutExtension(InstallerMigrationCleanup.OtherRoleExecutableName(role)) + ".";
        if (fileName.StartsWith(otherExe, StringComparison.OrdinalIgnoreCase) || fileName.StartsWith("PelroTro.PrivilegedService", StringComparison.OrdinalIgnoreCase) || fileName.StartsWith(".pelrotro-", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Another product or migration metadata cannot be a cleanup entry.");
        string extension = Path.GetExtension(fileName);
        if (!fileName.EndsWith(".deps.json", StringComparison.OrdinalIgnoreCase) && !fileName.EndsWith(".runtimeconfig.json", StringComparison.OrdinalIgnoreCase) && !new[] { ".exe", ".dll", ".pdb", ".sys" }.Contains(extension, StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException("Only publisher program bytes are eligible for migration cleanup.");
        // Path.Combine rejoins with the Windows separator, so "a/b.dll" and "a\b.dll" map to the
        // same inventory key.
        return Path.Combine(parts);
    }
}
