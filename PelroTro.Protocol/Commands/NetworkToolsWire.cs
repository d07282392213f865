/*
 * Converts network-diagnostic requests and results to and from camel-cased JSON and enforces a
 * UTF-8 size limit for each direction. An oversized result is first shrunk by dropping hostnames.
 * Results being read are checked against schema, operation, count and sequence rules, and
 * ParseResult throws wherever TryParseResult returns false.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroTro.Protocol.Commands;

public static class NetworkToolsWire
{
    public const string ArgumentsKey = "networkToolsRequest";
    public const string StreamVersionArgument = "networkToolsStreamVersion";
    public const string ResultKind = "pelrotro.network-tools";
    public const int MaximumRequestBytes = 8 * 1024;
    public const int MaximumResultBytes = 64 * 1024;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Null properties are omitted,
    /// so a nulled HostName vanishes from the output. Nesting deeper than 16 levels fails as a
    /// JsonException.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        MaxDepth = 16
    };

    public static string SerializeRequest(NetworkToolsRequest request)
    {
        var serialized = JsonSerializer.Serialize(request, JsonOptions);
        // The limits count UTF-8 bytes, not characters, so non-ASCII text uses up the limit
        // faster.
        if (System.Text.Encoding.UTF8.GetByteCount(serialized) > MaximumRequestBytes)
            throw new ArgumentException("Запрос диагностики слишком большой.", nameof(request));
        return serialized;
    }

    public static NetworkToolsRequest ParseRequest(string json)
    {
        // Size is checked before parsing, so oversized input is never deserialized.
        if (string.IsNullOrWhiteSpace(json) || System.Text.Encoding.UTF8.GetByteCount(json) > MaximumRequestBytes)
            throw new ArgumentException("Недопустимый размер запроса диагностики.", nameof(json));
        try
        {
            // A JSON literal null deserializes to null and is reported as an empty request. This
            // ArgumentException is not caught by the JsonException handler below.
            return JsonSerializer.Deserialize<NetworkToolsRequest>(json, JsonOptions)
                   ?? throw new ArgumentException("Пустой запрос диагностики.", nameof(json));
        }
        catch (JsonException ex)
        {
            throw new ArgumentException("Некорректный запрос диагностики.", nameof(json), ex);
        }
    }

    public static string SerializeResult(NetworkToolsResult result)
    {
        var serialized = JsonSerializer.Serialize(result, JsonOptions);
        if (System.Text.Encoding.UTF8.GetByteCount(serialized) <= MaximumResultBytes)
            return serialized;

        // Keep the protocol envelope decodable while omitting hostnames rather than truncating JSON.
        var reduced = result with
        {
            Hosts = result.Hosts
                .Select(host => host with { HostName = null })
                .ToArray()
        };
        // If the result is still over the limit without hostnames, it is refused rather than
        // truncated.
        serialized = JsonSerializer.Serialize(reduced, JsonOptions);
        if (System.Text.Encoding.UTF8.GetByteCount(serialized) > MaximumResultBytes)
            throw new InvalidOperationException("Результат диагностики превышает безопасный размер.");
        return serialized;
    }

    public static NetworkToolsResult ParseResult(string json)
        => TryParseResult(json, out var result) ? result! : throw new InvalidDataException("Некорректный результат диагностики.");

    public static bool TryParseResult(string json, out NetworkToolsResult? result)
    {
        result = null;
        if (string.IsNullOrWhiteSpace(json) || System.Text.Encoding.UTF8.GetByteCount(json) > MaximumResultBytes)
            return false;
        try
        {
            var parsed = JsonSerializer.Deserialize<NetworkToolsResult>(json, JsonOptions);
            // Any failed rule rejects the whole result. Samples must be numbered 1, 2, 3 in order,
            // and a monitor result's Sequence must equal its sample count, e.g. three samples and
            // Sequence 3. Every other operation, monitor-stop included, needs no samples and
            // Sequence 0. Both monitor operations need a MonitorId of 32 hyphen-free hex digits
            // that is not Guid.Empty.
            if (parsed?.SchemaVersion != 1
                || parsed.Kind != ResultKind
                || parsed.Hosts is null
                || parsed.Hosts.Count > 256
                || parsed.Samples is null
                || parsed.Samples.Count > 120
                || parsed.TotalHostCount is < 1 or > 256
                || parsed.CheckedHostCount is < 0
                || parsed.CheckedHostCount > parsed.TotalHostCount
                || parsed.Hosts.Count > parsed.CheckedHostCount
                || parsed.Operation is not ("tcp" or "ping" or "monitor" or "monitor-stop" or "discover")
                || parsed.Hosts.Any(InvalidHost)
                || parsed.Sequence < 0
                || (parsed.Operation is "monitor" or "monitor-stop"
                    && (!Guid.TryParseExact(parsed.MonitorId, "N", out var monitorIdentity)
                        || monitorIdentity == Guid.Empty))
                || parsed.Samples.Any(sample => sample is null
                    || sample.Sequence < 1
                    || sample.Hosts is not { Count: 1 }
                    || sample.Hosts.Any(InvalidHost))
                || parsed.Samples.Select(sample => sample.Sequence).Where((sequence, index) => sequence != index + 1).Any()
                || (parsed.Operation == "monitor" && parsed.Sequence != parsed.Samples.Count)
                || (parsed.Operation != "monitor" && (parsed.Samples.Count > 0 || parsed.Sequence != 0)))
                return false;
            // result is assigned only after every check passes, so a false return leaves it null.
            result = parsed;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// A host is rejected if any of these holds: it is null, it has no probe list or more than 17
    /// probes, its address is blank or longer than 15 characters, or its hostname exceeds 64
    /// characters. It is also rejected if any probe has an unknown protocol or status, a negative
    /// elapsed time, or a port outside 1 to 65535.
    /// </summary>
    private static bool InvalidHost(NetworkToolsHostResult? host)
    {
        return host is null || host.Probes is null || host.Probes.Count > 17
               || string.IsNullOrWhiteSpace(host.Address) || host.Address.Length > 15
               || host.HostName is not null and { Length: > 64 }
               || host.Probes.Any(probe => probe is null
                   || probe.Protocol is not ("tcp" or "icmp")
                   || probe.Status is not ("open" or "reply" or "refused" or "timeout" or "unreachable" or "cancelled")
                   || probe.ElapsedMilliseconds < 0
                   || probe.Port is not null and < 1 or > 65535);
    }
}
