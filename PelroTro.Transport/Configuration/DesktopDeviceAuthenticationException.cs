/*
 * Reports an HTTP authentication failure with a Permanent flag and an optional retry time; a
 * permanent one stops WebSocket endpoint failover.
 */
using System.Net;

namespace PelroTro.Transport.Configuration;

public sealed class DesktopDeviceAuthenticationException(
    string message,
    bool permanent,
    HttpStatusCode? statusCode = null,
    Exception? innerException = null,
    DateTimeOffset? retryAfterUtc = null) :
    HttpRequestException(message, innerException, statusCode)
{
    public bool Permanent { get; } = permanent;
    public DateTimeOffset? RetryAfterUtc { get; } = retryAfterUtc;
}
