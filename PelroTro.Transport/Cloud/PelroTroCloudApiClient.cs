/*
 * Declares immutable records for engineer-profile cloud sync state, an account-to-account
 * transition and a sync outcome, plus two InvalidOperationException subtypes that let catch blocks
 * tell revision conflicts from merge conflicts.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using PelroTro.Diagnostics;

namespace PelroTro.Transport.Cloud;

/// <summary>
/// PendingProfiles and Transition default to null, so a state built from an account and baselines
/// alone carries neither.
/// </summary>
public sealed record EngineerCloudSyncState(
    string? LastAccountId,
    IReadOnlyDictionary<string, EngineerCloudProfile> Baselines,
    IReadOnlyDictionary<string, EngineerCloudProfile>? PendingProfiles = null,
    EngineerCloudTransition? Transition = null);

public sealed record EngineerCloudTransition(
    string? FromAccountId,
    string? ToAccountId,
    EngineerCloudProfile Before,
    EngineerCloudProfile Target);

/// <summary>
/// Clients defaults to zero when omitted.
/// </summary>
public sealed record EngineerCloudSyncResult(
    string State,
    string Message,
    int Clients = 0);

public sealed class EngineerCloudRevisionConflictException(string message) : InvalidOperationException(message);

public sealed class EngineerCloudMergeConflictException(string message) : InvalidOperationException(message);
