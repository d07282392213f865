/*
 * Contract for taking one sample of the system's idle state per call.
 */
namespace PelroTro.Transport.Runtime;

public interface ISystemIdleMonitor
{
    SystemIdleSnapshot Sample();
}
