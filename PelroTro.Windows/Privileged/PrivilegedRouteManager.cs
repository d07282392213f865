/*
 * Sends route additions through the privileged client, tagged with the adapter's lease, and hands
 * route removals to the adapter. Both paths normalize the CIDR first.
 */
using PelroTro.Privileged;
using PelroTro.Windows.Networking;

namespace PelroTro.Windows.Privileged;

public sealed class PrivilegedRouteManager : IRouteManager
{
    private IPrivilegedClient _client;
    private PrivilegedTunnelAdapter _adapter;
    public PrivilegedRouteManager(IPrivilegedClient client, PrivilegedTunnelAdapter adapter) { _client = client; _adapter = adapter; }
    public Task EnsureRouteAsync(string cidr, CancellationToken cancellationToken = default) { return ChangeAsync("network.route.add", cidr, cancellationToken); }
    /// <summary>
    /// This method is not async, so an invalid CIDR throws directly to the caller, while in
    /// EnsureRouteAsync the same exception is carried by the returned task.
    /// </summary>
    public Task RemoveRouteAsync(string cidr, CancellationToken cancellationToken = default) { return _adapter.RemoveRouteAsync(PrivilegedNetworkValidation.NormalizeRoute(cidr), cancellationToken); }
    private async Task ChangeAsync(string operation, string cidr, CancellationToken cancellationToken) { await _client.CallAsync<NetworkRouteRequest, NetworkEmptyResponse>(operation, new(_adapter.RequireLease(), PrivilegedNetworkValidation.NormalizeRoute(cidr)), cancellationToken).ConfigureAwait(false); }
}
