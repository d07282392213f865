/*
 * Masks values for the keys token, password, secret, privateKey and authorization, ignoring case,
 * in both JSON and key=value forms. For example `password=abc;x` becomes `password=[REDACTED];x`.
 * Null or empty input returns an empty string.
 */
using System.Text.RegularExpressions;

namespace PelroTro.Diagnostics.Logging;

public static partial class LogRedactor
{
    [GeneratedRegex("(?i)(\"(?:token|password|secret|privateKey|authorization)\"\\s*:\\s*)\"[^\"]*\"")]
    private static partial Regex SensitiveJsonValueRegex();

    [GeneratedRegex("(?i)\\b(token|password|secret|privateKey|authorization)\\s*=\\s*[^\\s,;]+")]
    private static partial Regex SensitiveKeyValueRegex();

    public static string Redact(string message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return string.Empty;
        }

        var redacted = SensitiveJsonValueRegex().Replace(message, "$1\"[REDACTED]\"");
        redacted = SensitiveKeyValueRegex().Replace(redacted, "$1=[REDACTED]");
        return redacted;
    }
}
