/*
 * Lists the outcomes of choosing a LAN adapter: selected, invalid routes, no match, ambiguous, or
 * needing configuration.
 */
namespace PelroTro.Transport.Configuration;

public enum LanAdapterResolutionStatus
{
    Selected,
    InvalidRoutes,
    NoMatch,
    Ambiguous,
    NeedsConfiguration
}
