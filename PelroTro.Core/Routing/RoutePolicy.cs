/*
 * Checks a destination address against a policy's CIDR strings and allows it at the first block
 * that contains it, otherwise denies it. FromPublishedSubnet builds a policy with zero or one
 * entry.
 */
using System.Net;

namespace PelroTro.Core.Routing;

public sealed record RoutePolicy(IReadOnlyList<string> AllowedCidrs)
{
    public static RoutePolicy Empty { get; } = new(Array.Empty<string>());

    /// <summary>
    /// Null, empty or whitespace input gives the shared empty policy, which the evaluator denies
    /// for every destination. Other input is only trimmed, not validated.
    /// </summary>
    public static RoutePolicy FromPublishedSubnet(string? publishedSubnet)
    {
        return string.IsNullOrWhiteSpace(publishedSubnet)
            ? Empty
            : new RoutePolicy([publishedSubnet.Trim()]);
    }
}

public sealed record RoutePolicyDecision(bool IsAllowed, string Reason)
{
    public static RoutePolicyDecision Allow(string reason) => new(true, reason);

    public static RoutePolicyDecision Deny(string reason) => new(false, reason);
}

public sealed class RoutePolicyEvaluator : IRoutePolicyEvaluator
{
    public RoutePolicyDecision EvaluateDestination(IPAddress destination, RoutePolicy policy)
    {
        if (policy.AllowedCidrs.Count == 0)
        {
            return RoutePolicyDecision.Deny("No published subnet is allowed for this session.");
        }

        foreach (var value in policy.AllowedCidrs)
        {
            // Entries that fail to parse are skipped rather than causing a deny, so the result
            // depends only on the entries that do parse.
            if (CidrBlock.TryParse(value, out var cidr) && cidr is not null && cidr.Contains(destination))
            {
                return RoutePolicyDecision.Allow($"Destination is inside {cidr}.");
            }
        }

        return RoutePolicyDecision.Deny("Destination is outside the published industrial subnet.");
    }
}
