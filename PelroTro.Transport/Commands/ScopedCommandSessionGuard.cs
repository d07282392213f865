/*
 * Decides whether a command tied to a session may run here. Commands with no sessionId argument
 * always pass. Otherwise the control plane must report a matching active session within five
 * seconds.
 */
using PelroTro.Core.Sessions;
using PelroTro.Protocol.Commands;
using PelroTro.Transport.ControlPlane;

namespace PelroTro.Transport.Commands;

public static class ScopedCommandSessionGuard
{
    public static async Task<bool> IsAllowedAsync(DeviceCommandDto command, string localDeviceId, IControlPlaneClient? controlPlane, CancellationToken cancellationToken)
    {
        // With a sessionId, a command is rejected if any check fails: the ID must be a non-empty
        // GUID, the target must be this device, an owner must be given, and a control plane must
        // be present.
        if (command.Arguments is null || !command.Arguments.TryGetValue("sessionId", out var value)) return true; if (!Guid.TryParse(value, out var sessionId) || sessionId == Guid.Empty || !string.Equals(command.TargetDeviceId, localDeviceId, StringComparison.Ordinal) || !command.Arguments.TryGetValue("ownerMasterDeviceId", out var owner) || string.IsNullOrWhiteSpace(owner) || controlPlane is null) return false;
        // A linked token caps the lookup at five seconds while still honouring the caller's
        // cancellation.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); timeout.CancelAfter(TimeSpan.FromSeconds(5));
        // Only a session that matches ID, Active state, this gateway and the stated owner allows
        // the command.
        try { return (await controlPlane.GetGatewaySessionsAsync(localDeviceId, timeout.Token).WaitAsync(timeout.Token).ConfigureAwait(false)).Any(session => session.SessionId == sessionId && session.State == SessionState.Active && string.Equals(session.GatewayId, localDeviceId, StringComparison.Ordinal) && string.Equals(session.MasterDeviceId, owner, StringComparison.Ordinal)); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; } catch { return false; }
    }
}
