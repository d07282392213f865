/*
 * Wraps update transport errors with a stage label in the message and classifies errors to choose
 * the delay before the next update check.
 */
using System.Net;
using PelroTro.Transport.Configuration;

namespace PelroTro.Transport.Updates;

internal sealed class UpdateTransportFailure(string stage, Exception inner)
    : HttpRequestException("Update transport failed (" + stage + "): " + inner.Message, inner)
{
    /// <summary>
    /// A missing status code or 502/503/504 counts as transient, but device authentication failures
    /// never do.
    /// </summary>
    internal static bool IsTransient(HttpRequestException error)
        => error is not DesktopDeviceAuthenticationException
           && error.StatusCode is null or HttpStatusCode.BadGateway
               or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout;

    /// <summary>
    /// Deferred checks and transient HTTP errors wait transportRetry; others, such as 404 or
    /// non-HTTP exceptions, wait regular.
    /// </summary>
    internal static TimeSpan NextCheckDelay(Exception error, TimeSpan regular, TimeSpan transportRetry)
        => error is ServiceUpdateCheckDeferredException
           || error is HttpRequestException http && IsTransient(http)
               ? transportRetry : regular;
}
