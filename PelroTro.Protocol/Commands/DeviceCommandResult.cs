namespace PelroTro.Protocol.Commands;

public enum DeviceCommandResult
{
    Accepted,
    Succeeded,
    Failed,
    Rejected,
    Unsupported,
    Cancelled,
    TimedOut,
    Conflict,
    NoChanges,
    Promised,
    RequiresConfirmation,

    Success = Succeeded,
    Completed = Succeeded,
    Failure = Failed
}
