/*
 * Session lifecycle states; the later names alias earlier ones, so Connected equals Active.
 */
namespace PelroTro.Core.Sessions;

public enum SessionState
{
    Created,
    Preparing,
    Active,
    Disconnecting,
    Disconnected,
    Failed,
    Authenticating = Created,
    Connecting = Preparing,
    Connected = Active,
    InSession = Active,
    Ended = Disconnected
}
