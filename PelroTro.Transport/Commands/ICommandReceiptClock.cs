/*
 * Declares a check of whether a received device command is still fresh.
 */
using PelroTro.Protocol.Commands;

namespace PelroTro.Transport.Commands;

public interface ICommandReceiptClock
{
    bool IsFresh(DeviceCommandDto command);
}
