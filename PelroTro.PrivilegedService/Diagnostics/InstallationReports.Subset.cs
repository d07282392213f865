/*
 * Queues installation and startup diagnostic reports as small JSON files in a private directory,
 * but only for a role whose settings point at the report destination with diagnostics and upload
 * switched on. RecordProvisioningOutcome turns an installer command-line flag into a role and
 * outcome, then returns a process exit code. Queue checks its arguments, takes a file lock on the
 * queue directory, prunes expired entries, enforces a 32-entry cap and writes each report through
 * a temporary file. A per-role marker file records the version whose main-window opening was
 * already reported, and a successful install deletes it.
 */
using System.Text;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using PelroTro.Privileged;
using PelroTro.PrivilegedService.Security;

namespace PelroTro.PrivilegedService.Diagnostics;

internal sealed class InstallationReports(string directory, Func<PrivilegedRole, bool> enabled, HttpClient http)
{
    internal static string QueueDirectory => Path.Combine(ProtectedInstallation.State, "installation-reports");
    /// <summary>
    /// The handler follows no redirects and sends no cookies. The client's own timeout is infinite,
    /// so only the 5-second connect limit bounds a request unless a caller cancels it.
    /// </summary>
    internal static HttpClient CreateHttpClient() => new(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, ConnectTimeout = TimeSpan.FromSeconds(5) }) { Timeout = Timeout.InfiniteTimeSpan };
    internal static readonly Uri Destination = new("https://reports.example/portal/api/installation-reports");
    private static readonly TimeSpan Retention = TimeSpan.FromDays(7);
    /// <summary>
    /// Returns null for any other operation, 0 when reporting is disabled or the report was queued,
    /// and 1 when Queue refuses it. The version comes from the running executable's file version,
    /// and Version.Parse throws if that is absent or malformed.
    /// </summary>
    internal static int? RecordProvisioningOutcome(string operation)
    {
        (PrivilegedRole Role, bool Installed)? outcome = operation switch { "--report-install-engineer-ok" => (PrivilegedRole.Engineer, true), "--report-install-engineer-failed" => (PrivilegedRole.Engineer, false), "--report-install-client-ok" => (PrivilegedRole.Client, true), "--report-install-client-failed" => (PrivilegedRole.Client, false), _ => null };
        if (outcome is null) return null;
        var (role, installed) = outcome.Value;
        if (!EnabledForPublicProfile(role)) return 0;
        ProtectedInstallation.EnsurePrivateDirectory(QueueDirectory);
        using var client = CreateHttpClient();
        return new InstallationReports(QueueDirectory, EnabledForPublicProfile, client).Queue(role, Version.Parse(FileVersionInfo.GetVersionInfo(Environment.ProcessPath!).FileVersion!), installed, null) ? 0 : 1;
    }
    internal static bool EnabledForPublicProfile(PrivilegedRole role)
    {
        var path = Path.Combine(ProtectedInstallation.RoleRoot(role), "appsettings.json");
        try
        {
            ProtectedInstallation.RequireProtectedExecutable(ProtectedInstallation.RoleExecutable(role));
            ProtectedInstallation.RequireProtectedPath(path);
            using var stream = File.OpenRead(path);
            if (stream.Length > 262144) return false;
            using var document = JsonDocument.Parse(stream, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            var root = document.RootElement;
            return root.TryGetProperty("ServerConnection", out var server)
                && server.GetProperty("ServerBaseUrl").GetString()?.TrimEnd('/') == Destination.GetLeftPart(UriPartial.Authority)
                && root.TryGetProperty("Diagnostics", out var diagnostics) && diagnostics.GetProperty("Enabled").ValueKind == JsonValueKind.True && diagnostics.GetProperty("UploadEnabled").ValueKind == JsonValueKind.True;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or KeyNotFoundException) { return false; }
    }
    internal bool Queue(PrivilegedRole role, Version version, bool? installed, StartupFailureReport? failure, bool windowOpened = false)
    {
        if (!enabled(role)) return false;
        if (failure != null && !StartupFailureReport.IsValid(failure))
            throw new InvalidDataException("Invalid startup diagnostic fields.");
        // Exactly one outcome is allowed. For example, installed=true together with
        // windowOpened=true sums to 2 and throws.
        if ((installed is not null ? 1 : 0) + (failure is null ? 0 : 1) + (windowOpened ? 1 : 0) != 1)
            throw new ArgumentException("Expected one installer outcome or startup failure.");
        // The lock is held for the whole method, so marker checks, the cap and writes are
        // serialized across processes.
        using var lease = AcquireLock();
        var marker = WindowMarker(role);
        if (windowOpened && File.Exists(marker))
        {
            var previous = File.ReadAllBytes(marker);
            // A marker holding only the version text means this version's window opening was
            // already reported.
            if (previous.AsSpan().SequenceEqual(Encoding.ASCII.GetBytes(version.ToString()))) return true;
            // A JSON marker for the same version within retention lets the original report be
            // re-queued under its original id if its queue file has since gone.
            if (previous.Length > 0 && previous[0] == '{' && JsonSerializer.Deserialize<Wire>(previous, BrokerContract.Json) is { } previousWire && previousWire.Version == version.ToString() && DateTimeOffset.UtcNow - previousWire.ObservedUtc < Retention)
            {
                var previousPath = Path.Combine(directory, previousWire.Id.ToString("N") + ".json");
                if (File.Exists(previousPath)) return true;
                if (ReadQueue().Length >= 32) return false;
                WriteNew(previousPath, previous);
                return true;
            }
        }
        // The count reflects live entries only, because ReadQueue first deletes expired ones.
        if (ReadQueue().Length >= 32) return false;
        var id = Guid.NewGuid();
        var wire = new Wire(id, DateTimeOffset.UtcNow, role == PrivilegedRole.Engineer ? "engineer" : "client", version.ToString(), Environment.OSVersion.Version.ToString(), windowOpened ? "main-window-opened" : installed is null ? "startup-failed" : installed.Value ? "install-succeeded" : "install-failed", failure?.Code ?? "", failure?.Frames ?? []);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(wire, BrokerContract.Json);
        if (bytes.Length > 2048) throw new InvalidDataException("Installation diagnostic exceeds its size limit.");
        // The marker stores the full report bytes, which lets a later opening of the same version
        // restore that report.
        if (windowOpened) WriteNew(marker, bytes, true);
        // Deleting the marker after a successful install lets the next window opening be reported
        // again.
        if (installed == true) File.Delete(marker);
        WriteNew(Path.Combine(directory, id.ToString("N") + ".json"), bytes);
        return true;
    }

    string WindowMarker(PrivilegedRole role) => Path.Combine(directory, $"{role}-main-window.version");
    /// <summary>
    /// Retries only on error 32, a Windows sharing violation: 12 tries 10 ms apart, then one last
    /// try whose exception propagates.
    /// </summary>
    private FileStream AcquireLock()
    {
        var path=Path.Combine(directory,"queue.lock");
        for (var attempt=0;attempt<12;attempt++)
        {
            try { return new(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException ex) when ((ex.HResult & 0xffff)==32) { Thread.Sleep(10); }
        }
        return new(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
    private FileInfo[] ReadQueue()
    {
        var cutoff=DateTime.UtcNow-Retention;
        // Expired leftover temporary files are removed first.
        foreach (var file in new DirectoryInfo(directory).EnumerateFiles("*.tmp").Where(file=>file.CreationTimeUtc<cutoff)) file.Delete();
        // Only files named as an N-format GUID count, so the lock and marker files are ignored.
        // The result is ordered oldest first.
        var files=new DirectoryInfo(directory).EnumerateFiles("*.json").Where(file=>Guid.TryParseExact(Path.GetFileNameWithoutExtension(file.Name),"N",out _)).OrderBy(file=>file.CreationTimeUtc).ToArray();
        foreach (var file in files.Where(file=>file.CreationTimeUtc<cutoff)) file.Delete();
        return files.Where(file=>file.CreationTimeUtc>=cutoff).ToArray();
    }
    /// <summary>
    /// The data is flushed to disk before the move, so the target appears complete or not at all.
    /// Without overwrite, File.Move throws if the target exists. After a successful move, the
    /// finally block's delete finds nothing to remove.
    /// </summary>
    private static void WriteNew(string path,byte[] bytes,bool overwrite=false)
    {
        var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try { using (var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { stream.Write(bytes); stream.Flush(true); } File.Move(temporary,path,overwrite); }
        finally { File.Delete(temporary); }
    }
    private sealed record Wire(Guid Id,DateTimeOffset ObservedUtc,string Role,string Version,string WindowsVersion,string Kind,string Code,string[] Frames);
    private sealed record Receipt(Guid Id,string Sha256);
}
