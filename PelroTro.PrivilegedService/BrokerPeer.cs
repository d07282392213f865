using Microsoft.Win32.SafeHandles;

namespace PelroTro.PrivilegedService;

/// <summary>
/// A verified broker client. Holds the client's process handle so that a reused process id can
/// never be mistaken for the original owner.
/// </summary>
internal sealed class BrokerPeer
{
    private readonly SafeProcessHandle _process;

    internal BrokerPeer(NetworkClientIdentity owner, bool maintenance, SafeProcessHandle process)
    {
        Owner = owner;
        Maintenance = maintenance;
        _process = process;
    }

    public NetworkClientIdentity Owner { get; }

    /// <summary>The caller is an installer migration bridge copy, not the installed role application.</summary>
    public bool Maintenance { get; }

    public bool IsAlive => NativeProcess.IsRunning(_process);

    public void RequireAlive()
    {
        if (!IsAlive)
            throw new InvalidOperationException("PelroTro client process " + Owner.ProcessId + " has exited.");
    }
}
