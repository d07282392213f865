/*
 * A positional record holding one point-in-time view of overlay traffic: master-link packet and
 * byte counters and rates, TCP flow counts and rates, latencies, transport reconnects, and the
 * last drop reason and warning text.
 */
using System;
using PelroTro.Protocol.Overlay;

namespace PelroTro.Transport.Overlay;

/// <summary>
/// MasterFilteredPackets is the only optional parameter. It defaults to 0, so code that passes just
/// the earlier values still builds. As a record, two snapshots with equal values compare equal.
/// </summary>
public sealed record OverlayDiagnosticsSnapshot(
    long MasterSentPackets,
    long MasterReceivedPackets,
    long MasterDroppedPackets,
    long MasterSentBytes,
    long MasterReceivedBytes,
    double MasterSendBytesPerSecond,
    double MasterReceiveBytesPerSecond,
    string MasterStatus,
    int ActiveTcpFlows,
    long TcpClientBytes,
    long TcpLanBytes,
    double TcpClientBytesPerSecond,
    double TcpLanBytesPerSecond,
    long TcpRetransmits,
    int TcpPendingResponses,
    long TcpDroppedResponses,
    long TcpUnknownFlows,
    string LastTcpFlowSummary,
    double LastMasterToGatewayLatencyMs,
    double LastGatewayToMasterLatencyMs,
    double AverageMasterToGatewayLatencyMs,
    double AverageGatewayToMasterLatencyMs,
    long TransportReconnects,
    DateTimeOffset? LastTransportReconnectUtc,
    string LastDropReason,
    string LastWarning,
    long MasterFilteredPackets = 0);
