/*
 * Gives every category a logger that writes through one shared provider into a single file. Each
 * entry is one line: UTC timestamp, level, category, message and, if present, the exception's type
 * and message. Before each append, a file over 5 MB is moved over service.log.previous, so at most
 * one older copy is kept.
 */
using Microsoft.Extensions.Logging;

namespace PelroTro.PrivilegedService.Diagnostics;

/// <summary>
/// Writes the service log to <c>service.log</c> in the protected state folder, rolling it over to
/// <c>service.log.previous</c> past 5 MB.
/// </summary>
internal sealed class ProtectedServiceLog(string stateDirectory) : ILoggerProvider
{
    private const long MaximumBytes = 5 * 1024 * 1024;
    private readonly object _gate = new();
    private readonly string _path = Path.Combine(stateDirectory, "service.log");

    public ILogger CreateLogger(string categoryName) => new Logger(this, categoryName);

    public void Dispose()
    {
    }

    private void Write(LogLevel level, string category, string message, Exception? error)
    {
        var line = DateTime.UtcNow.ToString("O") + " " + level + " " + category + ": " + message +
                   (error is null ? "" : " | " + error.GetType().Name + ": " + error.Message) + Environment.NewLine;
        // The size check, the rename and the append share one lock, so concurrent loggers cannot
        // interleave a rollover with a write.
        lock (_gate)
        {
            try
            {
                if (File.Exists(_path) && new FileInfo(_path).Length > MaximumBytes)
                    File.Move(_path, _path + ".previous", true);
                File.AppendAllText(_path, line);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Logging must never take the service down.
            }
        }
    }

    private sealed class Logger(ProtectedServiceLog owner, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Trace and Debug entries are dropped, and None never logs.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information && logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            owner.Write(logLevel, category, formatter(state, exception), exception);
        }
    }
}
