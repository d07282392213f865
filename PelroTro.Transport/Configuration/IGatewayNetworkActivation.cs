/*
 * Declares per-session network requests: each is made for a session, confirmed with a request id,
 * queried by session and cleared, and an event is raised on change.
 */
namespace PelroTro.Transport.Configuration;

public interface IGatewayNetworkActivation
{
    event EventHandler? NetworkRequestChanged;

    bool IsNetworkRequested(Guid sessionId);

    bool IsNetworkRequestKnown(Guid sessionId);

    Guid? GetNetworkRequestId(Guid sessionId);

    void RequestNetwork(Guid sessionId, string? engineerDeviceId = null);

    void ConfirmNetwork(Guid sessionId, Guid requestId);

    void ClearNetworkRequest();
}
