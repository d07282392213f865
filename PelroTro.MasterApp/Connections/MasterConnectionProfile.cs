/*
 * Plain data for one remembered gateway connection and its routes, written as-is to the store's
 * JSON file and deep-copied by the store on each read and write.
 */
namespace PelroTro.MasterApp.Connections;

public sealed class MasterConnectionProfile
{
    public string GatewayId { get; set; } = string.Empty;

    public string DisplayId { get; set; } = string.Empty;

    public string ServerName { get; set; } = string.Empty;

    public string LocalName { get; set; } = string.Empty;

    public string LastPublishedSubnet { get; set; } = string.Empty;

    public List<MasterConnectionRoute> Routes { get; set; } = [];

    public bool AllowDiscoveryTraffic { get; set; }

    /// <summary>
    /// Null stays distinct from false through cloning and the JSON file.
    /// </summary>
    public bool? AllowBroadcastTraffic { get; set; }

    public bool? AllowMulticastTraffic { get; set; }

    public bool IsFavorite { get; set; }

    /// <summary>
    /// When the JSON lacks these fields, AddedAtUtc keeps the construction time and LastSeenAtUtc
    /// the minimum date, which ranks such a profile lowest in the store's saved order unless it has
    /// open or connect times.
    /// </summary>
    public DateTimeOffset AddedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    public DateTimeOffset LastSeenAtUtc { get; set; } = DateTimeOffset.MinValue;

    public DateTimeOffset? LastOpenedAtUtc { get; set; }

    public DateTimeOffset? LastConnectedAtUtc { get; set; }
}

public sealed class MasterConnectionRoute
{
    public string Destination { get; set; } = string.Empty;

    public string Note { get; set; } = string.Empty;
}
