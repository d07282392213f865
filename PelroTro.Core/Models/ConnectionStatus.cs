/*
 * Five connection states; a default value reads as Offline, the zero member.
 */
namespace PelroTro.Core.Models;

public enum ConnectionStatus
{
    Offline,
    Connecting,
    Online,
    Degraded,
    Error
}
