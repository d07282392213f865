/*
 * Route manager that accepts add and remove requests for any CIDR and completes them at once,
 * changing no routes.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PelroTro.Windows.Networking;

public sealed class StubRouteManager : IRouteManager
{
    public Task EnsureRouteAsync(string cidr, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public Task RemoveRouteAsync(string cidr, CancellationToken cancellationToken = default)
        => Task.CompletedTask;
}
