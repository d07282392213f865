using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using PelroTro.Diagnostics.Diagnostics;
using PelroTro.Diagnostics.Runtime;
using PelroTro.Protocol.Diagnostics;
using Xunit;

namespace PelroTro.Tests.Diagnostics;

public sealed class SupportPackageAnalyzerTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "pelrotro-support-" + Guid.NewGuid().ToString("N"));

    public SupportPackageAnalyzerTests() => Directory.CreateDirectory(_directory);

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Theory]
    [InlineData("fail", "failed")]
    [InlineData("cancel", "cancelled")]
    [InlineData("complete", "completed")]
    public void ReadsTraceFromBundleAndResolvesAttempt(string ending, string state)
    {
        var log = new LineLogger();
        string? failureId = null;
        using (var trace = new OperationTrace(log, "sftp.gateway", sessionId: "s1", channelId: "ch1", attemptId: "a1"))
        {
            trace.Stage("connect");
            trace.Succeeded("connect");
            trace.Stage("copy");
            if (ending == "fail")
            {
                trace.Fail(new IOException("disk", new NativeDiagnosticException("WriteFile", 112)));
                failureId = trace.FirstFailureEventId;
            }
            else if (ending == "cancel")
            {
                using var cancelled = new CancellationTokenSource();
                cancelled.Cancel();
                trace.Cancelled(new OperationCanceledException(), ResilienceFailureClass.Unknown, new CancellationSignal("USER_WINDOW", cancelled.Token));
            }
        }

        var queued = new DiagnosticEventDto("evt_1", DateTimeOffset.UtcNow, "gateway", "info", "ui.connect_clicked", null, null, "gateway",
            "node-1", OperationTrace.RunId, "s1", null, null, "Connect", null, new Dictionary<string, object?>(), Sequence: OperationTrace.NextSequence());
        var package = WritePackage(new()
        {
            ["logs/gateway.txt"] = log.Text + "2026-01-01T00:00:00Z [Information] Other: plain text line\n",
            ["events/events.jsonl"] = JsonSerializer.Serialize(queued, new JsonSerializerOptions(JsonSerializerDefaults.Web)) + "\n"
        });

        var result = new SupportPackageAnalyzer().Analyze(new[] { package });

        Assert.Equal("VERIFIED_DECLARED_ENTRIES", result.Integrity);
        Assert.Empty(result.MissingSources);
        Assert.Contains(result.Events, e => e.Name == "ui.connect_clicked" && e.RunId == OperationTrace.RunId);
        var attempt = Assert.Single(result.Attempts);
        Assert.Equal(("a1", state, "connect"), (attempt.AttemptId, attempt.State, attempt.LastSuccessfulStage));
        Assert.Equal(new[] { "ch1" }, attempt.Channels);
        Assert.Equal(failureId, attempt.FirstFailureEventId);
        Assert.DoesNotContain(result.Issues, issue => issue.Rule is "cause.unresolved" or "sequence.ambiguous" or "record.invalid");
        if (ending == "fail") Assert.Contains("call=WriteFile", SupportPackageAnalyzer.Summary(result));
        if (ending == "cancel") Assert.Contains(result.Events, e => e.Name == "operation.cancelled" && e.Raw.GetProperty("details").GetProperty("initiator").GetString() == "LOCAL_USER");
    }

    [Fact]
    public void ReportsEntryThatDoesNotMatchItsDeclaredHash()
    {
        var package = WritePackage(new() { ["logs/gateway.txt"] = "line\n" }, tamper: "logs/gateway.txt");

        var result = new SupportPackageAnalyzer().Analyze(new[] { package });

        Assert.Equal("MISMATCH_OR_UNREADABLE", result.Integrity);
        Assert.Contains(result.Issues, issue => issue.Rule == "entry.hash_or_size_mismatch" && issue.Detail == "logs/gateway.txt");
    }

    [Fact]
    public void ReportsUnreadablePackageAndMissingManifest()
    {
        var broken = Path.Combine(_directory, "broken.zip");
        File.WriteAllText(broken, "not a zip");
        var bare = Path.Combine(_directory, "bare.zip");
        using (var zip = ZipFile.Open(bare, ZipArchiveMode.Create)) Write(zip, "logs/a.txt", "x\n");

        var result = new SupportPackageAnalyzer().Analyze(new[] { broken, bare });

        Assert.Equal("MISMATCH_OR_UNREADABLE", result.Integrity);
        Assert.Contains(result.Issues, issue => issue.Rule == "package.unreadable" && issue.Source == "broken.zip");
        Assert.Contains(result.Issues, issue => issue.Rule == "manifest.missing" && issue.Source == "bare.zip");
    }

    private string WritePackage(Dictionary<string, string> entries, string? tamper = null)
    {
        var path = Path.Combine(_directory, "gateway-" + Guid.NewGuid().ToString("N") + ".zip");
        var files = entries.Select(entry =>
        {
            var bytes = Encoding.UTF8.GetBytes(entry.Key == tamper ? entry.Value + "changed" : entry.Value);
            return new { path = entry.Key, sizeBytes = bytes.Length, sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() };
        }).ToArray();
        var manifest = JsonSerializer.Serialize(new
        {
            schemaVersion = 2, packageId = Path.GetFileName(path), role = "gateway", sessionId = "s1",
            expectedSources = new[] { "gateway" }, files
        });
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        Write(zip, "manifest.json", manifest);
        foreach (var entry in entries) Write(zip, entry.Key, entry.Value);
        return path;
    }

    private static void Write(ZipArchive zip, string name, string text)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
        writer.Write(text);
    }

    /// <summary>Writes lines as the file logger does: "utc [Level] Category: message".</summary>
    private sealed class LineLogger : ILogger
    {
        private readonly StringBuilder _text = new();
        public string Text => _text.ToString();
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => _text.Append(DateTime.UtcNow.ToString("O")).Append(" [").Append(logLevel).Append("] Trace: ").Append(formatter(state, exception)).Append('\n');
    }
}
