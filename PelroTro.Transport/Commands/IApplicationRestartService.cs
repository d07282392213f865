/*
 * Declares whether a restart is available, and scheduling one after a delay.
 */
namespace PelroTro.Transport.Commands;

public interface IApplicationRestartService
{
    bool IsAvailable { get; }
    void ScheduleRestart(TimeSpan delay);
}
