/*
 * Declares a store of the current incoming engineer activity, whose Changed event carries the new
 * value or null.
 */
namespace PelroTro.Transport.Commands;

public interface IIncomingEngineerActivityStore
{
    IncomingEngineerActivity? Current { get; }
    event Action<IncomingEngineerActivity?> Changed;
    void Record(string deviceId, string displayId, string machineName, string engineerName, DateTimeOffset? receivedAtUtc = null);
}
