/*
 * Declares network probing: one call probes a single target and returns a detailed result, the
 * other probes a CIDR subnet and returns only true or false.
 */
using PelroTro.Diagnostics.Runtime;

namespace PelroTro.Diagnostics.Network;

public interface ILanProbeService
{
    Task<LanProbeResult> ProbeAsync(string target, CancellationToken cancellationToken = default);

    Task<bool> ProbeSubnetAsync(string cidr, CancellationToken cancellationToken = default);
}
