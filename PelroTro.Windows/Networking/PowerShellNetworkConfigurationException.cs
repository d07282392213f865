/*
 * Turns a failed PowerShell network command result into an exception with redacted, length-capped
 * diagnostics. FromResult is the only way to build one: it redacts stdout and stderr, looks for a
 * structured error record printed as one JSON line, redacts that record's fields, picks a
 * classification code from marker strings, and passes everything to the private constructor. The
 * message prefers the record's message, then stderr, then stdout.
 */
using System.Text.Json;

namespace PelroTro.Windows.Networking;

public sealed class PowerShellNetworkConfigurationException
    : InvalidOperationException
{
    /// <summary>
    /// Per-string character cap. Longer text is cut to this length and gets one ellipsis character
    /// appended.
    /// </summary>
    private const int MaxDiagnosticTextLength = 4096;

    private PowerShellNetworkConfigurationException(
        string operation,
        int exitCode,
        string? errorCode,
        string stdout,
        string stderr,
        PowerShellErrorRecord? record)
        : base(BuildMessage(operation, exitCode, record, stdout, stderr))
    {
        Operation = operation;
        ExitCode = exitCode;
        ErrorCode = errorCode;
        Stdout = stdout;
        Stderr = stderr;
        ExceptionType = record?.ExceptionType;
        FullyQualifiedErrorId = record?.FullyQualifiedErrorId;
        Category = record?.Category;
        ScriptStackTrace = record?.ScriptStackTrace;
        PositionMessage = record?.PositionMessage;
    }

    public string Operation { get; }
    public int ExitCode { get; }
    public string? ErrorCode { get; }
    public string Stdout { get; }
    public string Stderr { get; }
    public string? ExceptionType { get; }
    public string? FullyQualifiedErrorId { get; }
    public string? Category { get; }
    public string? ScriptStackTrace { get; }
    public string? PositionMessage { get; }

    /// <summary>
    /// A new dictionary is built and redacted on each read. Operation appears under both "stage"
    /// and "operation", and ErrorCode is left out.
    /// </summary>
    public IReadOnlyDictionary<string, object?> Metadata => Diagnostics.Diagnostics.DiagnosticRedactor.RedactMetadata(new Dictionary<string, object?>
    {
        ["stage"] = Operation,
        ["operation"] = Operation,
        ["exitCode"] = ExitCode,
        ["stdout"] = Stdout,
        ["stderr"] = Stderr,
        ["exceptionType"] = ExceptionType,
        ["fullyQualifiedErrorId"] = FullyQualifiedErrorId,
        ["category"] = Category,
        ["scriptStackTrace"] = ScriptStackTrace,
        ["positionMessage"] = PositionMessage
    });

    public static PowerShellNetworkConfigurationException FromResult(string operation, PowerShellCommandResult result)
    {
        // A blank or null name falls back to a fixed placeholder, so the message and
        // classification always have operation text.
        operation = string.IsNullOrWhiteSpace(operation) ? "unknown-operation" : operation.Trim();
        var stdout = RedactAndLimit(result.Stdout);
        var stderr = RedactAndLimit(result.Stderr);
        // The raw stdout is searched before stderr, so a record found on stdout wins. The record's
        // fields are redacted in the next step.
        var record = ParseErrorRecord(result.Stdout) ?? ParseErrorRecord(result.Stderr);
        if (record is not null)
        {
            record = record with
            {
                ExceptionType = RedactAndLimit(record.ExceptionType),
                FullyQualifiedErrorId = RedactAndLimit(record.FullyQualifiedErrorId),
                Category = RedactAndLimit(record.Category),
                Message = RedactAndLimit(record.Message),
                ScriptStackTrace = RedactAndLimit(record.ScriptStackTrace),
                PositionMessage = RedactAndLimit(record.PositionMessage)
            };
        }

        return new PowerShellNetworkConfigurationException(
            operation,
            result.ExitCode,
            Classify(operation, record, stdout, stderr),
            stdout,
            stderr,
            record);
    }

    /// <summary>
    /// If the record's message, stderr and stdout are all blank, the message ends after the exit
    /// code, e.g. "PowerShell network operation 'x' failed with exit code 1."
    /// </summary>
    private static string BuildMessage(string operation, int exitCode, PowerShellErrorRecord? record, string stdout, string stderr)
    {
        var text = record?.Message;
        if (string.IsNullOrWhiteSpace(text))
        {
            text = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
        }

        return string.IsNullOrWhiteSpace(text)
            ? $"PowerShell network operation '{operation}' failed with exit code {exitCode}."
            : $"PowerShell network operation '{operation}' failed with exit code {exitCode}: {text.Trim()}";
    }

    private static string Classify(string operation, PowerShellErrorRecord? record, string stdout, string stderr)
    {
        // Inputs are joined with spaces and lowercased, so the checks below are case-insensitive
        // substring tests. Null fields join as empty text. Checks run in order and the first match
        // wins.
        var text = string.Join(' ', new[] { operation, record?.FullyQualifiedErrorId, record?.Category, record?.Message, stdout, stderr }).ToLowerInvariant();
        if (text.Contains("pelrotro_adapter_not_found") || text.Contains("adapter not found"))
        {
            return "WINDOWS_ADAPTER_NOT_FOUND";
        }

        if (text.Contains("pelrotro_nettcpip_not_ready") || (text.Contains("nettcpip") && text.Contains("not ready")))
        {
            return "WINDOWS_NETTCPIP_NOT_READY";
        }

        if (text.Contains("permissiondenied") || text.Contains("unauthorizedaccess") || text.Contains("access is denied") || text.Contains("отказано в доступе"))
        {
            return "WINDOWS_ADMIN_RIGHTS_REQUIRED";
        }

        if (text.Contains("pelrotro_address_verify_failed") || text.Contains("instance already exists") || text.Contains("address conflict"))
        {
            return "WINDOWS_ADDRESS_CONFIG_FAILED";
        }

        if (text.Contains("pelrotro_route_not_preferred"))
        {
            return "WINDOWS_ROUTE_NOT_PREFERRED";
        }

        // When nothing earlier matched, any operation whose name contains "route" lands here. For
        // example, "set-route" with unrelated stderr gives WINDOWS_ROUTE_CONFIG_FAILED.
        if (text.Contains("pelrotro_route_verify_failed") || operation.Contains("route", StringComparison.OrdinalIgnoreCase))
        {
            return "WINDOWS_ROUTE_CONFIG_FAILED";
        }

        return "POWERSHELL_NETWORK_CONFIG_FAILED";
    }

    /// <summary>
    /// Lines are scanned from last to first. The first one that is a whole JSON object with the
    /// PelroTroPowerShellError flag set to true is returned, so the latest record wins.
    /// </summary>
    private static PowerShellErrorRecord? ParseErrorRecord(string value)
    {
        foreach (var line in (value ?? string.Empty).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Reverse())
        {
            if (!line.StartsWith('{') || !line.EndsWith('}'))
            {
                continue;
            }

            try
            {
                // Web defaults match camel-case names case-insensitively, so
                // {"pelroTroPowerShellError":true,...} binds. Unparseable JSON is skipped by the
                // empty catch.
                var record = JsonSerializer.Deserialize<PowerShellErrorRecord>(line, new JsonSerializerOptions(JsonSerializerDefaults.Web));
                if (record?.PelroTroPowerShellError == true)
                {
                    return record;
                }
            }
            catch (JsonException)
            {
            }
        }

        return null;
    }

    private static string? RedactAndLimit(string? value)
    {
        var text = Diagnostics.Diagnostics.DiagnosticRedactor.RedactText(value).Trim();
        // Example: a 5000-character text becomes its first 4096 characters plus "…", 4097
        // characters in total.
        return text.Length <= MaxDiagnosticTextLength ? text : text[..MaxDiagnosticTextLength] + "…";
    }

    /// <summary>
    /// Shape of the JSON error line. The boolean flag separates it from other JSON objects a script
    /// may print.
    /// </summary>
    private sealed record PowerShellErrorRecord(
        bool PelroTroPowerShellError,
        string? ExceptionType,
        string? FullyQualifiedErrorId,
        string? Category,
        string? Message,
        string? ScriptStackTrace,
        string? PositionMessage);
}
