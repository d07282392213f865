/*
 * Cleans transport status, warning and error strings for telemetry. An older running status
 * carrying packet counters collapses to a plain status. The placeholder words for "none" become
 * empty. Error strings that only describe expected packet filtering are cleared, so they are not
 * reported as errors.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace PelroTro.Transport.Diagnostics;

public static partial class SessionTelemetryNormalization
{
    public static string CanonicalTransportStatus(string? status)
    {
        var value = status?.Trim() ?? string.Empty;
        return LegacyRunningCounters().IsMatch(value)
            ? "работает"
            : value;
    }

    public static string NormalizeWarning(string? message)
    {
        var value = message?.Trim() ?? string.Empty;
        return value.Equals("нет", StringComparison.OrdinalIgnoreCase)
            || value.Equals("none", StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : value;
    }

    public static string NormalizeError(string? message)
    {
        // Reuses warning normalization first, so trimming and the "none" placeholders apply before
        // the filter check.
        var value = NormalizeWarning(message);
        return IsExpectedPacketFilter(value) ? string.Empty : value;
    }

    public static bool IsExpectedPacketFilter(string? message)
    {
        var value = message?.Trim() ?? string.Empty;
        if (value.Equals("не IPv4 пакет", StringComparison.OrdinalIgnoreCase)
            || value.Equals("UDP multicast запрещён настройками подключения", StringComparison.OrdinalIgnoreCase)
            || value.Equals("UDP broadcast запрещён настройками подключения", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        const string Prefix = "адрес вне выбранных маршрутов: ";
        if (!value.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var address = value[Prefix.Length..];
        return IPAddress.TryParse(address, out var parsed)
            && parsed.AddressFamily == AddressFamily.InterNetwork
            && parsed.ToString().Equals(address, StringComparison.Ordinal);
    }

    /// <summary>
    /// Anchored to the whole string, with any number of digits per counter and optional whitespace
    /// after each comma.
    /// </summary>
    [GeneratedRegex(
        @"\Aработает:\s*отправлено [0-9]+,\s*принято [0-9]+,\s*отброшено [0-9]+\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LegacyRunningCounters();
}
