/*
 * Declares the gateway access policy store; setting a password and disabling both return the
 * resulting policy.
 */
namespace PelroTro.Transport.Configuration;

public interface IGatewayAccessPolicyStore
{
    GatewayAccessPolicy Current { get; }

    GatewayAccessPolicy SetPassword(string password);

    GatewayAccessPolicy Disable();
}
