/*
 * Derives a diagnostics bundle's identity from its bytes and its zip manifest, then checks a
 * server storage receipt against that identity. Read hashes the whole stream and parses the single
 * manifest.json entry for the schema version and identity fields. It then rewinds the stream so
 * the caller can send the same bytes. Validate compares a receipt strictly for schema 2, but for
 * schema 1 it checks run and role only when the receipt supplies them. Both paths pass roles
 * through NormalizeRole so alias spellings compare equal.
 */
namespace PelroTro.Transport.Diagnostics;

public sealed record DiagnosticBundleIdentity(
    string Sha256, long SizeBytes, int SchemaVersion, string? PackageId, string? RunId, string? Role, string? SessionId, string? AttemptId, string? NodeId = null)
{
    public static DiagnosticBundleIdentity Read(Stream stream)
    {
        // Seeking is required because the stream is read from position 0 twice (hash, then zip)
        // and rewound again at the end.
        if (!stream.CanSeek) throw new ArgumentException("A seekable bundle stream is required.");
        stream.Position = 0;
        // Lowercase hex SHA-256 over the full stream; Validate later compares it to the receipt
        // ignoring case.
        var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
        stream.Position = 0;
        // leaveOpen keeps the caller's stream usable after the archive is disposed.
        using var archive = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Read, leaveOpen: true);
        var manifest = archive.Entries.Where(e => e.FullName.Equals("manifest.json", StringComparison.Ordinal)).ToArray();
        // Needs exactly one entry named exactly "manifest.json" (ordinal, so case matters) whose
        // uncompressed length is at most 1 MiB.
        if (manifest.Length != 1 || manifest[0].Length > 1024 * 1024) throw new InvalidDataException("Diagnostics bundle manifest is missing, duplicated or too large.");
        using var manifestStream = manifest[0].Open();
        using var document = System.Text.Json.JsonDocument.Parse(manifestStream, new() { MaxDepth = 32 });
        var root = document.RootElement;
        // Takes the first property whose name matches the key ignoring case; a non-string value
        // yields null instead of throwing.
        static string? Text(System.Text.Json.JsonElement root, string key) => root.EnumerateObject()
            .Where(p => p.Name.Equals(key, StringComparison.OrdinalIgnoreCase))
            .Select(p => p.Value.ValueKind == System.Text.Json.JsonValueKind.String ? p.Value.GetString() : null)
            .FirstOrDefault();
        var schema = root.EnumerateObject().FirstOrDefault(p => p.Name.Equals("schemaVersion", StringComparison.OrdinalIgnoreCase));
        // A missing, non-numeric or non-Int32 schemaVersion counts as 1, so a quoted "2" is read
        // as version 1.
        var version = schema.Value.ValueKind == System.Text.Json.JsonValueKind.Number && schema.Value.TryGetInt32(out var n)
            ? n : 1;
        if (version is > 2 or < 1) throw new InvalidDataException("Unsupported diagnostics bundle schema.");
        // AppRunId takes precedence over runId when both are present; the size is the whole stream
        // length, not the manifest's.
        var result = new DiagnosticBundleIdentity(sha, stream.Length, version, Text(root, "packageId"),
            Text(root, "AppRunId") ?? Text(root, "runId"), NormalizeRole(Text(root, "role")), Text(root, "sessionId"), Text(root, "attemptId"), Text(root, "nodeId"));
        // Version 2 must name package, run and role, while version 1 may leave every identity
        // field null.
        if (version == 2 && (string.IsNullOrWhiteSpace(result.PackageId) || string.IsNullOrWhiteSpace(result.RunId) || string.IsNullOrWhiteSpace(result.Role)))
            throw new InvalidDataException("Version 2 diagnostic identity is incomplete.");
        // Rewound so the caller uploads the same bytes that were hashed.
        stream.Position = 0;
        return result;
    }

    /// <summary>
    /// Throws InvalidDataException on any mismatch. For every schema, the receipt must be accepted,
    /// stored and timestamped, and its hash, size, session and attempt must all match.
    /// </summary>
    public void Validate(DiagnosticBundleUploadResponse? receipt)
    {
        if (receipt is not { Accepted: true, Stored: true } || receipt.ServerReceivedAtUtc == default
            || !string.Equals(Sha256, receipt.Sha256, StringComparison.OrdinalIgnoreCase) || SizeBytes != receipt.SizeBytes
            || !Same(SessionId, receipt.SessionId) || !Same(AttemptId, receipt.AttemptId))
            throw new InvalidDataException("Diagnostics storage receipt does not match the submitted package.");
        if (SchemaVersion == 2 && (!Same(PackageId, receipt.PackageId) || !Same(RunId, receipt.RunId) || !Same(Role, NormalizeRole(receipt.Role))))
            throw new InvalidDataException("Diagnostics storage receipt has missing or mismatched package/run/role identity.");
        // Legacy receipts without a run id or role pass; only values the receipt actually carries
        // are compared.
        if (SchemaVersion == 1 && ((!string.IsNullOrEmpty(receipt.RunId) && !Same(RunId, receipt.RunId))
            || (!string.IsNullOrEmpty(receipt.Role) && !Same(Role, NormalizeRole(receipt.Role)))))
            throw new InvalidDataException("Legacy diagnostics storage receipt identity does not match.");
    }
    /// <summary>
    /// Ordinal equality that treats null and empty as equal, e.g. Same(null, "") is true but
    /// Same("A", "a") is false.
    /// </summary>
    private static bool Same(string? left, string? right) => string.Equals(string.IsNullOrEmpty(left) ? null : left, string.IsNullOrEmpty(right) ? null : right, StringComparison.Ordinal);

    /// <summary>
    /// Lowercases and folds aliases: "Master" becomes "engineer" and "gateway" becomes "client".
    /// Empty gives null, and any other role is returned lowercased.
    /// </summary>
    private static string? NormalizeRole(string? role) => role?.ToLowerInvariant() switch
    {
        "master" or "engineer" => "engineer", "gateway" or "client" => "client",
        null or "" => null,
        _ => role.ToLowerInvariant()
    };
}
