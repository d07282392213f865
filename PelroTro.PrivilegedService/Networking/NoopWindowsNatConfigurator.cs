/*
 * Implements IWindowsNatConfigurator without doing any work: both EnsureGatewayNatAsync overloads
 * and RemoveGatewayNatAsync return an already-completed task and ignore every argument, including
 * the cancellation token.
 */
using PelroTro.Windows.Networking;

namespace PelroTro.PrivilegedService.Networking;

/// <summary>The engineer tunnel adapter never publishes Windows NAT: every call does nothing.</summary>
public sealed class NoopWindowsNatConfigurator : IWindowsNatConfigurator
{
    public Task EnsureGatewayNatAsync(string adapterName, string localAddressCidr, string natName,
        CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task EnsureGatewayNatAsync(string adapterName, string localAddressCidr, string natName,
        string externalAddress, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task RemoveGatewayNatAsync(string natName, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;
}
