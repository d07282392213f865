using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using PelroTro.Protocol.Diagnostics;

namespace PelroTro.Diagnostics.Runtime;

/// <summary>Cross-referenced support analysis.</summary>
/// <param name="OrderingRule">Within run: sequence. Across runs: no total causal order asserted; UTC is reported, not corrected.</param>
public sealed record SupportAnalysis(
    string Integrity,
    string Completeness,
    string[] MissingSources,
    IReadOnlyList<SupportIssue> Issues,
    IReadOnlyList<SupportEvent> Events,
    IReadOnlyList<SupportAttempt> Attempts,
    string OrderingRule = "Within run: sequence. Across runs: no total causal order asserted; UTC is reported, not corrected.");
