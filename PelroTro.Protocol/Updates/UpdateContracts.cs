using System.Text.Json;

namespace PelroTro.Protocol.Updates;

/// <summary>
/// Manifest describing a Connector release available on the update endpoint.
/// </summary>
public sealed record UpdateManifest(
    string Product,
    string Channel,
    string Version,
    string PackageUrl,
    string Sha256,
    long SizeBytes,
    DateTimeOffset PublishedAtUtc,
    string? Notes = null,
    bool IsRequired = false,
    // Optional installer package details.
    string? InstallerUrl = null,
    string? InstallerSha256 = null,
    long? InstallerSizeBytes = null,

    // Optional ZIP range data, kept as raw JSON.
    JsonElement? ZipRanges = null,

    // Optional service version.
    string? ServiceVersion = null
);

/// <summary>
/// Represents a package that has been prepared on the endpoint.
/// </summary>
public sealed record PreparedUpdate(
    string Product,
    string Channel,
    string Version,
    string PackagePath,
    string Sha256,
    DateTimeOffset PreparedAtUtc,
    string? Notes = null
);
