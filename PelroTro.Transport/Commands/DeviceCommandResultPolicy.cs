/*
 * Classifies command results: Succeeded, Failed, Rejected, TimedOut and Cancelled end a command;
 * any other value does not.
 */
using PelroTro.Protocol.Commands;

namespace PelroTro.Transport.Commands;

public static class DeviceCommandResultPolicy
{
    public static bool IsTerminal(DeviceCommandResult result) => result is DeviceCommandResult.Succeeded or DeviceCommandResult.Failed or DeviceCommandResult.Rejected or DeviceCommandResult.TimedOut or DeviceCommandResult.Cancelled;
}
