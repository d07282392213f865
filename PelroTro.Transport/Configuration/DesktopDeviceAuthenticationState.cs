/*
 * Lists the desktop device's authentication states, with explicit values from 0 to 4.
 */
namespace PelroTro.Transport.Configuration;

public enum DesktopDeviceAuthenticationState
{
    Unauthenticated = 0,
    Authenticating = 1,
    Authenticated = 2,
    Backoff = 3,
    AuthFailed = 4
}
