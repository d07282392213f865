using PelroTro.Protocol.Sessions;

namespace PelroTro.Transport.Sessions;

public sealed partial class ControlPlaneSessionManager
{
    /// <summary>A resumed session keeps the latest access snapshot when the server reply carries none.</summary>
    private CreateSessionResponse WithAccess(CreateSessionResponse response)
    {
        // The latest snapshot is substituted without calling Accept, so SnapshotReceived is not
        // raised a second time for it.
        if (response.Access is null && _accessLevels?.LatestSnapshot is { } latest)
            return response with { Access = latest };
        _accessLevels?.Accept(response.Access);
        return response;
    }
}
