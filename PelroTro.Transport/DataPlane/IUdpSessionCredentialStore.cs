using PelroTro.Protocol.Sessions;

namespace PelroTro.Transport.DataPlane;

public interface IUdpSessionCredentialStore
{
    void Set(
        Guid sessionId,
        UdpEndpointRole role,
        UdpDataPlaneCredentialsDto credentials);

    bool TryGet(
        Guid sessionId,
        out UdpSessionCredential credential);

    void Remove(Guid sessionId);

    /// <summary>Keeps the keys the control plane issued to this engineer for a UDP session.</summary>
    void Store(Guid sessionId, UdpDataPlaneCredentialsDto credentials)
        => Set(sessionId, UdpEndpointRole.Engineer, credentials);
}
