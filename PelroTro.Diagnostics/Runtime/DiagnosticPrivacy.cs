/*
 * Redacts diagnostic text and JSON before it is kept. Json parses with a depth limit and walks the
 * tree with Clean, replacing values under sensitive keys with a marker and passing every string
 * value through Text. LogLine looks for a known record prefix, redacts the text before its brace
 * and parses the rest as JSON, falling back to a marker when parsing fails. Text truncates long
 * input, then applies a fixed sequence of regex replacements for tokens, assignments, URLs, paths
 * and network addresses while leaving ISO timestamps intact.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelroTro.Diagnostics.Runtime;

public static partial class DiagnosticPrivacy
{
    public static string Json(string json)
    {
        // Input nested deeper than 32 levels throws JsonException, which LogLine catches; the
        // literal null parses to a null node, hence the "null" fallback.
        var node = JsonNode.Parse(json, new(), new JsonDocumentOptions { MaxDepth = 32 });
        Clean(node);
        return node?.ToJsonString() ?? "null";
    }
    private static void Clean(JsonNode? node)
    {
        if (node is JsonObject obj)
        {
            // ToArray snapshots the pairs because assigning obj[key] while enumerating the object
            // itself would invalidate the enumerator.
            foreach (var pair in obj.ToArray())
            {
                // A key match replaces the whole value, including nested objects; numbers and
                // booleans are left unchanged.
                if (SensitiveKey().IsMatch(pair.Key)) obj[pair.Key] = "[excluded_by_policy]";
                else if (pair.Value is JsonValue value && value.TryGetValue<string>(out var text)) obj[pair.Key] = Text(text);
                else Clean(pair.Value);
            }
        }
        else if (node is JsonArray arr)
            for (var i = 0; i < arr.Count; i++)
                if (arr[i] is JsonValue value && value.TryGetValue<string>(out var text)) arr[i] = Text(text);
                else Clean(arr[i]);
    }
    public static string LogLine(string line)
    {
        // Prefixes are tried in order and the first one found in the line decides the split.
        foreach (var prefix in new[] { "Diagnostic {", "DiagnosticEvent {", "stage0-observation {" })
        {
            var index = line.IndexOf(prefix, StringComparison.Ordinal);
            if (index >= 0)
            {
                // The brace is the last character of each prefix, so "x Diagnostic {...}" splits
                // into "x Diagnostic " and "{...}"; any trailing text after the JSON makes parsing
                // fail.
                var braceIndex = index + prefix.Length - 1;
                try { return Text(line[..braceIndex]) + Json(line[braceIndex..]); }
                catch (JsonException) { return Text(line[..index]) + "diagnostics.malformed_record"; }
            }
        }

        return Text(line);
    }
    public static string Text(string value)
    {
        // For a 70,000-character value, only the first 65,536 characters are kept, followed by the
        // marker.
        var redacted = value.Length > 65_536 ? value[..65_536] + " [record_truncated]" : value;
        redacted = System.Text.RegularExpressions.Regex.Replace(redacted, @"(?i)\bBearer\s+\S+", "Bearer [redacted]");
        // Group 1 keeps the key name, so "token: abc" becomes "token=[redacted]"; a quoted value
        // is consumed whole.
        redacted = Assignment().Replace(redacted, "$1=[redacted]");
        redacted = System.Text.RegularExpressions.Regex.Replace(redacted, @"(?i)(?:https?|wss?)://[^\s""']+", "[endpoint]");
        redacted = PelroTro.Diagnostics.Diagnostics.DiagnosticPathRedactor.Redact(redacted, true);
        redacted = System.Text.RegularExpressions.Regex.Replace(
            redacted,
            @"(?i)\[[0-9a-f:]+\](?::\d{1,5})?",
            match => $"[address:{PelroTro.Diagnostics.Diagnostics.OperationTrace.OpaqueRef("address", match.Value)[..20]}]");
        // The lookarounds stop matches inside longer dotted runs such as 1.2.3.4.5.
        redacted = System.Text.RegularExpressions.Regex.Replace(
            redacted,
            @"(?<![\w.])(?:\d{1,3}\.){3}\d{1,3}(?::\d{1,5})?(?![\w.])",
            match => $"[address:{PelroTro.Diagnostics.Diagnostics.OperationTrace.OpaqueRef("address", match.Value)[..20]}]");
        // Timestamps are matched as a separate group and returned unchanged; otherwise a piece
        // like "15T12:30" would be taken as host:port.
        redacted = System.Text.RegularExpressions.Regex.Replace(
            redacted,
            @"(?i)(?<time>\b\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(?:\.\d{1,7})?(?:Z|[+-]\d{2}:\d{2})?(?![\w:+-]|\.[\w]))|\b(?:localhost|[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?(?:\.[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?)*):\d{1,5}\b",
            match => match.Groups["time"].Success
                ? match.Value
                : $"[address:{PelroTro.Diagnostics.Diagnostics.OperationTrace.OpaqueRef("address", match.Value)[..20]}]");
        return redacted;
    }
    /// <summary>
    /// Unanchored, so the key only needs to contain one of these words, e.g. "accessToken".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        "(?i)password|token|secret|private.?key|authorization|credential|clipboard|payload|imageData|frameData|keyStroke|peer.?address|remote.?address|local.?address|endpoint")]
    private static partial System.Text.RegularExpressions.Regex SensitiveKey();

    [System.Text.RegularExpressions.GeneratedRegex(
        @"(?i)\b(password|token|secret|privateKey|authorization|api[_-]?key)\s*[:=]\s*(?:""[^""]*""|'[^']*'|[^\s,;]+)")]
    private static partial System.Text.RegularExpressions.Regex Assignment();
}
