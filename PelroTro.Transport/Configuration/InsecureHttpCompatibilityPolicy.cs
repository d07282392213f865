using System.Net;

namespace PelroTro.Transport.Configuration;

/// <summary>One exact LAN HTTP origin that is never implied by DNS/TLS fallback.</summary>
public static class InsecureHttpCompatibilityPolicy
{
    /// <summary>True only when the origin is identical to the administrator-configured LAN origin.</summary>
    public static bool Allows(Uri origin, string? configuredOrigin)
        => TryNormalize(configuredOrigin, out var configured)
           && IsPlainHttpIpOrigin(origin)
           && string.Equals(origin.Host, configured.Host, StringComparison.OrdinalIgnoreCase)
           && origin.Port == configured.Port;

    /// <summary>Validates/canonicalizes only the exact plain-HTTP IP origin accepted by the setting name.</summary>
    public static bool TryNormalize(string? value, out Uri origin)
    {
        // Callers must check the return value, because the out value is null on failure.
        origin = null!;
        // The value is trimmed before parsing, so surrounding whitespace from a setting does not
        // cause rejection.
        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var candidate) || !IsPlainHttpIpOrigin(candidate)) return false;
        origin = new Uri(candidate.GetLeftPart(UriPartial.Authority) + "/");
        return true;
    }

    /// <summary>Registration and command HTTP must use the same first explicit origin.</summary>
    public static bool SameOrigin(Uri left, Uri right)
        => string.Equals(left.Scheme, right.Scheme, StringComparison.OrdinalIgnoreCase)
           && string.Equals(left.Host, right.Host, StringComparison.OrdinalIgnoreCase)
           && left.Port == right.Port;

    /// <summary>
    /// Any path other than "/", any query, fragment or credentials, or a DNS name instead of an IP
    /// literal makes the origin unacceptable.
    /// </summary>
    private static bool IsPlainHttpIpOrigin(Uri origin)
        => origin.IsAbsoluteUri
           && origin.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
           && IPAddress.TryParse(origin.Host, out _)
           && origin.Port is > 0 and <= ushort.MaxValue
           && origin.UserInfo.Length == 0
           && origin.AbsolutePath == "/"
           && origin.Query.Length == 0
           && origin.Fragment.Length == 0;
}
