using PelroTro.Core.Models;
using PelroTro.Core.Sessions;

namespace PelroTro.Protocol.Sessions;

/// <summary>
/// Every field after SelectedTransport defaults to null, so callers may omit any of them; consumers
/// must handle each as absent.
/// </summary>
public sealed record CreateSessionResponse(
    Guid SessionId,
    SessionState State,
    TransportMode SelectedTransport,
    string? GatewayId = null,
    // ── Master 身份（A-11-A Slice 5，来自 sessions.master_device_id）
    // 让 ViewerConnectionInfo 在打开会话时直接落地 viewer 看到的远端设备名称
    string? MasterDeviceId = null,
    string? MasterDisplayId = null,
    string? MasterName = null,
    UdpDataPlaneCredentialsDto? UdpDataPlane = null,
    // ── M-11 路线 A Phase 1.5：连接方账号绑定（来自 sessions.user_id）
    // 让 viewer 端可以即时知道这条会话归属哪个账号
    Guid? UserId = null,
    // ── M-11 路线 A Phase 1.5 协议版本拦截：Master 版本号（来自 sessions.master_version）
    string? MasterVersion = null,
    // ── M-11-A-3 Android 端权限预检：Master 权限快照
    // 让 Android viewer 端可以快速预检 viewer 是否有 RemoteControl/FileTransfer 权限
    AccessSnapshotDto? Access = null,
    // ── P3 权限 permit：GatewayServer 签发给 Master 的本 session 操作权限
    // 由 GatewayEdge.NotifyMasterAccessPermit（clientId==masterDeviceId 时）写入
    AccessPermitDto? AccessPermit = null);

/// <summary>
/// SendKey and ReceiveKey are secrets, so keep them out of logs. ExpiresAtUtc is an absolute
/// instant to compare against the current UTC time.
/// </summary>
public sealed record UdpDataPlaneCredentialsDto(
    int ProtocolVersion,
    string RelayHost,
    int RelayPort,
    uint KeyId,
    string SendKey,
    string ReceiveKey,
    DateTimeOffset ExpiresAtUtc);
