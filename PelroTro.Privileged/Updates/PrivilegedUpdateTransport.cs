/*
 * Immutable request and response messages for a privileged update flow, where staging returns a
 * ticket and version, and apply or discard requests refer back to that ticket.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroTro.Privileged.Updates;

public sealed record PrivilegedUpdateStageRequest(string ManifestBase64, string SignatureBase64, string PackageZipPath);
public sealed record PrivilegedUpdateStageResponse(string Ticket, string Version);
public sealed record PrivilegedUpdateApplyRequest(string Ticket, bool RestartHidden);
public sealed record PrivilegedUpdateApplyResponse(bool Accepted);
public sealed record PrivilegedUpdateDiscardRequest(string Ticket);
public sealed record PrivilegedUpdateMaintenanceRequest();
public sealed record PrivilegedUpdateMaintenanceResponse(bool Completed);
public sealed record PrivilegedLegacyCleanupRequest();
/// <summary>
/// Reports counts of deleted, retained and pending files next to the completion flag and an error
/// string.
/// </summary>
public sealed record PrivilegedLegacyCleanupResponse(bool Completed, int DeletedFiles, int RetainedFiles, int PendingFiles, string Error);
