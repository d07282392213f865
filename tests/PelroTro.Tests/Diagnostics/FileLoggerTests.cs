using Microsoft.Extensions.Logging;
using PelroTro.Diagnostics.Logging;
using Xunit;

namespace PelroTro.Tests.Diagnostics;

public sealed class FileLoggerTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "pelrotro-log-" + Guid.NewGuid().ToString("N"));

    public FileLoggerTests() => Directory.CreateDirectory(_directory);

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    private PelroTroFileLoggerProvider Create(long maxFileSizeBytes = 1024 * 1024, long maxTotalSizeBytes = 50 * 1024 * 1024, int retentionDays = 2)
        => new(new PelroTroFileLoggerOptions
        {
            Role = "gateway",
            DisplayId = "123-456",
            LogDirectory = _directory,
            MinimumLevel = LogLevel.Information,
            MaxFileSizeBytes = maxFileSizeBytes,
            MaxTotalSizeBytes = maxTotalSizeBytes,
            RetentionDays = retentionDays
        });

    private string[] LogFiles() => Directory.GetFiles(_directory, "*.txt").OrderBy(path => path, StringComparer.Ordinal).ToArray();

    [Fact]
    public async Task WritesRedactedLinesAndSkipsLevelsBelowMinimum()
    {
        using (var provider = Create())
        {
            var logger = provider.CreateLogger("Test.Category");
            logger.LogInformation("login password={Password} ok", "hunter2");
            logger.LogDebug("debug line");
            Assert.True(await provider.FlushAsync());
        }

        var text = File.ReadAllText(Assert.Single(LogFiles()));
        Assert.Contains("[Information] Test.Category: login password=[REDACTED] ok", text);
        Assert.DoesNotContain("hunter2", text);
        Assert.DoesNotContain("debug line", text);
    }

    [Fact]
    public async Task RotatesWhenFileReachesSizeLimit()
    {
        const long limit = 1024 * 1024;
        var line = new string('x', 1000);
        using (var provider = Create(maxFileSizeBytes: limit))
        {
            var logger = provider.CreateLogger("Rotation");
            for (var i = 0; i < 1500; i++) logger.LogInformation("{Index} {Line}", i, line);
            Assert.True(await provider.FlushAsync());
        }

        var files = LogFiles();
        Assert.Equal(2, files.Length);
        Assert.Contains(files, file => file.EndsWith("-001.txt", StringComparison.Ordinal));
        Assert.All(files, file => Assert.True(new FileInfo(file).Length <= limit, file + " " + new FileInfo(file).Length));
        var lines = files.SelectMany(File.ReadAllLines).Where(l => l.Contains("[Information] Rotation:")).ToArray();
        Assert.Equal(1500, lines.Length);
    }

    [Fact]
    public async Task DeletesFilesPastRetentionDays()
    {
        var expired = Path.Combine(_directory, "gateway-123-456-20200101.txt");
        var recent = Path.Combine(_directory, "gateway-123-456-20200102.txt");
        File.WriteAllText(expired, "old");
        File.WriteAllText(recent, "recent");
        File.SetLastWriteTimeUtc(expired, DateTime.UtcNow.AddDays(-3));
        File.SetLastWriteTimeUtc(recent, DateTime.UtcNow.AddHours(-20));

        using (var provider = Create(retentionDays: 2))
        {
            provider.CreateLogger("Retention").LogInformation("start");
            Assert.True(await provider.FlushAsync());
        }

        Assert.False(File.Exists(expired));
        Assert.True(File.Exists(recent));
    }

    [Fact]
    public async Task DeletesOldestFilesBeyondTotalSize()
    {
        var names = new[] { "gateway-a-20200101.txt", "gateway-a-20200102.txt", "gateway-a-20200103.txt" };
        for (var i = 0; i < names.Length; i++)
        {
            var path = Path.Combine(_directory, names[i]);
            File.WriteAllBytes(path, new byte[400 * 1024]);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-3 + i));
        }

        using (var provider = Create(maxFileSizeBytes: 1, maxTotalSizeBytes: 1024 * 1024))
        {
            provider.CreateLogger("Budget").LogInformation("start");
            Assert.True(await provider.FlushAsync());
        }

        Assert.False(File.Exists(Path.Combine(_directory, names[0])));
        Assert.True(File.Exists(Path.Combine(_directory, names[1])));
        Assert.True(File.Exists(Path.Combine(_directory, names[2])));
    }
}
