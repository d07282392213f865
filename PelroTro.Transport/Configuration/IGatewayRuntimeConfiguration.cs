/*
 * Declares the current gateway options, a Changed event, and Apply, which returns the options that
 * result from local settings.
 */
using PelroTro.Core.Configuration;

namespace PelroTro.Transport.Configuration;

public interface IGatewayRuntimeConfiguration
{
    GatewayOptions Current { get; }

    event EventHandler? Changed;

    GatewayOptions Apply(GatewayLocalSettings settings);
}
