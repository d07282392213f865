/*
 * Writes crash reports as UTF-8 text files into a PelroTro folder under the user's
 * application-data directory and returns the path written. Both public methods share the report
 * body from BuildReport and differ only in file name and kind label. Write stamps the name with
 * local time to the second, so two reports for one role in the same second overwrite each other.
 * WriteStartupFailure uses one fixed name per role, so each startup failure replaces the previous
 * one.
 */
using System.Text;

namespace PelroTro.Diagnostics.Runtime;

public static class CrashReportWriter
{
    public static string Write(string role, string kind, Exception exception)
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelroTro");
        // Creating the folder first is required because WriteAllText throws when the directory is
        // missing; it does nothing if the folder already exists.
        Directory.CreateDirectory(directory);

        var path = Path.Combine(
            directory,
            $"crash-{role}-{DateTime.Now:yyyyMMdd-HHmmss}.txt");

        File.WriteAllText(path, BuildReport(role, kind, exception), Encoding.UTF8);
        return path;
    }

    public static string WriteStartupFailure(string role, Exception exception)
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelroTro");
        Directory.CreateDirectory(directory);

        // No timestamp here, so only the latest startup failure per role is kept.
        var path = Path.Combine(directory, "startup-fatal-" + role + ".txt");

        File.WriteAllText(path, BuildReport(role, "startup-fatal", exception), Encoding.UTF8);
        return path;
    }

    private static string BuildReport(string role, string kind, Exception exception)
    {
        var builder = new StringBuilder();
        builder.AppendLine("PelroTro crash report");
        builder.AppendLine($"Role: {role}");
        builder.AppendLine($"Kind: {kind}");
        builder.AppendLine($"Local time: {DateTimeOffset.Now:O}");
        builder.AppendLine($"UTC time: {DateTimeOffset.UtcNow:O}");
        builder.AppendLine($"Machine: {Environment.MachineName}");
        builder.AppendLine($"User: {Environment.UserName}");
        builder.AppendLine($"OS: {Environment.OSVersion}");
        builder.AppendLine($"Process path: {Environment.ProcessPath}");
        builder.AppendLine($"Current directory: {Environment.CurrentDirectory}");
        builder.AppendLine();
        // Exception.ToString includes type, message, stack trace and inner exceptions.
        builder.AppendLine(exception.ToString());
        return builder.ToString();
    }
}
