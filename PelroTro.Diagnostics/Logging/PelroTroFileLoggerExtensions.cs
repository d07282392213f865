/*
 * Adds one file logger provider per call, and its writer task starts immediately. The display ID
 * defaults to "unknown-id", with 2 days' retention, 20 MiB files, a 50 MiB total budget and hourly
 * maintenance by default. Settings not passed here keep the option type's defaults.
 */
using Microsoft.Extensions.Logging;
using PelroTro.Diagnostics.Diagnostics;

namespace PelroTro.Diagnostics.Logging;

public static class PelroTroFileLoggingBuilderExtensions
{
    public static ILoggingBuilder AddPelroTroFile(
        this ILoggingBuilder builder,
        string role,
        string logDirectory,
        LogLevel minimumLevel,
        string? displayId = null,
        int retentionDays = 2,
        long maxFileSizeBytes = 20 * 1024 * 1024,
        long maxTotalSizeBytes = 50 * 1024 * 1024,
        int maintenanceIntervalMinutes = 60)
    {
        builder.AddProvider(new PelroTroFileLoggerProvider(new PelroTroFileLoggerOptions
        {
            Role = role,
            DisplayId = displayId ?? "unknown-id",
            LogDirectory = logDirectory,
            MinimumLevel = minimumLevel,
            RetentionDays = retentionDays,
            MaxFileSizeBytes = maxFileSizeBytes,
            MaxTotalSizeBytes = maxTotalSizeBytes,
            MaintenanceIntervalMinutes = maintenanceIntervalMinutes
        }));

        return builder;
    }
}
