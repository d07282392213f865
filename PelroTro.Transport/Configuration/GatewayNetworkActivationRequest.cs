/*
 * Reads a command-argument dictionary to decide whether network activation was asked for, whether
 * the automatic adapter choice must be validated and which session the request belongs to. It also
 * checks a LAN snapshot for a ready adapter. Each argument check starts from IsRequested, so an
 * absent or false activateNetwork value makes all of them false.
 */
using PelroTro.Protocol.Commands;

namespace PelroTro.Transport.Configuration;

public static class GatewayNetworkActivationRequest
{
    public const string Argument = "activateNetwork";
    public const string AutomaticAdapterArgument = "lanAdapterSelection";
    public const string AutomaticAdapterValue = "automatic";

    /// <summary>
    /// True only when the value parses as a boolean true, in any letter case; values such as "1" or
    /// "yes" count as not requested.
    /// </summary>
    public static bool IsRequested(IReadOnlyDictionary<string, string> arguments)
    {
        return arguments.TryGetValue(Argument, out var value) && bool.TryParse(value, out var requested) && requested;
    }

    public static bool RequiresAutomaticAdapterValidation(IReadOnlyDictionary<string, string> arguments)
    {
        return IsRequested(arguments) &&
            arguments.TryGetValue(AutomaticAdapterArgument, out var value) &&
            string.Equals(value, AutomaticAdapterValue, StringComparison.Ordinal);
    }

    /// <summary>
    /// Checks run in order, and any failure returns false with sessionId left as Guid.Empty: the
    /// scope must be exactly "session", the owner must not be blank, and the id must parse to a
    /// non-empty Guid.
    /// </summary>
    public static bool TryGetSession(IReadOnlyDictionary<string, string> arguments, out Guid sessionId)
    {
        sessionId = Guid.Empty;

        return IsRequested(arguments) &&
            arguments.TryGetValue("configurationScope", out var scope) &&
            scope == "session" &&
            arguments.TryGetValue("ownerMasterDeviceId", out var owner) &&
            !string.IsNullOrWhiteSpace(owner) &&
            arguments.TryGetValue("sessionId", out var rawSessionId) &&
            Guid.TryParse(rawSessionId, out sessionId) &&
            sessionId != Guid.Empty;
    }

    /// <summary>
    /// Adapter ids match case-insensitively. A missing snapshot, a blank id or an id not in the
    /// snapshot means not ready; otherwise the route compatibility check decides.
    /// </summary>
    public static bool IsAdapterReady(ClientLanSnapshotDto? snapshot, string interfaceId, IReadOnlyList<string> routes)
    {
        if (snapshot is null || string.IsNullOrWhiteSpace(interfaceId))
        {
            return false;
        }

        var adapter = snapshot.Adapters.FirstOrDefault(item =>
            string.Equals(item.Id, interfaceId, StringComparison.OrdinalIgnoreCase));

        return adapter is not null && RouteAwareLanAdapterSelector.IsCompatible(adapter, routes);
    }
}
