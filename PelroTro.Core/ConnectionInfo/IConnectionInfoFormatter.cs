/*
 * Turns a GatewayConnectionInfo into a single string through Format.
 */
namespace PelroTro.Core.ConnectionInfo;

public interface IConnectionInfoFormatter
{
    string Format(GatewayConnectionInfo connectionInfo);
}
