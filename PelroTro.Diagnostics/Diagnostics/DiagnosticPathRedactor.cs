/*
 * Replaces file-system paths in free text with "[path]" or, when keyed, a tag holding 20
 * characters of an OperationTrace opaque reference.
 */
using System.Text.RegularExpressions;

namespace PelroTro.Diagnostics.Diagnostics;

internal static class DiagnosticPathRedactor
{
    private static readonly Regex Paths = new(
        @"(?<![\p{L}\p{N}_])(?:[A-Za-z]:[\\/]|\\\\|/(?!/))(?:(?!\(\s*0x[0-9A-Fa-f]{8}\s*\))[^\r\n""'<>|:])*",
        RegexOptions.Compiled,
        TimeSpan.FromMilliseconds(100));

    public static string Redact(string text, bool keyed)
    {
        try
        {
            return Paths.Replace(text, match =>
            {
                // Trailing whitespace inside the match is put back after the placeholder.
                var body = match.Value.TrimEnd();
                var suffix = match.Value[body.Length..];
                return (keyed
                    ? "[path:" + OperationTrace.OpaqueRef("path", body)[..20] + "]"
                    : "[path]") + suffix;
            });
        }
        catch (RegexMatchTimeoutException)
        {
            // A timeout after 100 ms discards the whole text, not just the path.
            return "[path_context_unavailable]";
        }
    }
}
