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
}
