using System;
using System.Collections.Generic;

namespace PelroTro.Protocol.Commands;

/// <summary>
/// Snapshot of the local network state: the selected interface, the published
/// route, the probe target, the temporary address and the adapters and issues
/// captured at that moment.
/// </summary>
public sealed record ClientLanSnapshotDto(
    DateTimeOffset CapturedAtUtc,
    string SelectedInterfaceId,
    string PublishedRoute,
    string ProbeTarget,
    string TemporaryAddress,
    int TemporaryPrefixLength,
    bool TemporaryAddressActive,
    IReadOnlyList<ClientLanAdapterDto> Adapters,
    IReadOnlyList<ClientLanIssueDto> Issues);

/// <summary>
/// Single probe entry in a scan: address, whether it answered, the round-trip
/// time and an error text.
/// </summary>
public sealed record ClientLanScanReplyDto(
    string Address,
    bool Responded,
    long? RoundtripTimeMs,
    string Error);

/// <summary>
/// Result of an adapter selection.
/// </summary>
public sealed record ClientLanSelectionDto(
    string InterfaceId,
    bool Ready,
    string Message,
    bool UserChoice = false);

/// <summary>
/// One issue found on the local network, with a code, a severity and a message.
/// </summary>
public sealed record ClientLanIssueDto(
    string Code,
    string Severity,
    string Message);
