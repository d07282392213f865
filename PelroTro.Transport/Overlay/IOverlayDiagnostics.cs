using PelroTro.Protocol.Overlay;

namespace PelroTro.Transport.Overlay;

/// <summary>
/// Collects overlay health, packet, flow, and error data without storing traffic contents.
/// </summary>
public interface IOverlayDiagnostics
{
    /// <summary>
    /// Gets the latest overlay diagnostics snapshot.
    /// </summary>
    OverlayDiagnosticsSnapshot Snapshot { get; }

    /// <summary>
    /// Updates master-side overlay packet counters and connection status.
    /// </summary>
    /// <param name="sentPackets">Total packets sent by the master.</param>
    /// <param name="receivedPackets">Total packets received by the master.</param>
    /// <param name="droppedPackets">Total packets dropped by the master.</param>
    /// <param name="status">Current diagnostics status.</param>
    void UpdateMaster(long sentPackets, long receivedPackets, long droppedPackets, string status);

    /// <summary>
    /// Records one outbound master packet.
    /// </summary>
    /// <param name="bytes">Packet size in bytes.</param>
    void MasterPacketSent(long bytes);

    /// <summary>
    /// Records one inbound master packet.
    /// </summary>
    /// <param name="bytes">Packet size in bytes.</param>
    void MasterPacketReceived(long bytes);

    /// <summary>
    /// Records one master packet drop.
    /// </summary>
    /// <param name="reason">Redacted drop reason.</param>
    void MasterPacketDropped(string reason);

    /// <summary>
    /// Records one filtered master packet.
    /// </summary>
    /// <param name="reason">Redacted filter reason.</param>
    void MasterPacketFiltered(string reason);

    /// <summary>
    /// Records observed overlay round-trip or one-way latency.
    /// </summary>
    /// <param name="direction">Packet direction whose latency was measured.</param>
    /// <param name="latency">Observed latency.</param>
    void RecordOverlayLatency(OverlayPacketDirection direction, TimeSpan latency);

    /// <summary>
    /// Records that the overlay transport reconnected.
    /// </summary>
    void TransportReconnected();

    /// <summary>
    /// Records a newly opened TCP flow.
    /// </summary>
    void TcpFlowOpened();

    /// <summary>
    /// Records a closed TCP flow and its redacted metadata.
    /// </summary>
    /// <param name="endpoint">Endpoint summary.</param>
    /// <param name="duration">Flow duration.</param>
    /// <param name="clientBytes">Bytes sent by the client.</param>
    /// <param name="lanBytes">Bytes received from the LAN.</param>
    /// <param name="reason">Flow close reason.</param>
    void TcpFlowClosed(string endpoint, TimeSpan duration, long clientBytes, long lanBytes, string reason);

    /// <summary>
    /// Records bytes transferred from the client to the LAN.
    /// </summary>
    /// <param name="bytes">Byte count.</param>
    void TcpClientBytes(long bytes);

    /// <summary>
    /// Records bytes transferred from the LAN to the client.
    /// </summary>
    /// <param name="bytes">Byte count.</param>
    void TcpLanBytes(long bytes);

    /// <summary>
    /// Records TCP retransmissions.
    /// </summary>
    /// <param name="count">Retransmission count.</param>
    void TcpRetransmit(int count);

    /// <summary>
    /// Records pending TCP response count.
    /// </summary>
    /// <param name="count">Pending response count.</param>
    void TcpPendingResponses(int count);

    /// <summary>
    /// Records a dropped TCP response.
    /// </summary>
    void TcpResponseDropped();

    /// <summary>
    /// Records a packet for an unknown TCP flow.
    /// </summary>
    void TcpUnknownFlow();

    /// <summary>
    /// Records an overlay warning.
    /// </summary>
    /// <param name="message">Redacted warning message.</param>
    void RecordOverlayWarning(string message);

    /// <summary>
    /// Clears an overlay warning.
    /// </summary>
    /// <param name="message">Redacted warning message.</param>
    void ClearOverlayWarning(string message);
}
