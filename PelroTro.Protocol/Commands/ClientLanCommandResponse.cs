namespace PelroTro.Protocol.Commands;

/// <summary>
/// JSON message of a client LAN command result: outcome, text, the snapshot after
/// the command, scan replies and the adapter selection when the command made one.
/// </summary>
public sealed record ClientLanCommandResponse(
    bool Success,
    string Message,
    ClientLanSnapshotDto? Snapshot,
    IReadOnlyList<ClientLanScanReplyDto>? ScanReplies = null,
    ClientLanSelectionDto? Selection = null);
