using Microsoft.Extensions.Options;
using PelroTro.Core.Configuration;
using PelroTro.Diagnostics.Runtime;
using PelroTro.Transport.Diagnostics;
using Xunit;

namespace PelroTro.Tests.DiagUpdates;

public sealed class DiagnosticBundleQueueTests
{
    private readonly TestClock _clock = new(new DateTimeOffset(2026, 3, 1, 12, 0, 0, TimeSpan.Zero));
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public async Task FailedAttemptsSurviveARestartUntilTheRetryLimitMakesThemTerminal()
    {
        var limits = new DiagnosticBundleQueueLimits(MaxAttempts: 2);
        var bundle = await Bundle();
        var queue = Queue(limits);
        queue.Enqueue(bundle);
        var first = queue.GetPending().Single();
        Assert.Equal(DiagnosticBundleQueueOutcome.Pending, queue.RecordAttempt(first, "a1"));
        queue.RecordFailure(first, "http-500", "a1");

        var restarted = Queue(limits);
        var again = restarted.GetPending().Single();
        Assert.Equal((first.DeliveryId, 1, _clock.Now.AddSeconds(30)), (again.DeliveryId, again.AttemptCount, again.NextAttemptAtUtc));
        Assert.Equal(DiagnosticBundleQueueOutcome.Deferred, restarted.RecordAttempt(first, "stale"));
        _clock.Now = again.NextAttemptAtUtc!.Value;
        Assert.Equal(DiagnosticBundleQueueOutcome.Pending, restarted.RecordAttempt(again, "a2"));
        restarted.RecordFailure(again, "http-500", "a2");

        var status = Queue(limits).GetStatus();
        Assert.Equal((0, 1, "retry-limit-http-500"), (status.PendingCount, status.UnrecoverableCount, status.LastFailureCode));
        Assert.Empty(Queue(limits).GetPending());
    }

    [Fact]
    public async Task ExpiredBundleIsDeletedAndRecordedAsLost()
    {
        var bundle = await Bundle();
        Queue().Enqueue(bundle);
        _clock.Now = _clock.Now.AddDays(3);

        Assert.Empty(Queue().GetPending());
        Assert.False(File.Exists(bundle));
        var status = Queue().GetStatus();
        Assert.Equal((0, 1, "retention-expired"), (status.PendingCount, status.LostCount, status.LastFailureCode));
    }

    [Fact]
    public async Task CapacityDisplacesTheOldestAndAVerifiedReceiptIsRememberedAsStored()
    {
        var limits = new DiagnosticBundleQueueLimits(MaxPendingCount: 1);
        var older = await Bundle();
        _clock.Now = _clock.Now.AddMinutes(1);
        var newer = await Bundle();
        var queue = Queue(limits);
        queue.Enqueue(older);
        queue.Enqueue(newer, sendImmediately: true);

        var pending = queue.GetPending().Single();
        Assert.Equal((newer, true), (pending.BundlePath, pending.SendImmediately));
        Assert.False(File.Exists(older));
        Assert.Equal(DiagnosticBundleQueueOutcome.AlreadyStored, queue.MarkUploaded(pending, Receipt(newer)));

        var status = Queue(limits).GetStatus();
        Assert.Equal((0, 1, 1, "queue-capacity"), (status.PendingCount, status.LostCount, status.StoredHistoryCount, status.LastFailureCode));
        Assert.False(File.Exists(newer));
    }

    internal static DiagnosticBundleUploadResponse Receipt(string path, string? sha256 = null)
    {
        using var stream = File.OpenRead(path);
        var identity = DiagnosticBundleIdentity.Read(stream);
        return new DiagnosticBundleUploadResponse(true, Path.GetFileName(path), sha256 ?? identity.Sha256, identity.SizeBytes,
            DateTimeOffset.UtcNow, identity.SessionId, PackageId: identity.PackageId, RunId: identity.RunId,
            Role: identity.Role, Stored: true, AttemptId: identity.AttemptId);
    }

    internal async Task<string> Bundle(string? nodeId = null)
        => (await new DiagnosticsBundleService(new RuntimePathBuilder(), Options.Create(Paths()), Options.Create(new DiagnosticsOptions()),
                [], clock: _clock)
            .CreateBundleAsync(new DiagnosticsBundleRequest("master", NodeId: nodeId, SessionId: Guid.NewGuid().ToString("D"), Reason: "test")))
            .FilePath;

    internal PersistentDiagnosticBundleUploadQueue Queue(DiagnosticBundleQueueLimits? limits = null)
        => new(new RuntimePathBuilder(), Options.Create(Paths()), Options.Create(new DiagnosticsOptions { RetentionDays = 2 }), _clock, limits);

    private RuntimePathsOptions Paths() => new()
    {
        BaseDirectory = _root,
        LogDirectory = Path.Combine(_root, "logs"),
        CacheDirectory = Path.Combine(_root, "cache")
    };

    internal sealed class TestClock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }
}
