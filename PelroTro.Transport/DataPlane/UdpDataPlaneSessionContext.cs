using System.Net;

namespace PelroTro.Transport.DataPlane;

/// <summary>
/// Runtime session context for data-plane I/O.
/// </summary>
public sealed record UdpDataPlaneSessionContext(
    Guid SessionId,
    uint KeyId,
    IPEndPoint RelayEndpoint,
    UdpEndpointRole Role,
    byte[] SendKey,
    byte[] ReceiveKey,
    UdpSessionSecurityState? SecurityState = null);
