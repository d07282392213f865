/*
 * Scrubs secrets from diagnostic text and metadata. Metadata values under keys that match the
 * sensitive-key pattern are replaced whole. Free text goes through DiagnosticPrivacy.Text, then
 * bearer tokens and key=value assignments lose their values. Finally any remaining sensitive word
 * is itself replaced.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using PelroTro.Diagnostics.Runtime;

namespace PelroTro.Diagnostics.Diagnostics;

public static partial class DiagnosticRedactor
{
    /// <summary>
    /// Clean stops descending below this depth and keeps at most MaxSequenceItems members of each
    /// object or array, dropping the rest silently.
    /// </summary>
    private const int MaxCleanDepth = 24;
    private const int MaxSequenceItems = 128;

    private static readonly Regex SensitiveKeyPattern = new(
        @"password|token|refresh|private.?key|authorization|auth.?header|pairing|secret|payload|project|clipboard|frameData|imageData|keyStroke",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static IReadOnlyDictionary<string, object?> RedactMetadata(IReadOnlyDictionary<string, object?>? metadata)
    {
        // Null or empty input yields a fresh empty dictionary, never null.
        if (metadata is null || metadata.Count == 0)
        {
            return new Dictionary<string, object?>();
        }

        var redacted = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in metadata)
        {
            // A match anywhere in the key counts, case-insensitively: both "userProjectName" and
            // "accessToken" are redacted.
            redacted[key] = IsSensitiveKey(key) ? "[redacted]" : RedactValue(value);
        }

        return redacted;
    }

    private static readonly Regex BearerValuePattern = new("(?i)(bearer\\s+)[^\\s,;\"']+", RegexOptions.Compiled);
    private static readonly Regex AssignmentValuePattern = new("(?i)(password|token|authorization|auth.?header|pairing|secret)\\s*[:=]\\s*([^\\s,;]+)", RegexOptions.Compiled);

    /// <summary>
    /// Example: after DiagnosticPrivacy.Text, "password=abc Bearer xyz" becomes
    /// "password=[redacted] Bearer [redacted]". The word pass then replaces "password" too, giving
    /// "[redacted]=[redacted] Bearer [redacted]". Whitespace-only input returns "".
    /// </summary>
    public static string RedactText(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var text = DiagnosticPrivacy.Text(value);
        text = BearerValuePattern.Replace(text, "$1[redacted]");
        text = AssignmentValuePattern.Replace(text, "$1=[redacted]");
        return SensitiveKeyPattern.Replace(text, "[redacted]");
    }

    private static object? Clean(JsonElement value, int depth)
    {
        // Client or forged metadata can be deeply nested (thousands of levels),
        // which trips the .NET serializer's max-depth guard (64) on the upload
        // path. Bound each cleaned value so diagnostics stay redacted and upload-safe.
        if (depth > MaxCleanDepth) return "[metadata_depth_limit]";
        return value.ValueKind switch
        {
            JsonValueKind.Object => value.EnumerateObject().Take(MaxSequenceItems).ToDictionary(p => p.Name, p => (object?)(IsSensitiveKey(p.Name) ? "[redacted]" : Clean(p.Value, depth + 1))),
            JsonValueKind.Array => value.EnumerateArray().Take(MaxSequenceItems).Select(v => Clean(v, depth + 1)).ToArray(),
            JsonValueKind.String => RedactText(value.GetString()),
            JsonValueKind.Null => null,
            _ => value.Clone()
        };
    }

    private static bool IsSensitiveKey(string key)
    {
        return SensitiveKeyPattern.IsMatch(key);
    }
}
