/*
 * Turns whether a local subnet overlaps into a fixed decision: an overlap blocks preflight, and no
 * overlap blocks nothing.
 */
namespace PelroTro.Core.Routing;

public static class LocalRouteOverlapPolicy
{
    public static LocalRouteOverlapDecision Evaluate(bool hasLocalOverlap)
    {
        // Both outcomes leave RequiresPreferredTunnelRoute false, so only BlocksPreflight and the
        // policy name differ.
        return hasLocalOverlap
            ? new LocalRouteOverlapDecision(BlocksPreflight: true, RequiresPreferredTunnelRoute: false, PolicyName: "block-overlapping-local-subnet")
            : new LocalRouteOverlapDecision(BlocksPreflight: false, RequiresPreferredTunnelRoute: false, PolicyName: "no-overlap");
    }
}

public sealed record LocalRouteOverlapDecision(
    bool BlocksPreflight,
    bool RequiresPreferredTunnelRoute,
    string PolicyName);
