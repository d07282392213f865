/*
 * Declares a journal with info, warning and error message methods and a read-only list of entries.
 */
namespace PelroTro.Diagnostics.Events;

public interface IEventJournal
{
    IReadOnlyList<EventLogEntry> Entries { get; }

    void Info(string message);

    void Warning(string message);

    void Error(string message);
}
