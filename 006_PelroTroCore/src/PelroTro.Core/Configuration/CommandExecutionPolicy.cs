namespace PelroTro.Core.Configuration;

public enum CommandExecutionPolicy
{
    Denied,
    RequireConfirmation,
    Automatic
}

public enum DistributionProfile
{
    EngineerFull,
    GatewayOnly
}

public enum ServerFailoverPolicy
{
    Manual,
    AutoFailover
}
