/*
 * Cleans a list of published services. It drops entries with a blank host or protocol or a port
 * outside 1–65535, trims the text fields, can remove one bundled demo endpoint, and then
 * deduplicates by host, port and protocol, ignoring case.
 */
namespace PelroTro.Protocol.Control;

public static class PublishedServiceCatalog
{
    private const string LegacyDemoHost = "192.168.1.10";
    private const int LegacyDemoPort = 502;

    public static IReadOnlyList<PublishedServiceDto> Normalize(
        IEnumerable<PublishedServiceDto>? services,
        bool removeLegacyBundledDefaults = false)
    {
        // Null input is treated as empty, and ports such as 0 or 70000 are filtered out.
        var normalized = (services ?? Array.Empty<PublishedServiceDto>())
            .Where(service => !string.IsNullOrWhiteSpace(service.Host) &&
                              service.Port is > 0 and <= 65535 &&
                              !string.IsNullOrWhiteSpace(service.Protocol))
            .Select(service => new PublishedServiceDto(
                service.Name.Trim(),
                service.Host.Trim(),
                service.Port,
                service.Protocol.Trim()))
            .ToList();

        var legacyDemoEndpoints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (removeLegacyBundledDefaults)
        {
            // An endpoint is marked only when both listed names appear at that exact host and
            // port; either name alone keeps it.
            legacyDemoEndpoints = normalized
                .Where(service => string.Equals(service.Host, LegacyDemoHost, StringComparison.OrdinalIgnoreCase) &&
                                  service.Port == LegacyDemoPort)
                .GroupBy(EndpointKey, StringComparer.OrdinalIgnoreCase)
                .Where(group => group.Any(service => string.Equals(service.Name, "Демо Modbus TCP", StringComparison.OrdinalIgnoreCase)) &&
                                group.Any(service => string.Equals(service.Name, "Modbus TCP", StringComparison.OrdinalIgnoreCase)))
                .Select(group => group.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        // Removal comes before deduplication, so every entry on a marked endpoint goes, whatever
        // its protocol; DistinctBy keeps the first entry per key.
        return normalized
            .Where(service => !legacyDemoEndpoints.Contains(EndpointKey(service)))
            .DistinctBy(ServiceKey, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static string EndpointKey(PublishedServiceDto service) =>
        $"{service.Host}:{service.Port}";

    private static string ServiceKey(PublishedServiceDto service) =>
        $"{EndpointKey(service)}:{service.Protocol}";
}
