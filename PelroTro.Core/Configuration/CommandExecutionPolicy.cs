/*
 * Three execution policies, plus extra names that alias them, so ToString on an aliased value may
 * print either name.
 */
namespace PelroTro.Core.Configuration;

public enum CommandExecutionPolicy
{
    Denied,
    RequireConfirmation,
    Automatic,
    Off = Denied,
    Forbidden = Denied,
    Manual = RequireConfirmation,
    Confirm = RequireConfirmation,
    Unattended = Automatic
}

public enum DistributionProfile
{
    EngineerFull,
    GatewayOnly
}

public enum ServerFailoverPolicy
{
    Manual,
    AutoFailover,
    OrderedPriority
}
