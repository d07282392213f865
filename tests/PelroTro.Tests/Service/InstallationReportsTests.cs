/*
 * Tests the on-disk queue of installation reports. Queue writes one JSON file per report into a
 * directory, names it by a GUID in N format, and returns whether it queued a report. A role
 * predicate can disable queuing per role, the queue is capped, and the main-window signal is
 * de-duplicated per version. Startup failure reports are size-checked before anything is written.
 * Each test uses a fresh temp directory and HttpClient, both disposed at the end.
 */
using System.Text.Json;
using PelroTro.Privileged;
using PelroTro.PrivilegedService.Diagnostics;
using Xunit;

namespace PelroTro.Tests.Service;

public sealed class InstallationReportsTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("pt-reports-").FullName;
    private readonly HttpClient _http = new();
    private static readonly Version Installed = new(1, 4, 2, 7);

    /// <summary>
    /// Every role is enabled by default; a test can pass a predicate that disables some roles.
    /// </summary>
    private InstallationReports Reports(Func<PrivilegedRole, bool>? enabled = null) =>
        new(_directory, enabled ?? (_ => true), _http);

    /// <summary>
    /// Counts only JSON files named by a 32-digit GUID in N format, so other JSON files in the
    /// directory are not counted.
    /// </summary>
    private string[] Queued() => Directory.GetFiles(_directory, "*.json")
        .Where(file => Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "N", out _)).ToArray();

    [Fact]
    public void Queues_an_installer_outcome_as_one_report()
    {
        // A false third argument produces kind install-failed. The role is written in lower case
        // and the version in its four-part text form.
        Assert.True(Reports().Queue(PrivilegedRole.Client, Installed, false, null));

        var report = JsonDocument.Parse(File.ReadAllBytes(Assert.Single(Queued()))).RootElement;
        Assert.Equal("client", report.GetProperty("role").GetString());
        Assert.Equal("install-failed", report.GetProperty("kind").GetString());
        Assert.Equal("1.4.2.7", report.GetProperty("version").GetString());
    }

    [Fact]
    public void Disabled_profile_queues_nothing()
    {
        Assert.False(Reports(_ => false).Queue(PrivilegedRole.Engineer, Installed, true, null));
        Assert.Empty(Queued());
    }

    [Fact]
    public void Queue_holds_at_most_32_reports()
    {
        var reports = Reports();
        for (var index = 0; index < 32; index++)
            Assert.True(reports.Queue(PrivilegedRole.Engineer, Installed, true, null));

        // The 33rd call returns false instead of throwing, and the count stays at 32.
        Assert.False(reports.Queue(PrivilegedRole.Engineer, Installed, true, null));
        Assert.Equal(32, Queued().Length);
    }

    [Fact]
    public void Largest_valid_startup_failure_fits_the_2048_byte_limit_and_an_oversized_one_is_refused()
    {
        // Sixteen frames of 73 characters (F0. to F9. plus 70 letters) or 74 characters (F10. to
        // F15.), about 1,180 in all, make the largest allowed report. Written to disk, it must
        // stay within 2,048 bytes.
        var frames = Enumerable.Range(0, 16).Select(index => $"F{index}." + new string('a', 70)).ToArray();
        var largest = new StartupFailureReport("E.STARTUP-CONFIG_FAILURE", frames);
        Assert.True(StartupFailureReport.IsValid(largest));

        Assert.True(Reports().Queue(PrivilegedRole.Engineer, Installed, null, largest));
        Assert.InRange(new FileInfo(Assert.Single(Queued())).Length, 1, 2048);

        // A 17th frame makes the report invalid. Queue then throws InvalidDataException and adds
        // no file.
        var oversized = largest with { Frames = [.. frames, "one frame too many"] };
        Assert.Throws<InvalidDataException>(() => Reports().Queue(PrivilegedRole.Engineer, Installed, null, oversized));
        Assert.Single(Queued());
    }

    [Fact]
    public void Main_window_signal_is_queued_once_per_version()
    {
        var reports = Reports();
        // Both calls return true, yet the same version yields only one file; a new version adds a
        // second.
        Assert.True(reports.Queue(PrivilegedRole.Engineer, Installed, null, null, windowOpened: true));
        Assert.True(reports.Queue(PrivilegedRole.Engineer, Installed, null, null, windowOpened: true));
        Assert.Single(Queued());

        Assert.True(reports.Queue(PrivilegedRole.Engineer, new Version(1, 4, 3, 0), null, null, windowOpened: true));
        Assert.Equal(2, Queued().Length);
    }

    [Fact]
    public void Exactly_one_outcome_is_required()
    {
        // Passing both an install result and a startup failure, or neither, throws
        // ArgumentException. In the test above, windowOpened alone counts as the one outcome.
        Assert.Throws<ArgumentException>(() => Reports().Queue(PrivilegedRole.Engineer, Installed, true,
            new StartupFailureReport("E", [])));
        Assert.Throws<ArgumentException>(() => Reports().Queue(PrivilegedRole.Engineer, Installed, null, null));
    }

    public void Dispose()
    {
        _http.Dispose();
        Directory.Delete(_directory, true);
    }
}
