/*
 * Decides how a destination IP address is treated under a given RoutePolicy.
 */
using System.Net;

namespace PelroTro.Core.Routing;

public interface IRoutePolicyEvaluator
{
    RoutePolicyDecision EvaluateDestination(IPAddress destination, RoutePolicy policy);
}
