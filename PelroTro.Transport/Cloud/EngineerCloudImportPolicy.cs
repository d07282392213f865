/*
 * Provides checks used before a cloud import: whether a connection is already active or under way,
 * and which single remote site, if any, a display id names.
 */
using PelroTro.Protocol.Control;

namespace PelroTro.Transport.Cloud;

public static class EngineerCloudImportPolicy
{
    public static bool IsConnectionBusy(
        bool connected,
        bool connecting,
        PelroTro.Core.Sessions.SessionState? state)
        => connected
            || connecting
            || state is PelroTro.Core.Sessions.SessionState.Connecting
                or PelroTro.Core.Sessions.SessionState.Authenticating
                or PelroTro.Core.Sessions.SessionState.Connected
                or PelroTro.Core.Sessions.SessionState.InSession;

    public static SiteStatusDto? FindUniqueConnectableSite(
        IEnumerable<SiteStatusDto> sites,
        string displayId,
        string? thisDeviceId)
    {
        // Only the site's id is normalized here, so callers must pass displayId already
        // normalized; Take(2) is enough to tell one match from several, and zero or two matches
        // give null.
        SiteStatusDto[] matches = sites
            .Where(site =>
                EngineerCloudProfile.NormalizeDisplayId(site.DisplayId) == displayId &&
                !string.Equals(site.GatewayId, thisDeviceId, StringComparison.OrdinalIgnoreCase) &&
                RemoteSiteConnectionPolicy.IsConnectableClient(site))
            .Take(2)
            .ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }
}
