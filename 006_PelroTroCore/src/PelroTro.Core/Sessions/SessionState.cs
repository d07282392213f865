namespace PelroTro.Core.Sessions;

public enum SessionState
{
    Created,
    Preparing,
    Active,
    Disconnecting,
    Disconnected,
    Failed
}
