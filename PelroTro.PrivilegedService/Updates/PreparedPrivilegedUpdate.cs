namespace PelroTro.PrivilegedService.Updates;

/// <summary>A verified, extracted release waiting in the protected staging folder; <see cref="Id"/> is its ticket.</summary>
public sealed record PreparedPrivilegedUpdate(
    string Id,
    string Role,
    string Version,
    string Sha256,
    string StageDirectory,
    string PayloadDirectory);
