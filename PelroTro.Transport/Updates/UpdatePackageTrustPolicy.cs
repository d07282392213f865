/*
 * Decides whether update manifest and package URLs, or a redirected manifest response, may be
 * used. Every URL first passes TryGetApprovedUri, which requires an absolute URL with a host and
 * no user info or fragment, and HTTPS unless the compatibility policy allows its HTTP origin.
 * Approved pairs are trusted when the policy's SameOrigin check matches them. With auto failover
 * on, they are also trusted when both match configured server entries. GetSafeHostForLog
 * separately reduces a URL to host and port for logging.
 */
using System.Net.Sockets;
using PelroTro.Core.Configuration;
using PelroTro.Transport.Configuration;

namespace PelroTro.Transport.Updates;

internal static class UpdatePackageTrustPolicy
{
    public static bool IsTrustedPackageUri(string manifestUrl, string packageUrl,
        string? insecureHttpCompatibilityOrigin = null,
        ServerConnectionOptions? serverOptions = null)
    {
        // The package URL is checked only after the manifest URL is approved, and failing either
        // check makes the result false.
        if (!TryGetApprovedUri(manifestUrl, insecureHttpCompatibilityOrigin, out var manifest)
            || !TryGetApprovedUri(packageUrl, insecureHttpCompatibilityOrigin, out var package))
            return false;
        // Without server options only the same-origin case can succeed; with them, a manifest on
        // the primary server and a package on a fallback server can pass.
        return InsecureHttpCompatibilityPolicy.SameOrigin(manifest, package)
               || serverOptions is not null
                  && IsConfiguredAlias(manifest, serverOptions)
                  && IsConfiguredAlias(package, serverOptions);
    }

    public static bool IsTrustedManifestResponse(string requestedUrl, Uri effectiveUri,
        PelroTro.Core.Configuration.ServerConnectionOptions options)
    {
        if (!TryGetApprovedUri(requestedUrl, options.InsecureHttpCompatibilityOrigin, out var requested)
            || !TryGetApprovedUri(effectiveUri.AbsoluteUri,
                   options.InsecureHttpCompatibilityOrigin, out var redirected)
            || !string.Equals(requested.PathAndQuery, redirected.PathAndQuery, StringComparison.Ordinal))
            return false;
        return InsecureHttpCompatibilityPolicy.SameOrigin(requested, redirected)
               || IsConfiguredAlias(requested, options) && IsConfiguredAlias(redirected, options);
    }

    /// <summary>
    /// Always false while auto failover is off. A null fallback list counts as empty, and entries
    /// that fail to parse or fail approval never match.
    /// </summary>
    private static bool IsConfiguredAlias(Uri target, ServerConnectionOptions options)
        => options.AutoFailoverEnabled
           && new[] { options.ServerBaseUrl }.Concat(options.FallbackBaseUrls ?? Array.Empty<string>())
               .Any(value => Uri.TryCreate(value, UriKind.Absolute, out var configured)
                             && TryGetApprovedUri(value,
                                   options.InsecureHttpCompatibilityOrigin, out _)
                             && InsecureHttpCompatibilityPolicy.SameOrigin(configured, target));

    /// <summary>
    /// Returns only host and port, so the path, query and any credentials never reach the log. A
    /// URL with user info or without a host gives "invalid", and an HTTPS URL without an explicit
    /// port reports 443.
    /// </summary>
    public static string GetSafeHostForLog(string packageUrl)
    {
        if (!Uri.TryCreate(packageUrl, UriKind.Absolute, out var uri)
            || !string.IsNullOrEmpty(uri.UserInfo) || string.IsNullOrWhiteSpace(uri.IdnHost))
            return "invalid";
        return $"{uri.IdnHost}:{uri.Port}";
    }

    private static bool TryGetApprovedUri(string? value, string? insecureHttpCompatibilityOrigin, out Uri? uri)
    {
        // Only scheme and authority plus "/" go to Allows, so the path cannot affect the HTTP
        // decision.
        if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || string.IsNullOrWhiteSpace(uri.IdnHost)
            || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment)
            || (!uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && !InsecureHttpCompatibilityPolicy.Allows(
                    new Uri(uri.GetLeftPart(UriPartial.Authority) + "/"), insecureHttpCompatibilityOrigin)))
        {
            // TryCreate may already have set the value, so it is reset to keep callers from using
            // a rejected URI.
            uri = null;
            return false;
        }
        return true;
    }
}
